using System;
using System.Linq;
using System.Reflection;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The tutorial, quests, chapters, daily quests, missions, fame and the rating prompt as a new player meets them in the start
// (example/QuestScreens.cs): each from Example.Setup through the start's own buttons, read on the screens and the server.
[Collection("Engine")]
public class QuestFromStartTests : IDisposable
{
	readonly string prefs = NewPrefs("QuestFromStartTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	static Player Player { get { return Session.Instance.Player; } }
	static QuestUI Quests { get { return QuestUI.Instance; } }
	static JObject ServerPlayer() { return Record().Data; }

	static JArray ServerList(string key)
	{
		lock (Server.World) return (JArray)ServerPlayer()[key].DeepClone();
	}

	// The profile's name entry, typed on the start's keyboard.
	static void Name(string name)
	{
		PlayerProfileUI.Instance.ChangeName();
		var keyboard = (TouchScreenKeyboard)typeof(TouchScreenKeyboardWrapper).GetField("keyboard", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TouchScreenKeyboardWrapper.Instance);
		keyboard.text = name;
		keyboard.active = false;
		keyboard.done = true;
	}

	// Sets a name, which finishes the first quest and opens the quest screen; its row's collect button is tapped.
	static void CollectNameQuest()
	{
		Name("Ada");
		Until(() => Quests.SM.CurrentState == "QuestList" && Quests.questList.GetComponentInChildren<QuestButton>() != null);
		Quests.questList.GetComponentInChildren<QuestButton>().button.onClick.Invoke();
		Until(() => Quests.SM.CurrentState == "ShowRewards");
	}

	static OnboardingMessageUI Message(string body)
	{
		return FrontEnd.Instance.OnboardingUILayer.GetComponentsInChildren<OnboardingMessageUI>().FirstOrDefault(m => m.MessageBody.text == body);
	}

	// The tutorial: a new player's front end shows the welcome; its OK gives 50 gold, completes the step on the server and
	// unlocks the evolution tutorial, whose panel opens at the map of the next start and gives its 40 gold.
	[Fact]
	public void TheWelcomeStepRewardsAndUnlocksTheEvolutionPanel()
	{
		Boot(prefs);
		Until(() => Message("ONBOARDING_WELCOME") != null);
		Assert.Equal("Inactive", EvoOnboardingUI.Instance.SM.CurrentState);
		int gold = Player.Gold;
		Message("ONBOARDING_WELCOME").OkButton.onClick.Invoke();
		Assert.Equal("welcome", (string)Sent("complete_onboarding_step")["onboarding_step"]);
		Assert.Equal(gold + 50, Player.Gold);
		Assert.Contains("welcome", ServerList("completedOnboardingSteps").Select(x => (string)x));
		Assert.NotNull(Onboarding.OnboardingManager.Instance.GetStep<Onboarding.NewEvoOnboarding1>());

		Setup(prefs); // the next start of this device
		ToFrontEnd();
		Assert.Null(Message("ONBOARDING_WELCOME"));
		Until(() => EvoOnboardingUI.Instance.SM.CurrentState == "Onboarding");
		gold = Player.Gold;
		EvoOnboardingUI.Instance.collectRewardsButton.onClick.Invoke();
		Until(() => EvoOnboardingUI.Instance.SM.CurrentState == "RewardPopUp");
		Assert.Equal(gold + 40, Player.Gold);
		Assert.Contains(Example.EvoIntro.Id, ServerList("completedOnboardingSteps").Select(x => (string)x));
	}

	// A chapter's rewards and the next chapter's intro: collecting the first quest ends chapter 1, whose popup shows its
	// 100 gold; its dismissal shows chapter 2's intro conversation.
	[Fact]
	public void TheFirstChapterPaysAndTheNextOneIsIntroduced()
	{
		Boot(prefs);
		int gold = Player.Gold;
		CollectNameQuest();
		Assert.Equal(gold + 130, Player.Gold);
		Assert.Equal("name_yourself", (string)Sent("complete_quest")["quest"]);
		Quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Until(() => FrontEnd.Instance.activeRewardsReceivedUI != null);
		var popup = FrontEnd.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>();
		Assert.Single(popup.GetComponentsInChildren<RewardUI>());
		Assert.Equal("CHAPTER_2", QuestManager.Instance.CurrentChapter.chapterName);
		popup.tapToContinue.onClick.Invoke();
		var conversation = Onboarding.OnboardingManager.Instance.ActiveConversation;
		Assert.NotNull(conversation);
		Assert.Equal("Inactive", Quests.SM.CurrentState);
		Until(() => conversation.ActorUI[0].MessageBody.text == "CHAPTER_2_INTRO");
	}

	// A quest objective's Go: the quest screen (the missions side button) lists the next quest, its details show the
	// objective's row, and Go opens the hero's upgrade screen in the tavern.
	[Fact]
	public void AnObjectivesGoOpensItsPlace()
	{
		Boot(prefs);
		FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
		Until(() => Quests.SM.CurrentState == "QuestList" && Quests.questList.GetComponentInChildren<QuestButton>() != null);
		var row = Quests.questList.GetComponentInChildren<QuestButton>();
		Assert.Equal("name_yourself", row.Quest.Id);
		row.GetComponent<Button>().onClick.Invoke();
		Until(() => Quests.SM.CurrentState == "QuestDetails" && Quests.objectiveList.GetComponentInChildren<ObjectiveButton>() != null);
		var objective = Quests.objectiveList.GetComponentInChildren<ObjectiveButton>();
		Assert.True(objective.goButton.activeSelf);
		objective.GetComponent<Button>().onClick.Invoke();
		Until(() => PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState == "Active");
	}
}
