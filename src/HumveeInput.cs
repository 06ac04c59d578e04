using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeInput
    {
        internal static bool WasUsePressed()
        {
            if (Input.GetKeyDown(KeyCode.E) || ZInput.GetKeyDown(KeyCode.E, true))
                return true;
            try
            {
                if (ZInput.GetButtonDown("Use")) return true;
                if (ZInput.GetButtonDown("JoyUse")) return true;
            }
            catch { }
            return false;
        }

        internal static bool WasEngineTogglePressed()
        {
            return Input.GetKeyDown(KeyCode.J) || ZInput.GetKeyDown(KeyCode.J, true);
        }

        internal static bool WasHornPressed()
        {
            return Input.GetKeyDown(KeyCode.H) || ZInput.GetKeyDown(KeyCode.H, true);
        }

        internal static bool WasMenuPressed()
        {
            return Input.GetKeyDown(KeyCode.F1) || ZInput.GetKeyDown(KeyCode.F1, true);
        }

        internal static bool WasCleanupPressed()
        {
            return Input.GetKeyDown(KeyCode.F3) || ZInput.GetKeyDown(KeyCode.F3, true);
        }
    }
}
