/*
 * Returns the game's SFX volume. If AudioMan is missing or throws, it uses the stored MasterVolume
 * times SfxVolume, each defaulting to 1. Scale and Audible build on that value.
 */
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeGameAudio
    {
        internal static float SfxScale
        {
            get
            {
                try
                {
                    if (AudioMan.instance != null)
                        return AudioMan.GetSFXVolume();
                }
                catch { }

                return PlatformPrefs.GetFloat("MasterVolume", 1f)
                     * PlatformPrefs.GetFloat("SfxVolume", 1f);
            }
        }

        internal static float Scale(float volume = 1f)
        {
            return volume * SfxScale;
        }

        internal static bool Audible => SfxScale > 0.0001f;
    }
}
