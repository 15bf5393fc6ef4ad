using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the named sound effects (such as "special_offer_unlocked"), picked by their clip's name.
/// </summary>
public class AudioManager : Singleton<AudioManager>
{
	public List<AudioClip> clips;

	public AudioSource PlayClip(string clip_name)
	{
		AudioClip clip = clips.Find(x => x != null && x.name == clip_name);
		if (clip == null)
		{
			APPDebug.Log(APPDebug.Category.Default, "No sound named " + clip_name);
			return null;
		}
		return SoundManager.PlayClip(clip);
	}
}
