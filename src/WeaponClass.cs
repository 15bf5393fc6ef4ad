/// <summary>
/// The kind of weapon a WeaponAttacher holds; a performer groups its weapons by it.
/// </summary>
public enum WeaponClass
{
	Unarmed,
	Shield,
	ThrowLight,
}
