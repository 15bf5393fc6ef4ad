using UnityEngine;
using UnityEngine.UI;

public class APPText : Text
{
	// hack to allow localisation of text in prefabs not on canvases without nasty inspector gubbins
	public string _Tag;

	public void LocaliseTag()
	{
		LocalisationManager lm = Singleton<LocalisationManager>.Instance;
		if (lm)
			text = lm.GetLocalisedText(_Tag);
	}

	public string Tag
	{
		get{return _Tag;}
		set
		{
			_Tag = value;
			LocaliseTag();
		}
	}

	protected override void Awake ()
	{
		// In the editor the serialized text is left as is, and in builds it is replaced by the
		// translation of _Tag.
		if (!Application.isEditor)
			text = _Tag.Localise();
	}
}
