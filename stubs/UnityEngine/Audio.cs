// Stand-in for Unity (UnityEngine): audio clips, sources and the listener's pause.
// A plain stand-in: nothing is heard; a source plays its clip for the clip's length in the engine's time.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum has more members, such as MOD and XM.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        internal AudioClip(string name, int samples, int channels, int frequency)
        { this.name = name; this.samples = samples; this.channels = channels; this.frequency = frequency; }
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>
        /// Not read by AudioSource here, so sources keep playing and their time advances; in Unity
        /// it pauses every source without ignoreListenerPause.
        /// </summary>
        public static bool pause;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend;
        public bool playOnAwake = true, loop, bypassReverbZones, ignoreListenerPause;
        public int priority = 128;
        [NonSerialized] bool playing, paused;
        [NonSerialized] float origin, held;

        float Elapsed => paused || !playing ? held : Time.time - origin;
        float Position(float elapsed)
        {
            float length = clip ? clip.length : 0f;
            return loop && length > 0f ? elapsed % length : Math.Min(elapsed, length);
        }
        public float time
        {
            get => Position(Elapsed);
            set { if (playing && !paused) origin = Time.time - value; else held = value; }
        }
        public bool isPlaying => playing && !paused && clip && isActiveAndEnabled && (loop || Elapsed < clip.length);
        public void Play() { playing = true; paused = false; held = 0f; origin = Time.time; }
        public void Pause() { if (playing && !paused) { held = Elapsed; paused = true; } }
        public void UnPause() { if (paused) { paused = false; origin = Time.time - held; } }
        public void Stop() { playing = paused = false; held = 0f; }
    }
}
