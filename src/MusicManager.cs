/*
 * Plays background music by adding a new AudioSource for each PlayMusic call, with a clip picked
 * at random from the list for that MusicType. Starting a track marks every source already playing
 * for fade-out. LateUpdate then lowers the volume of fading sources and destroys them once they
 * are near silence or have stopped playing. It also rescales every source each frame by the
 * player's music volume. The application focus and pause callbacks pause and resume the global
 * AudioListener together.
 */
using AdvancedInspector;
using System.Collections.Generic;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public class MusicManager : Singleton<MusicManager>
{
    public enum MusicType
    {
        Battle,
        Crafting,
        Map,
        TransitionToBattle,
        WinSting,
        LoseSting
    }

    /// <summary>
    /// Holds the bookkeeping for one playing source. volume is this item's own fade level from 0 to
    /// 1, kept apart from the player's volume setting so that fading and that setting combine every
    /// frame.
    /// </summary>
    private class MusicItem
    {
        public AudioSource AudioSource;
        public float FadeOutSpeed;

        public MusicType Type;
        public bool Loop;

        public bool FadeOut;

        public float volume;

        public MusicItem(MusicType type, AudioSource audio_source, float fade_out_speed, bool loop)
        {
            AudioSource = audio_source;
            FadeOutSpeed = fade_out_speed;
            Type = type;
            Loop = loop;

            FadeOut = false;
            volume = 1.0f;
        }
    };

    [System.Serializable]
    public class MusicList
    {
        public List<AudioClip> clips;
        public float fadeOutSpeed;
    };

    private List<MusicItem> AudioSources;

    /// <summary>
    /// Entries are looked up by the integer value of MusicType, so the list order must follow the
    /// enum order.
    /// </summary>
    [Collection(typeof(MusicType)), Expandable]
    public List<MusicList> Music;

    /// <summary>
    /// Records the last focus state, so that coming back from pause does not unpause audio while
    /// the application still lacks focus.
    /// </summary>
    private bool focus = true;

    protected override void Awake()
    {
        base.Awake();

        // Initialise audio source list on the first awake
        if (AudioSources == null)
        {
            AudioSources = new List<MusicItem>();
        }
    }

    private void LateUpdate()
    {
        // Iterate backwards as we modify the collection
        for (int i = AudioSources.Count - 1; i >= 0; --i)
        {
            // Volume is recomputed every frame, so a change to the player's MusicVolume applies at
            // once to every track, including ones that are fading.
            AudioSources[i].AudioSource.volume = AudioSources[i].volume * Singleton<Session>.Instance.Player.MusicVolume * 0.8f;

            if (!AudioSources[i].AudioSource.isPlaying)
            {
                Destroy(AudioSources[i].AudioSource);
                AudioSources.RemoveAt(i);
            }
            else if (AudioSources[i].FadeOut)
            {
                // For example, with FadeOutSpeed 0.5 a source starting at volume 1.0 drops below
                // 0.01 after about 1.98 seconds and is then destroyed.
                AudioSources[i].volume -= AudioSources[i].FadeOutSpeed * UnityEngine.Time.deltaTime;

                if (AudioSources[i].volume < 0.01f)
                {
                    Destroy(AudioSources[i].AudioSource);
                    AudioSources.RemoveAt(i);
                }
            }
        }
    }

    private void OnApplicationFocus(bool f)
    {
        focus = f;
        if (focus)
        {
            AudioListener.pause = false;
        }
    }

    private void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            AudioListener.pause = true;
        }
        else if (focus)
        {
            AudioListener.pause = false;
        }
    }

    public bool IsPlayingAnyMusic()
    {
        return (AudioSources.Count > 0);
    }

    public bool IsPlaying(MusicType music_type)
    {
        foreach (MusicItem item in AudioSources)
        {
            if (item.Type == music_type)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Every item of this type is faded, not only the first. The default of -1, or any speed of
    /// zero or below, keeps each item's existing FadeOutSpeed.
    /// </summary>
    public void StopMusic(MusicType music_type, float fade_out_speed = -1.0f)
    {
        foreach (MusicItem item in AudioSources)
        {
            if (item.Type == music_type)
            {
                item.FadeOut = true;

                if (fade_out_speed > 0.0f)
                {
                    item.FadeOutSpeed = fade_out_speed;
                }
            }
        }
    }

    public void PlayMusic(MusicType music_type, bool loop = true, float start_time = 0.0f)
    {
        MusicList ml = Music[(int)music_type];
        // Random.Range with integer bounds excludes the upper bound, so any index into the clip
        // list can be picked. The clip list for this type must not be empty.
        AudioClip clip = ml.clips[UnityEngine.Random.Range(0, ml.clips.Count)];

        bool audio_source_needed = true;

        // Fade out all other audio sources
        foreach (MusicItem item in AudioSources)
        {
            item.FadeOut = true;
        }

        if (!audio_source_needed)
            return;

        AudioSource new_audio_source = gameObject.AddComponent<AudioSource>();
        if (new_audio_source)
        {
            new_audio_source.clip = clip;
            new_audio_source.loop = loop;
            new_audio_source.time = start_time;
            new_audio_source.Play();
            // Volume is set once at start so the first frame is already scaled. LateUpdate then
            // takes over using the item's own volume of 1.0.
            new_audio_source.volume = new_audio_source.volume * Singleton<Session>.Instance.Player.MusicVolume * 0.8f;

            AudioSources.Add(new MusicItem(music_type, new_audio_source, ml.fadeOutSpeed, loop));
        }
    }
}
