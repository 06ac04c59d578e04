using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HmmwvMod
{
    internal class HumveeHorn : MonoBehaviour
    {
        private AudioSource _hornSource;
        private AudioClip _hornClip;

        internal void Initialize(string vehicleId = "humvee")
        {
            _hornClip = TryLoadCustomHorn(vehicleId) ?? GenerateHornClip();

            _hornSource = gameObject.AddComponent<AudioSource>();
            _hornSource.clip = _hornClip;
            _hornSource.loop = false;
            _hornSource.spatialBlend = 1f;
            _hornSource.minDistance = 5f;
            _hornSource.maxDistance = 80f;
            _hornSource.rolloffMode = AudioRolloffMode.Linear;
            _hornSource.volume = 1f;
            _hornSource.playOnAwake = false;
            Plugin.Log.LogInfo($"Horn initialized ({HumveeSounds.GetFolderName(vehicleId)}).");
        }

        /// <summary>Driver's local horn.</summary>
        internal void Honk()
        {
            PlayHonk(localFeedback: true);
        }

        /// <summary>Plays the horn for a honk received from a remote driver.</summary>
        internal void HonkRemote()
        {
            PlayHonk(localFeedback: false);
        }

        private void PlayHonk(bool localFeedback)
        {
            if (_hornSource == null || _hornClip == null) return;
            // Local honks play as 2D outside online sessions; everything else is 3D.
            _hornSource.spatialBlend = !localFeedback || HumveeNet.IsOnlineSession() ? 1f : 0f;
            _hornSource.PlayOneShot(_hornClip, HumveeGameAudio.Scale(0.7f));
        }

        private static AudioClip GenerateHornClip()
        {
            int length = (int)(22050 * 0.6f);
            float[] data = new float[length];
            for (int i = 0; i < length; i++)
            {
                float t = i / 22050f;
                float env = 1f;
                if (t < 0.03f) env = t / 0.03f;
                if (t > 0.6f - 0.08f) env = (0.6f - t) / 0.08f;
                float v = Mathf.Sin(2 * Mathf.PI * 420 * t) * 0.4f;
                v += Mathf.Sin(2 * Mathf.PI * 560 * t) * 0.3f;
                v += Mathf.Sin(2 * Mathf.PI * 340 * t) * 0.15f;
                data[i] = Mathf.Clamp(v * env, -1f, 1f);
            }
            AudioClip clip = AudioClip.Create("HumveeHorn", length, 1, 22050, false);
            var method = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
            method?.Invoke(clip, new object[] { data, 0 });
            return clip;
        }

        private static AudioClip TryLoadCustomHorn(string vehicleId)
        {
            try
            {
                string dir = HumveeSounds.ResolveDirectory(vehicleId);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

                string[] names = { "horn", "signal", "beep" };
                string[] exts = { ".wav", ".ogg", ".mp3" };
                string file = null;
                foreach (var n in names)
                {
                    foreach (var e in exts)
                    {
                        string p = Path.Combine(dir, n + e);
                        if (File.Exists(p)) { file = p; break; }
                    }
                    if (file != null) break;
                }
                if (file == null)
                {
                    foreach (var pattern in new[] { "*.wav", "*.ogg", "*.mp3" })
                    {
                        foreach (string f in Directory.GetFiles(dir, pattern))
                        {
                            string lower = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                            if (lower.Contains("horn") || lower.Contains("signal"))
                            {
                                file = f;
                                break;
                            }
                        }
                        if (file != null) break;
                    }
                }
                if (file == null) return null;

                AudioClip clip = LoadExternalAudio(file);
                if (clip != null)
                    Plugin.Log.LogInfo("Custom horn loaded: " + Path.GetFileName(file)
                        + " from " + Path.GetFileName(dir));
                return clip;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Custom horn load failed: " + ex.Message);
                return null;
            }
        }

        private static AudioClip LoadExternalAudio(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav")
                return LoadWav(path);

            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
            string uri = "file:///" + path.Replace("\\", "/");
            using (UnityWebRequest wr = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                var op = wr.SendWebRequest();
                while (!op.isDone) { }
                if (wr.result != UnityWebRequest.Result.Success)
                    return null;
                return DownloadHandlerAudioClip.GetContent(wr);
            }
        }

        private static AudioClip LoadWav(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length < 44)
                    return null;
                if (bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
                    return null;

                short channels = BitConverter.ToInt16(bytes, 22);
                int sampleRate = BitConverter.ToInt32(bytes, 24);
                short bits = BitConverter.ToInt16(bytes, 34);
                if (bits != 16)
                    return null;

                int offset = -1;
                for (int i = 12; i < bytes.Length - 8; i++)
                {
                    if (bytes[i] == 'd' && bytes[i + 1] == 'a' && bytes[i + 2] == 't' && bytes[i + 3] == 'a')
                    {
                        offset = i;
                        break;
                    }
                }
                if (offset < 0)
                    return null;

                int dataSize = BitConverter.ToInt32(bytes, offset + 4);
                int dataOffset = offset + 8;
                if (dataOffset + dataSize > bytes.Length)
                    return null;

                int sampleCount = dataSize / 2;
                float[] samples = new float[sampleCount];
                int o = dataOffset;
                for (int i = 0; i < sampleCount; i++)
                {
                    short v = BitConverter.ToInt16(bytes, o);
                    samples[i] = v / 32768f;
                    o += 2;
                }

                int frames = sampleCount / channels;
                var clip = AudioClip.Create(
                    Path.GetFileNameWithoutExtension(path),
                    frames,
                    channels,
                    sampleRate,
                    false);
                var setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                setData?.Invoke(clip, new object[] { samples, 0 });
                return clip;
            }
            catch
            {
                return null;
            }
        }

        private void OnDestroy()
        {
            if (_hornClip != null) Destroy(_hornClip);
        }
    }
}
