/// <summary>
/// Texts shown in place of a value that is not known.
/// </summary>
public static class Strings
{
	public const string Missing = "?";
}
