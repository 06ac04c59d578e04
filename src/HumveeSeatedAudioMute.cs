/*
 * Silences a character through reflection on private game fields, looked up once by ResolveFields
 * and kept in static FieldInfo slots; a slot left null skips its step. Apply resets the
 * character's liquid and motion fields via ForceDry, disables FootStep and stops the audio under
 * the animation loop object and each water effect object. StopAudioOn records each AudioSource's
 * mute and volume and each object's active flag in two shared dictionaries before changing them.
 * Restore enables FootStep again, and RestoreAudioOn writes those records back and removes them,
 * so audio comes back only after an Apply. Reflection errors are swallowed throughout.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Keeps a seated passenger quiet: clears the character's cached liquid and
    /// motion state, disables its FootStep component, and stops the looping
    /// animation audio and the water effect instances it holds. Restore enables
    /// the FootStep component again and returns the stopped audio to its earlier state.
    /// </summary>
    internal static class HumveeSeatedAudioMute
    {
        internal static void Apply(Character character)
        {
            if (character == null) { return; }
            // Must run before ForceDry and StopLoopAudio read the cached FieldInfo slots; after
            // the first call it returns at once.
            ResolveFields();

            ForceDry(character);

            FootStep fs = character.GetComponent<FootStep>();
            if (fs != null)
            {
                fs.enabled = false;
            }

            StopLoopAudio(character);

            // Silence any water effect instances the character still holds.
            if (_waterFxInstances != null)
            {
                try
                {
                    // The value is type-checked, so a null or differently typed field skips the
                    // loop; the empty catch keeps reflection errors from leaving Apply.
                    object value = _waterFxInstances.GetValue(character);
                    if (value is GameObject[] instances)
                    {
                        for (int i = 0; i < instances.Length; i++)
                        {
                            StopAudioOn(instances[i]);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Undoes only what was recorded, so sources and objects with no saved entry are left
        /// untouched.
        /// </summary>
        internal static void Restore(Character character)
        {
            if (character == null) { return; }
            ResolveFields();

            FootStep fs = character.GetComponent<FootStep>();
            if (fs != null)
            {
                fs.enabled = true;
            }

            CharacterAnimEvent anim = character.GetComponent<CharacterAnimEvent>();
            if (anim != null && _animLoopAudio != null)
            {
                // The as cast yields null for a non-GameObject value, and RestoreAudioOn returns
                // early on null.
                try { RestoreAudioOn(_animLoopAudio.GetValue(anim) as GameObject); } catch { }
            }

            if (_waterFxInstances != null)
            {
                try
                {
                    if (_waterFxInstances.GetValue(character) is GameObject[] instances)
                    {
                        for (int i = 0; i < instances.Length; i++)
                        {
                            RestoreAudioOn(instances[i]);
                        }
                    }
                }
                catch { }
            }
        }

        private static void RestoreAudioOn(GameObject go)
        {
            if (go == null) { return; }
            // Inactive children are included because StopAudioOn deactivated this object, and its
            // sources must still be found.
            AudioSource[] sources = go.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; sources != null && i < sources.Length; i++)
            {
                KeyValuePair<bool, float> saved;
                // Each entry is removed once applied, so a second Restore without a new Apply
                // changes nothing and the dictionary stops referencing the source.
                if (sources[i] != null && _savedSources.TryGetValue(sources[i], out saved))
                {
                    sources[i].mute = saved.Key;
                    sources[i].volume = saved.Value;
                    _savedSources.Remove(sources[i]);
                }
            }
            // The active flag is the one seen at the first stop, so an effect object that was
            // already inactive stays inactive.
            bool active;
            if (_savedActive.TryGetValue(go, out active))
            {
                _savedActive.Remove(go);
                go.SetActive(active);
            }
        }

        /// <summary>Resets the cached liquid levels, velocities and positions on the
        /// character and its FootStep, so no water or step sounds are derived from
        /// stale state.</summary>
        internal static void ForceDry(Character ch)
        {
            if (ch == null) { return; }
            ResolveFields();

            // The current position goes into the character's last and lazy position fields and
            // FootStep's last position, so the stored earlier positions match where the character
            // is now.
            Vector3 p = ch.transform.position;

            // SetFloat and SetVec skip fields that were not found, so a missing game field leaves
            // its value as it was.
            SetFloat(_waterLevel, ch, -10000f);
            SetFloat(_tarLevel, ch, -10000f);
            SetFloat(_liquidLevel, ch, -10000f);
            SetFloat(_cachedDepth, ch, 0f);
            SetVec(_currentVel, ch, Vector3.zero);
            SetVec(_lastPos, ch, p);
            SetVec(_lazyPos, ch, p);
            SetVec(_bodyVelCached, ch, Vector3.zero);
            // Wrapped so an exception from the game does not stop the FootStep reset below.
            try { ch.SetVelocity(Vector3.zero); } catch { }

            FootStep fs = ch.GetComponent<FootStep>();
            if (fs != null)
            {
                SetVec(_fsLastPos, fs, p);
                SetFloat(_fsDistance, fs, 0f);
            }
        }

        private static void StopLoopAudio(Character character)
        {
            CharacterAnimEvent anim = character.GetComponent<CharacterAnimEvent>();
            if (anim == null || _animLoopAudio == null)
            {
                return;
            }

            try
            {
                object value = _animLoopAudio.GetValue(anim);
                if (value is GameObject go)
                {
                    StopAudioOn(go);
                }
            }
            catch
            {
                // keep the probe failure inside the mod
            }
        }

        /// <summary>
        /// Ignores a null field, a null target or a failed SetValue, such as a type mismatch.
        /// </summary>
        private static void SetFloat(FieldInfo field, object target, float value)
        {
            if (field == null || target == null) { return; }
            try { field.SetValue(target, value); } catch { }
        }

        private static void SetVec(FieldInfo field, object target, Vector3 value)
        {
            if (field == null || target == null) { return; }
            try { field.SetValue(target, value); } catch { }
        }

        private static void StopAudioOn(GameObject go)
        {
            if (go == null) { return; }
            // Only the first stop records state; a second Apply would see the object inactive and
            // its sources muted, and recording again would lose the original values.
            if (!_savedActive.ContainsKey(go)) { _savedActive[go] = go.activeSelf; }
            go.SetActive(false);

            // Inactive children are included, since the object was just deactivated above.
            var sources = go.GetComponentsInChildren<AudioSource>(true);
            if (sources == null) { return; }
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] == null) { continue; }
                if (!_savedSources.ContainsKey(sources[i]))
                {
                    _savedSources[sources[i]] = new KeyValuePair<bool, float>(sources[i].mute, sources[i].volume);
                }
                // Beyond stopping playback, mute and zero volume keep the source silent if it is
                // played again.
                sources[i].Stop();
                sources[i].mute = true;
                sources[i].volume = 0f;
            }
        }

        private static void ResolveFields()
        {
            // The flag is set before the lookups, so failed lookups are not retried; fields not
            // found stay null and each user checks for null.
            if (_fieldsResolved) { return; }
            _fieldsResolved = true;

            var charType = typeof(Character);
            _waterFxInstances = AccessTools.Field(charType, "m_waterEffects_instances");
            _waterLevel = AccessTools.Field(charType, "m_waterLevel");
            _tarLevel = AccessTools.Field(charType, "m_tarLevel");
            _liquidLevel = AccessTools.Field(charType, "m_liquidLevel");
            _cachedDepth = AccessTools.Field(charType, "m_cashedInLiquidDepth");
            _currentVel = AccessTools.Field(charType, "m_currentVel");
            _lastPos = AccessTools.Field(charType, "m_lastPos");
            _lazyPos = AccessTools.Field(charType, "m_lazyPos");
            _bodyVelCached = AccessTools.Field(charType, "m_bodyVelocityCached");

            var fsType = typeof(FootStep);
            _fsLastPos = AccessTools.Field(fsType, "m_lastPosition");
            _fsDistance = AccessTools.Field(fsType, "m_distanceAccumulator");

            _animLoopAudio = AccessTools.Field(typeof(CharacterAnimEvent), "m_loopAudioSource");
        }

        private static FieldInfo _waterFxInstances;
        private static FieldInfo _waterLevel, _tarLevel, _liquidLevel;
        private static FieldInfo _cachedDepth, _currentVel, _lastPos, _lazyPos, _bodyVelCached;
        private static FieldInfo _fsLastPos, _fsDistance;
        private static FieldInfo _animLoopAudio;
        private static bool _fieldsResolved;
        /// <summary>
        /// Shared by all characters and keyed by the Unity object; entries stay until
        /// RestoreAudioOn removes them.
        /// </summary>
        private static readonly Dictionary<AudioSource, KeyValuePair<bool, float>> _savedSources = new Dictionary<AudioSource, KeyValuePair<bool, float>>();
        private static readonly Dictionary<GameObject, bool> _savedActive = new Dictionary<GameObject, bool>();
    }
}
