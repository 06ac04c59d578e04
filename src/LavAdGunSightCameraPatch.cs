/*
 * Harmony postfix on GameCamera.LateUpdate, set to run last, reapplies the LavAdTurret and
 * TankTurret local cameras after the game camera updates.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod 
{
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    [HarmonyPriority(Priority.Last)]
    internal static class LavAdGunSightCameraPatch
    {
        private static void Postfix()
        {
            LavAdTurret.ApplyLocalCamera();
            TankTurret.ApplyLocalCamera();
        }
    }
}
