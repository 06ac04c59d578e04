using HarmonyLib;

namespace HmmwvMod
{
    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class GameLogoutPatch
    {
        private static void Prefix()
        {
            try { HumveeSeating.ReleaseOnLogout(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Logout cleanup failed: " + ex.Message);
            }
        }
    }
}
