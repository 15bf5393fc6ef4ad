using UnityEngine;
using AdvancedInspector;

public class SoundManager : Singleton<SoundManager>
{
	/// <summary>
	/// Values index Sounds directly, so the order here must match the array and new entries go
	/// before LAST.
	/// </summary>
	public enum ESound
	{
		NONE,

		BUTTON_GENERIC,
		BUTTON_CONFIRM,

		BUTTON_CONVERT_GEMS,

		CARDS_APPEAR,
		TRAIT_READY,
		TRAIT_ACTIVATED,
		CARD_GRAB,
		CARD_DROP,

		PERK_ACTIVATED,
		ATTACK_MISSED,
        PACK_OPENED,
        SPEECH_BUBBLE,
        CARD_FLIP,
        LAST // Add new sounds above this
	}

	[Collection(typeof(ESound))]
	public AudioClip[] Sounds;

	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{

	}

	public void PlaySound(ESound sound)
	{
		if (sound != ESound.NONE)
		{
			// Any value past the end of Sounds throws IndexOutOfRangeException.
			AudioClip clip = Sounds[(int)sound];
			if (clip)
			{
				PlayClip(clip);
			}
		}
	}

	public static AudioSource PlayClip(AudioClip sound)
	{
		if (sound)
		{
			// Each call makes its own GameObject, so overlapping plays of the same clip do not cut
			// each other off.
			GameObject temp_gameObject = new GameObject("SFX: " + sound.name);

			// Place the object at the origin.
			temp_gameObject.transform.position = Vector3.zero;

			// We parent the object to the manager, IN CASE (and this is unlikely)
			// that the level ends before the sound has finished playing.
			temp_gameObject.transform.SetParent(Instance.transform);

			// Define the AudioSource.
			AudioSource audio_source = temp_gameObject.AddComponent<AudioSource>();

			// Define the clip.
			audio_source.clip = sound;

			// We just want once chance at playing the clip.
			audio_source.Play();

			// Kill the object shortly after the clip has finished.
			Destroy(temp_gameObject, sound.length + 0.2f);

			return audio_source;
		}

		return null;
	}

}
