/// <summary>
/// The type of a Token (Token.cs); nothing reads its values.
/// </summary>
public enum TokenType
{
}
