/*
 * Runs a two-stage rating dialog. The player first picks a score: a good score opens the store
 * review page, and a bad one turns the same dialog into a feedback form. GettingRating selects the
 * stage, and the ActivationController pairs the rating banner, spacer and feedback button with
 * conditions on it. Each exit destroys the prompt, reports the outcome through SendRateGame and
 * logs navigation analytics. While the input field is being edited, the dialog slides toward
 * KeyboardOpenPos.
 */
using UnityEngine;
using UnityEngine.UI;

public class RatingPrompt : Singleton<RatingPrompt>
{
	public GameObject DialogBox;
	public GameObject RatingBanner;
	public GameObject Spacer;
	public GameObject ProvideFeedbackButton;
	public InputField MessageText;
	public TMPro.TextMeshProUGUI MentorText;
	public Vector3 KeyboardOpenPos;

	/// <summary>
	/// True while waiting for a score and false once BadRating has moved the dialog to the feedback
	/// stage; nothing here sets it back to true.
	/// </summary>
	private bool GettingRating;
	private bool Editing;

	private ActivationController activation;

	protected override void Awake()
	{
		base.Awake();

		GettingRating = true;

		activation = new ActivationController();
		activation.Add(RatingBanner, () => { return GettingRating; });
		activation.Add(Spacer, () => { return !GettingRating; });
		activation.Add(ProvideFeedbackButton, () => { return !GettingRating; });

		MentorText.text = "FE_RATING_PROMPT".Localise();

		Analytics.OnNavAction("rating_prompt", "rating", "main_area", "enter");
	}

	void Update()
	{
		activation.Update();
		if(Editing)
		{
			// A lerp factor of deltaTime*10 closes a fixed share of the remaining gap each frame,
			// about a sixth at 60 fps, so the box eases toward its target instead of jumping.
			DialogBox.transform.localPosition = Vector3.Lerp(DialogBox.transform.localPosition, KeyboardOpenPos, Time.deltaTime * 10);
		}
		else
		{
			DialogBox.transform.localPosition = Vector3.Lerp (DialogBox.transform.localPosition, Vector3.zero, Time.deltaTime * 10);
		}
	}

	public void GoodRating(int rating)
	{
		bool showAndroidWarningOnWrongDeviceIfEnabled = false;
		Prime31.EtceteraAndroid.openReviewPageInPlayStore(showAndroidWarningOnWrongDeviceIfEnabled);
		Destroy(gameObject);
		Session.Instance.Player.SendRateGame("done", string.Empty);
		Analytics.OnNavAction("rating_prompt", "rating", "main_area", "rate " + rating);
		Analytics.OnNavAction("rating_prompt", "rating", "main_area", "exit");
	}

	public void BadRating(int rating)
	{
		GettingRating = false;
		MentorText.text = "FE_FEEDBACK_PROMPT".Localise();
		Analytics.OnNavAction("rating_prompt", "rating", "main_area", "rate " + rating);
		Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "enter");
	}

	public void ProvideFeedback()
	{
		Destroy(gameObject);
		Session.Instance.Player.SendRateGame("done", MessageText.text);
		Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "entered feedback");
		Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "exit");
	}

	public void Close()
	{
		Destroy(gameObject);
		Session.Instance.Player.SendRateGame("later", string.Empty);
		Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "exit");
	}

	public void OnBeginEdit(string str)
	{
		Editing = true;
	}

	public void OnEndEdit(string str)
	{
		Editing = false;
	}

}
