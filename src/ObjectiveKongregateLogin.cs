/// <summary>
/// Completes once the session flag for the external login is set: Update polls it each frame while
/// incomplete and forwards any gained progress to the Quest on this object itself. Go closes the
/// quest UI first.
/// </summary>
public class ObjectiveKongregateLogin : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return "OBJECTIVE_KONGREGATE_LOGIN".Localise();
		}
    }

    void Update()
    {
        if (!this.Complete && Session.ShouldCompleteKongregateLoginObjective)
        {
            int newProgress = AddProgress(1);

            if (newProgress > 0)
            {
                Quest quest = GetComponent<Quest>();
                if (quest != null)
                {
                    quest.OnObjectiveProgress(this, newProgress);
                }
            }
        }
    }

	public override void	Go()
	{
		QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		KongregateAPI.GetAPI().Mobile.OpenKongregateWindow();
	}
}
