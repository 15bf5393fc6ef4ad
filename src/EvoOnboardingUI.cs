/*
 * Runs the evolution onboarding panel and its reward pop-up from state machine transitions.
 * Entering Onboarding starts a coroutine that builds a reward preview from the step prefab's
 * reward containers. The root and onboarding panels stay hidden until that coroutine sets
 * populated. ShowRewards stores a step and moves the machine to RewardPopUp; dismissing the pop-up
 * sends that step and deactivates the machine.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Onboarding;


public class EvoOnboardingUI : Singleton<EvoOnboardingUI>
{
	//Panel Elements
	public Button collectRewardsButton;

	//Panels
	public GameObject ui;
	public GameObject onboardingPanel;
	public GameObject rewardsPreview;
	public GameObject rewardsPopUpPrefab;
	public GameObject text1;
	public TextMeshProUGUI text2;

	//Onboarding Prefab
	public GameObject evoStep1Prefab;

	//Onboarding steps
	public List<OnboardingStep> evoSteps;

	//StateMachine _SM reference
	private StateMachine _SM;
	public StateMachine SM { get { return _SM; } }

	//"Ready to display" check: are all the images in the dialogue loaded?
	private bool populated = false;
	/// <summary>
	/// This is the onboarding event sent when the reward pop-up is dismissed; null sends nothing.
	/// </summary>
	private string nextStep;

	protected override void Awake()
	{
		base.Awake();
		_SM = GetComponent<StateMachine>();
	}

	private ActivationController activation = new ActivationController();

	public void Start()
	{
		activation.Add(ui, () => _SM.CurrentState != "Inactive" &&  populated, false);
		activation.Add(onboardingPanel, () => _SM.CurrentState == "Onboarding" && populated, false);
	}

	//this is triggered by State Machine state change (look at prefab EvoOnboardingUI)
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if (change.To == "Onboarding")
		{
			StartCoroutine(PopulateRewards());

			// A player exactly at the first artisan level's fame requirement gets text1 hidden and
			// the _04 text; any other fame gets _02.
			if (Session.Instance.Player.FameLevel == Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement)
			{
				text1.SetActive(false);
				text2.text = "EVO_DUPES_TUTORIAL_04".Localise();
			}
			else
			{
				text1.SetActive(true);
				text2.text = "EVO_DUPES_TUTORIAL_02".Localise();
			}

		}
		else if (change.To == "RewardPopUp")
		{
			GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
			RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();

			if (rewards_ui)
			{
				rewards_ui.transform.SetParent(ui.transform, false);
				rewards_ui.GenerateUI(OnboardingManager.rewardCategory);
				rewards_ui.SetupDismissButtons(() =>
				{
					if (nextStep != null)
					{
						OnboardingManager.Instance.SendEvent(nextStep);
					}

					Destroy(rewards_ui_go);
					SM.SendEvent("Deactivate");
				});
			}

			// This runs after GenerateUI, and it runs whether or not the prefab had a
			// RewardsReceivedUI.
			ReceivedRewardsManager.Instance.Clear(OnboardingManager.rewardCategory);
		}
	}

	//Populate the preview for the rewards
	public IEnumerator PopulateRewards()
	{

		Singleton<ConnectingUI>.Instance.Push();

		// The reward containers are read straight off the step prefab; only the reward objects
		// each container creates are placed in the scene.
		RewardContainer[] containers = evoStep1Prefab.GetComponents<RewardContainer>();

		foreach (RewardContainer container in containers)
		{
			if (container.IsOnDemandCard() && !container.onDemandCard.IsLoaded)
			{
				// Each unloaded on-demand card is awaited in turn, so the preview is built one
				// container at a time.
				yield return container.onDemandCard.Load(this);
			}

			GameObject reward_go = container.CreateRewardGO(true, true);

			if (!reward_go)
			{
				continue;
			}

			reward_go.transform.SetParent(rewardsPreview.transform, false);
			reward_go.transform.localPosition = Vector3.zero;
		}

		rewardsPreview.GetComponent<RewardCollection>().Layout();

		populated = true;
		Singleton<ConnectingUI>.Instance.Pop();
		// Visibility is re-checked here because populated changed without any state change.
		activation.Update();
	}


	//Shows the rewards pop-up; the given onboarding step is sent when it is dismissed
	public void ShowRewards(string next_step = null)
	{
		nextStep = next_step;
		_SM.SendEvent("ShowRewardPopUp");
	}

	/// <summary>
	/// Returns true only when fame has reached the first artisan requirement and at least one
	/// listed step is incomplete. At or above the requirement with every step done, or with an
	/// empty evoSteps list, it returns false.
	/// </summary>
	public bool PlayerCurrentlyOnOnboarding()
	{
		if (Session.Instance.Player.FameLevel < Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement)
			return false;

		foreach (OnboardingStep step in evoSteps)
		{
			if (!Session.Instance.Player.HasCompletedOnboardingStep(step))
			{
				return true;
			}
		}

		return false;
	}

}
