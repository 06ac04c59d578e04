/*
 * Loads and plays short one-shot vehicle sounds (door open and close, parking brake, foot-brake
 * pull, headlights, gear shifts) through one AudioSource added to the same GameObject. Initialize
 * must run before any Play call: it creates the source, loads the door clips and, unless the
 * vehicle is a C-130, loads the control clips. Files are looked up first in a per-vehicle folder
 * resolved by HumveeSounds, then in shared files beside the plugin assembly. WAV files are parsed
 * by hand, while OGG and MP3 go through a blocking UnityWebRequest, and door and parking-brake
 * sounds fall back to synthesized tones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HmmwvMod
{
    internal class HumveeDoorAudio : MonoBehaviour
    {
        /// <summary>
        /// The single source for every clip; PlayClip changes its spatialBlend and pitch before
        /// each one-shot, so these settings are not fixed per clip.
        /// </summary>
        private AudioSource _source;
        /// <summary>
        /// Generic enter/exit clip that the open and close clips fall back to; LoadEnterExitClips
        /// ends its chain with GenerateDoorClip, so it is set once that method has run.
        /// </summary>
        private AudioClip _doorClip;
        private AudioClip _doorOpenClip;
        private AudioClip _doorCloseClip;
        private AudioClip _parkingOnClip;
        private AudioClip _parkingOffClip;
        private AudioClip _brakePullClip;
        private AudioClip _headlightOnClip;
        private AudioClip _headlightOffClip;
        private AudioClip _gearForwardClip;
        private AudioClip _gearBackClip;
        /// <summary>
        /// Foot-brake state from the previous NotifyFootBrake call, used to detect the press edge.
        /// </summary>
        private bool _brakeWasHeld;
        private string _vehicleId = "humvee";
        /// <summary>
        /// A null or empty id becomes "humvee". EnsureSource runs before loading so the source
        /// exists first, and LoadEnterExitClips runs before the C-130 branch because that branch
        /// logs _doorClip. The C-130 path returns early, so its parking, brake, headlight and gear
        /// clips stay null and those Play methods do nothing for it.
        /// </summary>
        internal void Initialize(string vehicleId = "humvee")
        {
            _vehicleId = string.IsNullOrEmpty(vehicleId) ? "humvee" : vehicleId;
            EnsureSource();
            LoadEnterExitClips();
            if (C130Config.IsC130(_vehicleId))
            {
                Plugin.Log.LogInfo(_doorClip != null
                    ? "C-130 enter/exit sound: " + _doorClip.name + " (ramp keeps gate clips)."
                    : "C-130 enter/exit sound missing — add sounds/vehicle_enter_exit.wav");
                return;
            }
            // Only the parking-brake clips have a scan substring and a synthesized fallback; the
            // clips below pass a null substring, so TryLoadClip tries their exact keys only and
            // they stay null when none of those files loads.
            _parkingOnClip  = TryLoadClip(new[] { "parking_brake_on", "parking_on" }, "parking_brake_on") ?? GenerateParkingClip(true);
            _parkingOffClip = TryLoadClip(new[] { "parking_brake_off", "parking_off" }, "parking_brake_off") ?? GenerateParkingClip(false);
            _brakePullClip = TryLoadClip(new[] { "brake_pull" }, null);
            _headlightOnClip = TryLoadClip(new[] { "headlight_on", "headlights_on", "lights_on" }, null);
            _headlightOffClip = TryLoadClip(new[] { "headlight_off", "headlights_off", "lights_off" }, null);
            _gearForwardClip = TryLoadClip(new[] { "gear__forward", "gear_forward", "gear_fwd" }, null);
            _gearBackClip = TryLoadClip(new[] { "gear__back", "gear_back", "gear_reverse", "gear_rev" }, null);

            string folder = HumveeSounds.GetFolderName(_vehicleId);
            if (_doorOpenClip != null)
                Plugin.Log.LogInfo("Door OPEN loaded: " + _doorOpenClip.name + " (" + folder + ")");
            if (_doorCloseClip != null)
                Plugin.Log.LogInfo("Door CLOSE loaded: " + _doorCloseClip.name + " (" + folder + ")");
            if (_doorOpenClip == null && _doorClip == null)
                Plugin.Log.LogWarning("Enter/exit sound not found — add " + folder + "/door_open.wav");
            if (_parkingOnClip != null)
                Plugin.Log.LogInfo("Parking brake ON loaded: " + _parkingOnClip.name);
            else
                Plugin.Log.LogWarning("Parking brake ON not found — add " + folder + "/parking_brake_on.wav");
            if (_parkingOffClip != null)
                Plugin.Log.LogInfo("Parking brake OFF loaded: " + _parkingOffClip.name);
            else
                Plugin.Log.LogWarning("Parking brake OFF not found — add " + folder + "/parking_brake_off.wav");
            if (_brakePullClip != null)
                Plugin.Log.LogInfo("Brake pull loaded: " + _brakePullClip.name);
            if (_headlightOnClip != null)
                Plugin.Log.LogInfo("Headlight ON loaded: " + _headlightOnClip.name);
            if (_headlightOffClip != null)
                Plugin.Log.LogInfo("Headlight OFF loaded: " + _headlightOffClip.name);
            if (_gearForwardClip != null)
                Plugin.Log.LogInfo("Gear forward loaded: " + _gearForwardClip.name);
            if (_gearBackClip != null)
                Plugin.Log.LogInfo("Gear reverse loaded: " + _gearBackClip.name);
        }

        /// <summary>
        /// Plays only on the released-to-held edge, so the calls false, true, true, false, true
        /// play the clip twice. The state is stored even when no clip is loaded, which keeps the
        /// edge detection correct.
        /// </summary>
        internal void NotifyFootBrake(bool held)
        {
            if (held && !_brakeWasHeld && _brakePullClip != null)
                PlayClip(_brakePullClip, 0.63750005f, 1f, true);
            _brakeWasHeld = held;
        }

        /// <summary>
        /// Checks three places in order (sounds/, shared_sounds/, then the assembly folder itself)
        /// and returns the first file that loads; only the .wav name is tried here.
        /// </summary>
        private static AudioClip TryLoadSharedEnterExit()
        {
            try
            {
                string dllDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                if (string.IsNullOrEmpty(dllDir))
                    return null;
                string[] relative = new[]
                {
                    Path.Combine("sounds", "vehicle_enter_exit.wav"),
                    Path.Combine("shared_sounds", "vehicle_enter_exit.wav"),
                    "vehicle_enter_exit.wav"
                };
                foreach (string rel in relative)
                {
                    string path = Path.Combine(dllDir, rel);
                    if (!File.Exists(path))
                        continue;
                    AudioClip clip = LoadExternalAudio(path);
                    if (clip != null)
                        return clip;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable path, is logged and ends the search with
                // null.
                Plugin.Log.LogWarning("Shared enter/exit sound load failed: " + ex.Message);
            }
            return null;
        }

        internal void Play()
        {
            PlayOpen();
        }

        internal void PlayOpen()
        {
            // Volume 0.25 is scaled by HumveeGameAudio.Scale in PlayClip; pitch 1.62 plays the
            // clip faster and higher.
            PlayClip(_doorOpenClip ?? _doorClip, 0.25f, 1.62f, true);
        }

        internal void PlayClose()
        {
            // Falls back from close to open to generic, so a vehicle with only an open sound
            // reuses it for closing.
            PlayClip(_doorCloseClip ?? _doorOpenClip ?? _doorClip, 0.25f, 1.62f, true);
        }

        internal void PlayRemote()
        {
            PlayOpenRemote();
        }

        internal void PlayOpenRemote()
        {
            // Same clip as PlayOpen, but localFeedback is false, so PlayClip always plays it fully
            // 3D.
            PlayClip(_doorOpenClip ?? _doorClip, 0.25f, 1.62f, false);
        }

        internal void PlayCloseRemote()
        {
            PlayClip(_doorCloseClip ?? _doorOpenClip ?? _doorClip, 0.25f, 1.62f, false);
        }

        /// <summary>
        /// The C-130 uses one clip for open, close and generic and prefers the shared file over its
        /// own folder. Other vehicles choose a hatch set or a door set, then fill whichever slot is
        /// still empty.
        /// </summary>
        private void LoadEnterExitClips()
        {
            if (C130Config.IsC130(_vehicleId))
            {
                _doorClip =
                    TryLoadSharedEnterExit()
                    ?? TryLoadClip(new[] { "vehicle_enter_exit", "door" }, "door")
                    ?? GenerateDoorClip();
                _doorOpenClip = _doorClip;
                _doorCloseClip = _doorClip;
                return;
            }

            if (UsesHeavyHatch(_vehicleId))
            {
                _doorOpenClip =
                    TryLoadClip(new[] { "door_open", "heavy_hatch", "heavy_hatch1", "heavyhatch" }, "heavy_hatch")
                    ?? TryLoadSharedNamed("heavy_hatch");
                // The close chain reaches the shared heavy_hatch2 file only when no open clip was
                // found at all, because the open clip comes first.
                _doorCloseClip =
                    TryLoadClip(new[] { "door_close", "heavy_hatch2", "heavy_hatch3", "heavy_hatch" }, null)
                    ?? _doorOpenClip
                    ?? TryLoadSharedNamed("heavy_hatch2");
            }
            else
            {
                _doorOpenClip =
                    TryLoadClip(new[] { "door_open", "door_open1", "door-truck-military-open1", "door_truck_military_open1" }, "open")
                    ?? TryLoadSharedNamed("door-truck-military-open1");
                _doorCloseClip =
                    TryLoadClip(new[] { "door_close", "door_close1", "door-metal-lock-close1", "door_metal_lock_close1" }, "close")
                    ?? TryLoadSharedNamed("door-metal-lock-close1");
            }

            // Prefers the open clip, then the close clip, then the shared or folder enter/exit
            // sound, and finally a synthesized tone.
            _doorClip =
                _doorOpenClip
                ?? _doorCloseClip
                ?? TryLoadSharedEnterExit()
                ?? TryLoadClip(new[] { "vehicle_enter_exit", "door" }, "door")
                ?? GenerateDoorClip();

            // After these two fills both slots hold a clip, so PlayOpen and PlayClose never fall
            // through to null here.
            if (_doorOpenClip == null)
                _doorOpenClip = _doorClip;
            if (_doorCloseClip == null)
                _doorCloseClip = _doorClip;
        }

        /// <summary>
        /// True when any of the five vehicle configs matches the id; these vehicles use hatch
        /// sounds in place of door sounds.
        /// </summary>
        private static bool UsesHeavyHatch(string vehicleId)
        {
            return CougarConfig.IsCougar(vehicleId)
                || M1117Config.IsM1117(vehicleId)
                || LavAdConfig.IsLavAd(vehicleId)
                || M1A2Config.IsM1A2(vehicleId)
                || M3A3Config.IsM3A3(vehicleId);
        }

        /// <summary>
        /// Looks only in the sounds/ subfolder beside the assembly and tries .wav, .ogg, then .mp3.
        /// </summary>
        private static AudioClip TryLoadSharedNamed(string fileNoExt)
        {
            try
            {
                string dllDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                if (string.IsNullOrEmpty(dllDir))
                    return null;
                string[] exts = { ".wav", ".ogg", ".mp3" };
                foreach (string ext in exts)
                {
                    string path = Path.Combine(dllDir, "sounds", fileNoExt + ext);
                    if (!File.Exists(path))
                        continue;
                    AudioClip clip = LoadExternalAudio(path);
                    if (clip != null)
                        return clip;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Shared sound '" + fileNoExt + "' load failed: " + ex.Message);
            }
            return null;
        }

        internal void PlayParkingBrake(bool engaged)
        {
            PlayClip(engaged ? _parkingOnClip : _parkingOffClip, 0.75f, 1f, true);
        }

        internal void PlayParkingBrakeRemote(bool engaged)
        {
            PlayClip(engaged ? _parkingOnClip : _parkingOffClip, 0.75f, 1f, false);
        }

        internal void PlayHeadlights(bool on)
        {
            PlayClip(on ? _headlightOnClip : _headlightOffClip, 0.7f, 1f, true);
        }

        internal void PlayHeadlightsRemote(bool on)
        {
            PlayClip(on ? _headlightOnClip : _headlightOffClip, 0.7f, 1f, false);
        }

        internal void PlayGearForward()
        {
            PlayClip(_gearForwardClip, 0.75f, 1f, true);
        }

        internal void PlayGearForwardRemote()
        {
            PlayClip(_gearForwardClip, 0.75f, 1f, false);
        }

        internal void PlayGearReverse()
        {
            PlayClip(_gearBackClip, 0.75f, 1f, true);
        }

        internal void PlayGearReverseRemote()
        {
            PlayClip(_gearBackClip, 0.75f, 1f, false);
        }

        internal void PlayBrakePullRemote()
        {
            PlayClip(_brakePullClip, 0.63750005f, 1f, false);
        }

        /// <summary>
        /// A missing source or clip makes the call a silent no-op. Local feedback is 2D
        /// (spatialBlend 0) only in an offline session, so it is heard without distance falloff;
        /// when online, or for remote calls, it is fully 3D. Pitch is set on the shared source, and
        /// volume passes through HumveeGameAudio.Scale.
        /// </summary>
        private void PlayClip(AudioClip clip, float volume, float pitch, bool localFeedback)
        {
            if (_source == null || clip == null)
                return;
            bool online = !localFeedback || HumveeNet.IsOnlineSession();
            _source.spatialBlend = online ? 1f : 0f;
            _source.pitch = pitch;
            _source.PlayOneShot(clip, HumveeGameAudio.Scale(volume));
        }

        /// <summary>
        /// Does nothing when a source already exists. The linear rolloff keeps 3D sounds at full
        /// level within 4 units and fades them to silence at 70.
        /// </summary>
        private void EnsureSource()
        {
            if (_source != null)
                return;
            _source = gameObject.AddComponent<AudioSource>();
            _source.loop = false;
            _source.spatialBlend = 1f;
            _source.minDistance = 4f;
            _source.maxDistance = 70f;
            _source.rolloffMode = AudioRolloffMode.Linear;
            _source.playOnAwake = false;
        }

        /// <summary>
        /// Two passes. First, each key is tried with .wav, .ogg and .mp3 in that order, so keys
        /// {"door_open", "door_open1"} try door_open.wav, door_open.ogg, door_open.mp3,
        /// door_open1.wav and so on, and the first clip that loads wins. Then, if scanContains is
        /// set, every file in the folder is checked for a lowercased base name containing it;
        /// "Rear_Open_Slam.wav" matches "open". Because names are lowercased, the substring only
        /// matches if it is lowercase, which holds for every caller here.
        /// </summary>
        private AudioClip TryLoadClip(IEnumerable<string> keys, string scanContains)
        {
            try
            {
                string dir = HumveeSounds.ResolveDirectory(_vehicleId);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return null;
                string[] exts = { ".wav", ".ogg", ".mp3" };
                foreach (string key in keys)
                {
                    foreach (string ext in exts)
                    {
                        string path = Path.Combine(dir, key + ext);
                        if (!File.Exists(path))
                            continue;
                        AudioClip clip = LoadExternalAudio(path);
                        if (clip != null)
                            return clip;
                    }
                }
                if (string.IsNullOrEmpty(scanContains))
                    return null;
                foreach (string pattern in new[] { "*.wav", "*.ogg", "*.mp3" })
                {
                    foreach (string file in Directory.GetFiles(dir, pattern))
                    {
                        string baseName = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                        if (!baseName.Contains(scanContains))
                            continue;
                        AudioClip clip = LoadExternalAudio(file);
                        if (clip != null)
                            return clip;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged under the scan substring, which prints empty for the
                // key-only lookups.
                Plugin.Log.LogWarning("Sound load failed (" + scanContains + "): " + ex.Message);
            }
            return null;
        }

        private static AudioClip LoadExternalAudio(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav")
                return LoadWav(path);

            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace("\\", "/"), type))
            {
                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                while (!op.isDone)
                {
                }

                if (req.result != UnityWebRequest.Result.Success)
                    return null;
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // The clip is named after the file's base name; OnDestroy relies on clip names to
                // decide which clips to destroy.
                if (clip != null)
                    clip.name = Path.GetFileNameWithoutExtension(path);
                return clip;
            }
        }

        /// <summary>
        /// Reads a RIFF WAV file with the standard header layout: channel count at byte 22, sample
        /// rate at 24 and bits per sample at 34. Only 16-bit samples are accepted, and short files,
        /// a missing "data" chunk or a truncated data block all return null, as does any exception.
        /// </summary>
        private static AudioClip LoadWav(string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length < 44)
                    return null;
                if (data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F')
                    return null;
                short channels = BitConverter.ToInt16(data, 22);
                int sampleRate = BitConverter.ToInt32(data, 24);
                short bits = BitConverter.ToInt16(data, 34);
                if (bits != 16)
                    return null;
                int dataOffset = -1;
                // Stops 8 bytes before the end so the chunk tag and its 4-byte size can always be
                // read.
                for (int i = 12; i < data.Length - 8; i++)
                {
                    if (data[i] == 'd' && data[i + 1] == 'a' && data[i + 2] == 't' && data[i + 3] == 'a')
                    {
                        dataOffset = i;
                        break;
                    }
                }
                if (dataOffset < 0)
                    return null;
                int dataSize = BitConverter.ToInt32(data, dataOffset + 4);
                int start = dataOffset + 8;
                if (start + dataSize > data.Length)
                    return null;
                // Each 16-bit sample is divided by 32768, giving floats in [-1, 1). For example,
                // 176400 data bytes of 44100 Hz stereo give 88200 interleaved samples and 44100
                // frames, which is one second.
                int sampleCount = dataSize / 2;
                float[] samples = new float[sampleCount];
                int o = start;
                for (int i = 0; i < sampleCount; i++)
                {
                    short s = BitConverter.ToInt16(data, o);
                    samples[i] = s / 32768f;
                    o += 2;
                }
                int frames = sampleCount / channels;
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, sampleRate, false);
                // SetData is called through reflection; if the method is not found, the clip is
                // returned without its sample data.
                typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
                return clip;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Destroys only clips whose names start with "Humvee", which matches the synthesized clips
        /// (HumveeDoor, HumveeParkingOn, HumveeParkingOff); file-loaded clips carry their file
        /// names. The open and close slots may point at the same generated clip, which is destroyed
        /// once through _doorClip.
        /// </summary>
        private void OnDestroy()
        {
            if (_doorClip != null && _doorClip.name.StartsWith("Humvee"))
                UnityEngine.Object.Destroy(_doorClip);
            if (_parkingOnClip != null && _parkingOnClip.name.StartsWith("Humvee"))
                UnityEngine.Object.Destroy(_parkingOnClip);
            if (_parkingOffClip != null && _parkingOffClip.name.StartsWith("Humvee"))
                UnityEngine.Object.Destroy(_parkingOffClip);
        }

        /// <summary>
        /// At 22050 Hz, 0.35 s gives 7717 mono samples. The envelope ramps up over the first 0.04
        /// s, holds, then fades linearly from 0.27 s to 0.35 s. A 180 Hz tone at 0.35 is mixed with
        /// a 420 Hz tone at 0.15, and the 420 Hz tone drops to a fifth of that after 0.08 s. The
        /// peak is at most 0.5, so the clamp only guards the range.
        /// </summary>
        private static AudioClip GenerateDoorClip()
        {
            const int sampleRate = 22050;
            const float duration = 0.35f;
            int count = (int)(sampleRate * duration);
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)sampleRate;
                float env = t < 0.04f ? t / 0.04f : t > 0.26999998f ? (0.35f - t) / 0.08f : 1f;
                float tone = Mathf.Sin(2f * Mathf.PI * 180f * t) * 0.35f;
                tone += Mathf.Sin(2f * Mathf.PI * 420f * t) * 0.15f * (t < 0.08f ? 1f : 0.2f);
                samples[i] = Mathf.Clamp(tone * env, -1f, 1f);
            }
            return CreateClip("HumveeDoor", count, 1, sampleRate, samples);
        }

        /// <summary>
        /// Builds a 0.22 s sine at 22050 Hz (about 4850 samples): 520 Hz when engaged and 360 Hz
        /// when released, at amplitude 0.45. It ramps up over 0.02 s and fades out over the last
        /// 0.05 s, from 0.17 s to the end.
        /// </summary>
        private static AudioClip GenerateParkingClip(bool engaged)
        {
            const int sampleRate = 22050;
            const float duration = 0.22f;
            int count = (int)(sampleRate * duration);
            float[] samples = new float[count];
            float freq = engaged ? 520f : 360f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)sampleRate;
                float env = t < 0.02f ? t / 0.02f : t > 0.17f ? (0.22f - t) / 0.05f : 1f;
                samples[i] = Mathf.Clamp(Mathf.Sin(2f * Mathf.PI * freq * t) * 0.45f * env, -1f, 1f);
            }
            return CreateClip(engaged ? "HumveeParkingOn" : "HumveeParkingOff", count, 1, sampleRate, samples);
        }

        /// <summary>
        /// AudioClip.Create takes a frame count, so count is divided by channels; for the mono
        /// clips here the two are equal. SetData is invoked by reflection as in LoadWav.
        /// </summary>
        private static AudioClip CreateClip(string name, int count, int channels, int sampleRate, float[] samples)
        {
            AudioClip clip = AudioClip.Create(name, count / channels, channels, sampleRate, false);
            typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
