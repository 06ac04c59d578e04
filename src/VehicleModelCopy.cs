using System;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Look-only copies of a garage vehicle for the placement ghost and the garage preview: the prefab
    /// scaled as a spawn scales it, with nothing left on it that simulates or collides.
    /// </summary>
    internal static class VehicleModelCopy
    {
        /// <summary>
        /// Returns null on failure. The prefab's active state is restored either way.
        /// </summary>
        internal static GameObject Build(HumveeVehicleDef def, Transform parent, int layer)
        {
            GameObject prefab = def.Prefab;
            bool wasActive = prefab.activeSelf;
            GameObject copy = null;
            try
            {
                // Cloned inactive so that nothing on it wakes before it is stripped.
                prefab.SetActive(false);
                copy = UnityEngine.Object.Instantiate(prefab);
                copy.name = def.Id + "_model";

                HumveeAssets.SanitizePrefab(copy);
                DestroyAll<Collider>(copy);
                // Done while the clone is inactive, so no script runs Awake or OnEnable.
                DestroyAll<MonoBehaviour>(copy);
                DestroyAll<AudioSource>(copy);

                // Active while the spawn scale measures its renderers, then under parent as the visual sits under its vehicle.
                copy.SetActive(true);
                // Measuring needs the copy active. The copy is scaled before parenting, as a spawn
                // scales it.
                HumveeVehicleSetup.ApplySpawnScale(copy, def.Id);
                copy.transform.SetParent(parent, false);
                // Inactive parts are included, so they also take the layer when shown.
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;
                return copy;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Model copy of '{def.Id}' failed: {ex}");
                if (copy != null) UnityEngine.Object.Destroy(copy);
                return null;
            }
            finally
            {
                prefab.SetActive(wasActive);
            }
        }

        /// <summary>See-through, unlit, alpha-blended; its colour is set by the caller.</summary>
        internal static Material MakeGhostMaterial()
        {
            Material mat = MaterialShaderFixer.MakeFx(Color.white, false);
            if (mat != null) mat.name = "vehicle_ghost";
            return mat;
        }

        /// <summary>The model's renderer bounds in space's frame; false when it has no renderer.</summary>
        internal static bool LocalBounds(GameObject model, Transform space, out Bounds bounds)
        {
            bounds = default;
            // Counts inactive renderers too.
            if (model.GetComponentsInChildren<Renderer>(true).Length == 0) return false;
            bounds = TrackedVehicleSetup.LocalBounds(space, model.transform);
            return true;
        }

        /// <summary>
        /// Immediate, because a deferred Destroy would leave the components in place when the copy
        /// is activated.
        /// </summary>
        private static void DestroyAll<T>(GameObject go) where T : Component
        {
            foreach (T c in go.GetComponentsInChildren<T>(true))
                UnityEngine.Object.DestroyImmediate(c);
        }
    }
}
