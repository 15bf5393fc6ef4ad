/// <summary>
/// Requires the chosen archetype's class to equal ArchetypeClass. A mismatching choice sets Failed,
/// and later choices cannot clear it because the check runs only while not failed.
/// </summary>
public class SpecificArchetypeClassBrag : BragBase
{
	public Archetype.Class ArchetypeClass;

	public override string TextTag
	{
		get
		{
			// Ranged, Melee and Magic each map to a text tag, and any other class yields an empty
			// tag.
			switch (ArchetypeClass)
			{
				case Archetype.Class.Ranged:
					{
						return "BRAG_SKILL";
					}
				case Archetype.Class.Melee:
					{
						return "BRAG_MIGHT";
					}
				case Archetype.Class.Magic:
					{
						return "BRAG_MAGIC";
					}
				default:
					{
						return string.Empty;
					}
			}
		}
	}

	public override string Description
	{
		get
		{
			// Uses the same class mapping as TextTag but returns localised objective text, or an
			// empty string otherwise.
			switch (ArchetypeClass)
			{
				case Archetype.Class.Ranged:
					{
						return "BRAG_OBJECTIVE_SKILL".Localise();
					}
				case Archetype.Class.Melee:
					{
						return "BRAG_OBJECTIVE_MIGHT".Localise();
					}
				case Archetype.Class.Magic:
					{
						return "BRAG_OBJECTIVE_MAGIC".Localise();
					}
				default:
					{
						return string.Empty;
					}
			}
		}
	}

	public override void OnArchetypeChosen(Archetype archetype)
	{
		if (!Failed)
		{
			if (archetype.archetypeClass != ArchetypeClass)
			{
				Failed = true;
			}
		}
	}
}
