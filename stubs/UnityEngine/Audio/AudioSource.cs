// Stand-in for Unity's AudioSource, AudioListener and AudioRolloffMode (not the real engine): no sound is made;
// a source holds what is set and knows whether it is "playing" by the clip's length and Time.time.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        // Playback state: a copy made by Instantiate does not play.
        [NonSerialized] private bool _playing;
        [NonSerialized] private float _playEnd;     // when the (non-looping) clip ends
        [NonSerialized] private float _oneShotEnd;  // when the last one-shot ends
        [NonSerialized] internal AudioClip LastOneShot;

        public bool isPlaying =>
            (_playing && clip != null && (loop || Time.time < _playEnd)) || Time.time < _oneShotEnd;

        public void Play()
        {
            _playing = clip != null;
            if (_playing) _playEnd = Time.time + clip.length;
        }

        public void Stop()
        {
            _playing = false;
            _oneShotEnd = 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            LastOneShot = clip;
            _oneShotEnd = Math.Max(_oneShotEnd, Time.time + clip.length);
        }
    }
}
