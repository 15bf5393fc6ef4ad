/// <summary>
/// Sets progress to Pit's current win streak after each victory; defeats add nothing.
/// </summary>
public class ObjectivePitWinStreak : ObjectivePitFights
{
	public override int OnPitDefeat()
	{
		return 0;
	}
	
	public override int OnPitVictory()
	{
		return AddProgress(Pit.Instance.WinStreak - Progress);
	}
	
	public override string Description
	{
		get
		{
			return string.Format("QS_PIT_WIN_STREAK".Localise(), quantity);
		}
	}
}
