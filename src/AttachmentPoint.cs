/// <summary>
/// The places on a performer that effects, projectiles and text attach to. The values index
/// Performer.AttachmentPoints, which has Count entries; Invalid is no place at all.
/// </summary>
public enum AttachmentPoint
{
	Invalid = -1,
	Root = 0,
	Base,
	BaseBone,
	Centre,
	Head,
	Hip,
	LeftHand,
	RightHand,
	Weapon,
	WeaponTip,
	SecondaryWeapon,
	SecondaryWeaponTip,
	Projectile,
	ProjectileTarget = Projectile, // Performer fills Projectile from ProjectileTargetBoneName; every other caller asks ProjectileTarget
	TextRoot,
	ArenaCentre,
	FriendlyTeamCentre,
	EnemyTeamCentre,
	TowardEnemyTeamCentre,
	Custom,
	Count,
}
