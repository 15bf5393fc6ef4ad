/// <summary>
/// How a status effect is ended when something terminates it: its charge is filled so it runs out
/// normally, its effect object is destroyed at once, or it is only announced.
/// </summary>
public enum EStatusEffectDestroyMode
{
	FillCharge,
	DestroyCard,
	Terminate,
}
