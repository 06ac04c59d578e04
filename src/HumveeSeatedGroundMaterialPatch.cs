using HarmonyLib;

namespace HmmwvMod
{
    /// <summary>
    /// Makes the game classify a seated character's ground as the default
    /// material for step sound purposes.
    /// </summary>
    [HarmonyPatch(typeof(FootStep), "GetGroundMaterial")]
    internal static class HumveeSeatedGroundMaterialPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character character, ref FootStep.GroundMaterial __result)
        {
            // Runs after the original lookup, so a null or unseated character keeps whatever
            // material it computed.
            if (character != null && HumveeSeating.IsCharacterSeated(character))
            {
                __result = FootStep.GroundMaterial.Default;
            }
        }
    }
}
