// Stand-in for Unity's AudioClip, AudioSettings and AudioType (not the real engine): a clip keeps its
// size and the samples set on it; nothing is decoded or played.
using System;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14 }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        private int _samples, _channels, _frequency;
        private float[] _data;

        private AudioClip() { }

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency };

        // Called by src/ through reflection: SetData(float[], int).
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            _data = _data ?? new float[_samples * _channels];
            int at = offsetSamples * _channels;
            if (at >= _data.Length) return false;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }

        internal override Object CloneObject()
        {
            var copy = (AudioClip)base.CloneObject();
            copy._data = (float[])_data?.Clone();
            return copy;
        }
    }
}
