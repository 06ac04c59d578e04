/*
 * Harmony patches that tie the mod's trunks into the game's container and inventory GUI. When the
 * inventory GUI hides, a prefix records which trunk was open, and a postfix persists that trunk
 * before clearing the local GUI state. After a world save, every active trunk is persisted. For
 * trunk containers, interaction opens the GUI directly through reflected InventoryGui members.
 * Hover text and name are blanked, access and ownership checks pass, and the game's own in-use,
 * load and save steps are skipped, so the mod's per-vehicle files hold the contents. Changes to a
 * trunk's inventory redraw its grid while that trunk is the one on screen.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Persists the trunk that was open when the inventory GUI closes.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class HumveeTrunkGuiPatch
    {
        /// <summary>
        /// Set in Prefix before the original Hide runs and consumed in Postfix. It is reset at both
        /// ends, so a stale trunk never carries over into the next close.
        /// </summary>
        private static HumveeTrunk _closingTrunk;

        private static void Prefix()
        {
            _closingTrunk = null;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                return;
            }

            try
            {
                // Reads m_currentContainer by reflection. FindForContainer returns null when the
                // open container is not a trunk, so other chests are left to the game.
                FieldInfo containerField = typeof(InventoryGui).GetField("m_currentContainer",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _closingTrunk = HumveeTrunk.FindForContainer(
                    containerField?.GetValue(gui) as Container);
            }
            catch
            {
                // ignored.
            }
        }

        /// <summary>
        /// PersistContents still sees this trunk as the GUI trunk, because NotifyGuiClosed runs
        /// only in the finally below. That is why a trunk the player emptied is still written and
        /// broadcast.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                _closingTrunk?.PersistContents();
            }
            catch
            {
                // If persisting the closing trunk throws, every active trunk is persisted instead;
                // the closing one is still registered as the GUI trunk at this point.
                HumveeTrunk.SaveAllActive();
            }
            finally
            {
                // Cleared even after a failure, so IsLocalGuiOpen cannot stay true and keep hiding
                // the trunk prompt.
                HumveeTrunk.NotifyGuiClosed();
                _closingTrunk = null;
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    internal static class HumveeTrunkWorldSavePatch
    {
        /// <summary>
        /// Does nothing when no trunk exists. Otherwise PersistContents applies its usual rule: a
        /// trunk that is not open in the GUI never replaces an existing save with an empty
        /// inventory.
        /// </summary>
        private static void Postfix()
        {
            if (HumveeTrunk.GetActiveTrunks().Count == 0)
            {
                return;
            }

            try
            {
                // Caching the world name first keeps every save path tied to the world that was
                // just saved.
                HumveeTrunkPersistence.CacheWorldName();
                HumveeTrunk.SaveAllActive();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trunk world save: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Container patches that make the trunk container open, display and persist through the mod.
    /// </summary>
    internal static class HumveeTrunkContainerPatches
    {
        /// <summary>
        /// Private InventoryGui and InventoryGrid members are resolved once by reflection. Any of
        /// them may be null, and each use goes through ?. or a null check.
        /// </summary>
        private static readonly FieldInfo CurrentContainerField =
            typeof(InventoryGui).GetField("m_currentContainer",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo ContainerRootField =
            typeof(InventoryGui).GetField("m_container",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo ContainerGridField =
            typeof(InventoryGui).GetField("m_containerGrid",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo ContainerNameUiField =
            typeof(InventoryGui).GetField("m_containerName",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo WaitForStackField =
            typeof(InventoryGui).GetField("m_waitForContainerStack",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo HiddenFramesField =
            typeof(InventoryGui).GetField("m_hiddenFrames",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// SetActiveGroup is looked up by its exact (int, bool) signature, so an overload with
        /// other parameters is not picked up.
        /// </summary>
        private static readonly MethodInfo SetActiveGroupMethod =
            typeof(InventoryGui).GetMethod("SetActiveGroup",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(int), typeof(bool) },
                null);

        private static readonly MethodInfo GridUpdateInventory =
            typeof(InventoryGrid).GetMethod("UpdateInventory",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly MethodInfo GridUpdateGui =
            typeof(InventoryGrid).GetMethod("UpdateGui",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static bool IsHumveeTrunk(Container container)
        {
            return container != null && HumveeTrunk.FindForContainer(container) != null;
        }

        /// <summary>
        /// Does nothing when the container, the player or the GUI is missing. Otherwise the order
        /// is: show the GUI, set the current container, reset focus state, show and title the
        /// panel, redraw the grid, register the trunk as open, and unlock the cursor.
        /// </summary>
        internal static void ForceOpenContainerGui(Container container, Player player)
        {
            if (container == null || player == null || InventoryGui.instance == null)
            {
                return;
            }

            InventoryGui gui = InventoryGui.instance;
            try
            {
                // If Show throws, the same call is tried once more. A second failure is only
                // logged, and the remaining steps still run.
                gui.Show(container, 1);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trunk Show: " + ex.Message);
                try
                {
                    gui.Show(container, 1);
                }
                catch (Exception ex2)
                {
                    Plugin.Log.LogWarning("Trunk Show fallback: " + ex2.Message);
                }
            }

            try
            {
                // Setting the current container explicitly means later reads of
                // m_currentContainer, in RefreshOpenTrunkIcons and the Hide prefix, find this
                // trunk.
                CurrentContainerField?.SetValue(gui, container);
            }
            catch
            {
                // ignored.
            }

            PrepareTrunkGuiFocus(gui);
            ApplyTrunkPanelChrome(container);
            RefreshOpenTrunkIcons(container, player);

            // Registered last, so PersistContents treats this trunk as the GUI trunk only once the
            // GUI has been set up.
            HumveeTrunk.NotifyGuiOpened(container);
            HumveeUiCursor.Unlock();
        }

        /// <summary>
        /// Clears the stack-wait flag, zeroes the hidden-frame count and activates group 1. Each
        /// step is guarded on its own, so one missing member does not stop the others.
        /// </summary>
        private static void PrepareTrunkGuiFocus(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            try
            {
                WaitForStackField?.SetValue(gui, false);
            }
            catch
            {
                // ignored.
            }

            try
            {
                HiddenFramesField?.SetValue(gui, 0);
            }
            catch
            {
                // ignored.
            }

            try
            {
                SetActiveGroupMethod?.Invoke(gui, new object[] { 1, true });
            }
            catch
            {
                // ignored.
            }
        }

        /// <summary>
        /// Redraws only while the inventory GUI is visible and the current container is either
        /// unset or this trunk. In every other case it returns without touching the GUI.
        /// </summary>
        internal static void RefreshOpenTrunkIcons(Container container, Player player = null)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || container == null)
            {
                return;
            }

            if (!InventoryGui.IsVisible())
            {
                return;
            }

            try
            {
                FieldInfo currentField = CurrentContainerField;
                Container openContainer = currentField?.GetValue(gui) as Container;
                // A different container is open, so its grid is left alone.
                if (openContainer != null && openContainer != container)
                {
                    return;
                }

                currentField?.SetValue(gui, container);
                ApplyTrunkPanelChrome(container);
                // When the caller passes no player, as the Changed patch does, the local player is
                // used.
                player = player ?? Player.m_localPlayer;
                Inventory inv = container.GetInventory();

                object grid = ContainerGridField?.GetValue(gui);
                if (grid != null && inv != null)
                {
                    // Runs UpdateInventory and then UpdateGui on the container grid, each given
                    // arguments chosen by parameter type.
                    InvokeGridUpdate(grid, GridUpdateInventory, inv, player);
                    InvokeGridUpdate(grid, GridUpdateGui, inv, player);
                }

                try
                {
                    // UpdateContainerWeight is looked up on every refresh. If it is missing or
                    // throws, the weight display simply stays as it was.
                    MethodInfo weightMethod =
                        typeof(InventoryGui).GetMethod("UpdateContainerWeight",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    weightMethod?.Invoke(gui, null);
                }
                catch
                {
                    // ignored.
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trunk refresh UI: " + ex.Message);
            }
        }

        /// <summary>
        /// Activates the container panel root whether the field holds a Component or a GameObject.
        /// The title is set through a reflected text property, so no particular text type is
        /// required.
        /// </summary>
        private static void ApplyTrunkPanelChrome(Container container)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                return;
            }

            try
            {
                object rootValue = ContainerRootField?.GetValue(gui);
                Component rootComponent = rootValue as Component;
                if ((object)rootComponent != null)
                {
                    rootComponent.gameObject.SetActive(true);
                }

                GameObject rootGo = rootValue as GameObject;
                if ((object)rootGo != null)
                {
                    rootGo.SetActive(true);
                }

                object nameText = ContainerNameUiField?.GetValue(gui);
                if (nameText != null)
                {
                    nameText.GetType().GetProperty("text")
                        ?.SetValue(nameText, "Vehicle Trunk", null);
                }
            }
            catch
            {
                // ignored.
            }
        }

        /// <summary>
        /// Builds arguments from the method's parameters. Slots that accept an Inventory get inv,
        /// and slots that accept a Player get player. An int gets 0 and a bool gets false; other
        /// value types get their default and reference types get null. A parameterless method is
        /// called with no arguments.
        /// </summary>
        private static void InvokeGridUpdate(object grid, MethodInfo method, Inventory inv, Player player)
        {
            if (grid == null || method == null || inv == null)
            {
                return;
            }

            ParameterInfo[] parameters;
            try
            {
                parameters = method.GetParameters();
            }
            catch
            {
                return;
            }

            if (parameters.Length == 0)
            {
                method.Invoke(grid, null);
                return;
            }

            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type pType = parameters[i].ParameterType;
                // IsAssignableFrom also matches parameters typed as a base of Inventory, such as
                // object, so such a slot still receives inv.
                if (pType == typeof(Inventory) || pType.IsAssignableFrom(typeof(Inventory)))
                {
                    args[i] = inv;
                }
                else if (pType == typeof(Player) || pType.IsAssignableFrom(typeof(Player)))
                {
                    args[i] = player;
                }
                else if (pType == typeof(int))
                {
                    args[i] = 0;
                }
                else if (pType == typeof(bool))
                {
                    args[i] = false;
                }
                else
                {
                    args[i] = pType.IsValueType ? Activator.CreateInstance(pType) : null;
                }
            }

            method.Invoke(grid, args);
        }

        /// <summary>
        /// HUD refresh on any inventory mutation (right-click transfer, drag swap, etc.).
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        internal static class InventoryChangedPatch
        {
            /// <summary>
            /// Runs after every inventory change in the game. FindForInventory narrows this to
            /// trunk inventories, and RefreshOpenTrunkIcons then checks that the GUI is showing
            /// that trunk.
            /// </summary>
            private static void Postfix(Inventory __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                HumveeTrunk trunk = HumveeTrunk.FindForInventory(__instance);
                if (trunk == null || trunk.Container == null)
                {
                    return;
                }

                RefreshOpenTrunkIcons(trunk.Container);
            }
        }

        /// <summary>
        /// Opens the trunk GUI directly instead of running the game's container interaction.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        internal static class InteractPatch
        {
            /// <summary>
            /// A hold interaction, a non-trunk container or a character that is not a Player runs
            /// the original. Otherwise the GUI opens directly, and the original is skipped with a
            /// true result.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt,
                ref bool __result)
            {
                if (__instance == null || hold)
                {
                    return true;
                }

                if (!IsHumveeTrunk(__instance))
                {
                    return true;
                }

                Player player = character as Player;
                if (player == null)
                {
                    return true;
                }

                ForceOpenContainerGui(__instance, player);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        internal static class HoverTextPatch
        {
            /// <summary>
            /// Trunks return an empty hover string and skip the original; their open prompt is
            /// drawn by HumveeTrunk.OnGUI instead.
            /// </summary>
            private static bool Prefix(Container __instance, ref string __result)
            {
                if (!IsHumveeTrunk(__instance))
                {
                    return true;
                }

                __result = "";
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
        internal static class HoverNamePatch
        {
            private static bool Prefix(Container __instance, ref string __result)
            {
                if (!IsHumveeTrunk(__instance))
                {
                    return true;
                }

                __result = "";
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
        internal static class CheckAccessPatch
        {
            /// <summary>
            /// For trunks, every player passes the access check, and IsOwner below also reports
            /// true, so the game's ownership tests never block a trunk.
            /// </summary>
            private static bool Prefix(Container __instance, long playerID, ref bool __result)
            {
                if (!IsHumveeTrunk(__instance))
                {
                    return true;
                }

                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
        internal static class IsOwnerPatch
        {
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsHumveeTrunk(__instance))
                {
                    return true;
                }

                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        internal static class SetInUsePatch
        {
            /// <summary>
            /// Returning false skips the original for trunks, so the game's in-use marking is never
            /// applied to them.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                return !IsHumveeTrunk(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "Load")]
        internal static class LoadPatch
        {
            /// <summary>
            /// The game's own load and save are skipped for trunks; their contents come from
            /// HumveeTrunkPersistence's per-vehicle files and network snapshots.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                return !IsHumveeTrunk(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "Save")]
        internal static class SavePatch
        {
            private static bool Prefix(Container __instance)
            {
                return !IsHumveeTrunk(__instance);
            }
        }
    }
}
