/*
 * ObjectiveRequestBoostersGuild adds one per guild booster request of any element;
 * ObjectiveRequestElementalBoostersGuild counts only requests for its configured element and
 * copies that element through its own config for save, load and patching. Both send Go to the
 * guild on the main map.
 */
using UnityEngine;

public class ObjectiveRequestBoostersGuild : ObjectiveBase
{
	public virtual int OnRequestBoostersGuild(Card.ECardElement element)
	{
		return (AddProgress(1));
	}

	public override string Description
	{
		get
		{
			return string.Format("QUEST_REQUEST_BOOSTERS_OBJECTIVE".Localise(), quantity);
		}
	}

	public override void	Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
	}
}

public class ObjectiveRequestElementalBoostersGuild : ObjectiveRequestBoostersGuild
{
    protected class ObjectiveRequestElementalBoostersGuildConfig : ObjectiveBase.ObjectiveConfig
    {
        public Card.ECardElement element;
    }

    public Card.ECardElement element;

    public override void GetConfig(ref ConfigBase o)
    {
        // A null o becomes the subclass config so the base's fields and element share one object.
        if (o == null) o = new ObjectiveRequestElementalBoostersGuildConfig();

        base.GetConfig(ref o);

        ObjectiveRequestElementalBoostersGuildConfig c = o as ObjectiveRequestElementalBoostersGuildConfig;
        c.element = this.element;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        ObjectiveRequestElementalBoostersGuildConfig c = o as ObjectiveRequestElementalBoostersGuildConfig;
        this.element = c.element;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveRequestElementalBoostersGuildConfig>(this);
        }
    }

    public override string Description
    {
        get
        {
            // The element's enum name is format argument 0 and quantity is argument 1.
            return string.Format("QUEST_REQUEST_ELEMENTAL_BOOSTERS_OBJECTIVE".Localise(), this.element.ToString(), this.quantity);
        }
    }

    public override int OnRequestBoostersGuild(Card.ECardElement element)
    {
        // Other elements add nothing; matches go through the base count.
        if (element == this.element)
            return base.OnRequestBoostersGuild(element);
        else
            return 0;
    }
}
