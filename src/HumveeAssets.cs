/*
 * Loads the vehicle's asset bundle from the plugin's folder, picks a root prefab from it and
 * prepares that prefab once for spawning. Initialize drives the whole path: it resolves the
 * folder, finds the bundle file through ResolveBundlePath, loads it and picks the prefab through
 * LoadPrefabFromBundle. It then runs shader repair, texture override, component stripping and
 * shadow setup on that prefab. Results live in static fields, so GetPrefab and IsReady only report
 * what Initialize stored, and a failure at any step of a first call leaves IsReady false.
 */
using System;
using System.IO;
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeAssets
    {
        private const string BundleFileName = "humvee";
        private const string PrefabName = "HumveeRoot";

        /// <summary>
        /// Tried in order by LoadPrefabFromBundle: the bare asset name first, then the full project
        /// path in its written form and in its all-lowercase form.
        /// </summary>
        private static readonly string[] PrefabNameCandidates =
        {
            PrefabName,
            "Assets/Humvee/HumveeRoot.prefab",
            "assets/humvee/humveeroot.prefab"
        };

        /// <summary>
        /// Stays loaded after Initialize; LoadPrefabFromBundle reads it and needs it non-null.
        /// </summary>
        private static AssetBundle _bundle;
        private static GameObject _prefab;

        /// <summary>
        /// Set only once the DLL path yields a directory; it stays null otherwise.
        /// </summary>
        internal static string PluginFolderPath { get; private set; }

        internal static void Initialize(string pluginDllPath)
        {
            string folder = Path.GetDirectoryName(pluginDllPath);
            if (string.IsNullOrEmpty(folder))
            {
                Plugin.Log.LogError("Could not resolve plugin folder path.");
                return;
            }

            PluginFolderPath = folder;

            // The bundle file name is passed as the vehicle id, so the search is driven by the
            // normalized form of that name.
            string bundlePath = ResolveBundlePath(folder, BundleFileName);
            // ResolveBundlePath can return a path it never checked, so existence is tested again
            // before loading.
            if (string.IsNullOrEmpty(bundlePath) || !File.Exists(bundlePath))
            {
                Plugin.Log.LogError("Asset bundle not found. Tried: " + folder + "/" + BundleFileName +
                                    " and " + folder + "/" + BundleFileName + "/" + BundleFileName);
                return;
            }

            Plugin.Log.LogInfo("Loading bundle: " + bundlePath);
            _bundle = AssetBundle.LoadFromFile(bundlePath);
            if (_bundle == null)
            {
                Plugin.Log.LogError("Failed to load asset bundle: " + bundlePath);
                return;
            }

            _prefab = LoadPrefabFromBundle();
            if (_prefab == null)
            {
                Plugin.Log.LogError("Prefab not found in bundle. Assets: " + string.Join(", ", _bundle.GetAllAssetNames()));
                return;
            }

            // These edits are made on the loaded prefab itself, so every object later cloned from
            // it carries them.
            MaterialShaderFixer.FixRecursive(_prefab);
            VehicleTextureOverride.Apply(_prefab, BundleFileName);
            SanitizePrefab(_prefab);
            HumveeVisualUtil.EnableShadowsRecursive(_prefab);

            Plugin.Log.LogInfo("Loaded prefab '" + PrefabName + "' from bundle.");
        }

        /// <summary>
        /// Builds candidate names from the normalized id and returns the first file that exists.
        /// Each folder/name pair is checked as pluginFolder/folder/name and then with .bundle
        /// added, and after that each name sits directly in pluginFolder, with and without .bundle.
        /// For candidates [a, b] the order is a/a, a/a.bundle, a/b, a/b.bundle, b/a, and so on,
        /// then a, a.bundle, b, b.bundle. If nothing exists it returns
        /// pluginFolder/normalized/normalized without checking it; null or empty input returns
        /// null.
        /// </summary>
        internal static string ResolveBundlePath(string pluginFolder, string vehicleId)
        {
            if (string.IsNullOrEmpty(pluginFolder) || string.IsNullOrEmpty(vehicleId))
            {
                return null;
            }

            string normalized = HumveeSounds.NormalizeVehicleId(vehicleId);
            string primary = Path.Combine(pluginFolder, normalized, normalized);
            var candidates = HumveeSounds.PackFolderCandidates(normalized);
            foreach (string folder in candidates)
            {
                foreach (string name in candidates)
                {
                    string underFolder = Path.Combine(pluginFolder, folder, name);
                    if (File.Exists(underFolder))
                    {
                        return underFolder;
                    }

                    string underFolderBundle = Path.Combine(pluginFolder, folder, name + ".bundle");
                    if (File.Exists(underFolderBundle))
                    {
                        return underFolderBundle;
                    }
                }
            }

            foreach (string name in candidates)
            {
                string flat = Path.Combine(pluginFolder, name);
                if (File.Exists(flat))
                {
                    return flat;
                }

                string flatBundle = Path.Combine(pluginFolder, name + ".bundle");
                if (File.Exists(flatBundle))
                {
                    return flatBundle;
                }
            }

            return primary;
        }

        internal static void TryRegisterWithZNet()
        {
        }

        internal static void RegisterWithScene(ZNetScene scene)
        {
        }

        /// <summary>Removes leftover components from the prefab.</summary>
        internal static void SanitizePrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            // Counts destroyed components only to decide whether to log.
            int removed = 0;

            // Passing true includes inactive children. DestroyImmediate removes each component at
            // once, so the later loops and the shadow pass in Initialize no longer see it.
            foreach (ZNetView zv in prefab.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(zv);
                removed++;
            }

            foreach (Rigidbody rb in prefab.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
                removed++;
            }

            foreach (Camera cam in prefab.GetComponentsInChildren<Camera>(true))
            {
                UnityEngine.Object.DestroyImmediate(cam);
                removed++;
            }

            foreach (AudioListener listen in prefab.GetComponentsInChildren<AudioListener>(true))
            {
                UnityEngine.Object.DestroyImmediate(listen);
                removed++;
            }

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(light);
                removed++;
            }

            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                UnityEngine.Object.DestroyImmediate(ps);
                removed++;
            }

            // Bounds are recomputed after the removals; any exception is swallowed so one failing
            // group does not stop the loop or the log below.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                try
                {
                    lod.RecalculateBounds();
                }
                catch
                {
                }
            }

            if (removed > 0)
            {
                Plugin.Log.LogInfo(string.Format("Prefab sanitize: stripped {0} leftover component(s).", removed));
            }
        }

        private static void StripNetworkComponents(GameObject prefab)
        {
            SanitizePrefab(prefab);
        }

        internal static GameObject GetPrefab()
        {
            return _prefab;
        }

        /// <summary>
        /// True once Initialize stored a prefab; nothing here resets it.
        /// </summary>
        internal static bool IsReady
        {
            get { return _prefab != null; }
        }

        /// <summary>
        /// Named candidates come first. Otherwise it returns the first asset, in GetAllAssetNames
        /// order, that ends in .prefab and loads as a GameObject, or null if none does.
        /// </summary>
        private static GameObject LoadPrefabFromBundle()
        {
            foreach (string candidate in PrefabNameCandidates)
            {
                GameObject asset = _bundle.LoadAsset<GameObject>(candidate);
                if (asset != null)
                {
                    Plugin.Log.LogInfo("Loaded prefab from bundle asset '" + candidate + "'.");
                    return asset;
                }
            }

            foreach (string assetName in _bundle.GetAllAssetNames())
            {
                if (!assetName.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                GameObject asset = _bundle.LoadAsset<GameObject>(assetName);
                if (asset != null)
                {
                    Plugin.Log.LogInfo("Loaded prefab from bundle asset '" + assetName + "'.");
                    return asset;
                }
            }

            return null;
        }
    }
}
