/// <summary>
/// A map location with a path leading to it (MapPath), shown and hidden as the location appears.
/// </summary>
public interface IPathedLocation
{
	void ShowPath(float time);
	void HidePath();
}
