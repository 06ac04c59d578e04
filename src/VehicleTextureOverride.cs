/*
 * Replaces the main textures of a vehicle's materials with image files from a textures folder in
 * that vehicle's pack. Apply indexes the folder by file stem, then picks a file for each material
 * slot by material name or current texture name. Each file is loaded through LoadTexture, which
 * decodes the bytes and keeps one Texture2D per path in a static cache. LoadPackTexture finds a
 * single texture by stem, looking in the pack folder and then the plugin folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    internal static class VehicleTextureOverride
    {
        /// <summary>
        /// Keys are lowercased paths with forward slashes, so paths that differ only in case or
        /// separators share one entry.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        internal static void Apply(GameObject root, string vehicleId)
        {
            if (root == null) return;

            string id = HumveeSounds.NormalizeVehicleId(vehicleId);
            string packDir = HumveeSounds.ResolvePackDirectory(id);
            if (string.IsNullOrEmpty(packDir)) return;

            string texDir = Path.Combine(packDir, "textures");
            if (!Directory.Exists(texDir)) return;

            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Pattern order decides duplicate stems: if hull.png and hull.jpg are both present,
            // the png wins.
            foreach (string pattern in new[] { "*.png", "*.tga", "*.jpg", "*.jpeg" })
            {
                foreach (string file in Directory.GetFiles(texDir, pattern))
                {
                    string stem = Path.GetFileNameWithoutExtension(file);
                    if (!files.ContainsKey(stem)) files[stem] = file;
                }
            }

            if (files.Count == 0) return;

            int applied = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Reading materials gives this renderer its own material instances, so edits
                // affect only this object. They are written back only when something changed.
                Material[] mats = r.materials;
                if (mats == null) continue;

                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    if (!TryResolveOverridePath(m, files, out string path)) continue;
                    Texture2D tex = LoadTexture(path);
                    if (tex == null) continue;

                    // The texture goes into whichever of _MainTex and _BaseMap the shader has, and
                    // into mainTexture as well; any exception from mainTexture is ignored.
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                    try { m.mainTexture = tex; } catch { }
                    dirty = true;
                    applied++;
                }

                if (dirty) r.materials = mats;
            }

            if (applied > 0)
                Plugin.Log.LogInfo($"Texture overrides on '{id}': applied={applied} from {texDir}");
        }

        private static bool TryResolveOverridePath(Material mat, Dictionary<string, string> files, out string path)
        {
            path = null;
            string matName = SanitizeName(mat.name); // e.g. "lya258_3 (Instance)" -> "lya258_3"
            // Matches first by material name, then by the name of the texture the material already
            // shows.
            if (!string.IsNullOrEmpty(matName) && files.TryGetValue(matName, out path)) return true;

            // Also check the base name without the " (Instance)" suffix.
            int suffixIdx = string.IsNullOrEmpty(matName) ? -1 : matName.IndexOf(" (Instance)", StringComparison.OrdinalIgnoreCase);
            if (suffixIdx > 0)
            {
                string baseName = matName.Substring(0, suffixIdx);
                if (files.TryGetValue(baseName, out path)) return true;
            }

            Texture cur = null;
            try { cur = mat.mainTexture; } catch { }
            if (cur == null && mat.HasProperty("_MainTex")) cur = mat.GetTexture("_MainTex");
            if (cur != null)
            {
                string texName = SanitizeName(cur.name);
                if (!string.IsNullOrEmpty(texName) && files.TryGetValue(texName, out path)) return true;
            }

            return false;
        }

        private static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string result = name.Trim();
            int suffixIdx = result.IndexOf(" (Instance)", StringComparison.OrdinalIgnoreCase);
            // Cuts the name only when the suffix is not at the start, so a name made solely of the
            // suffix stays whole. Empty or null input yields null.
            if (suffixIdx > 0) result = result.Substring(0, suffixIdx);
            return result;
        }

        /// <summary>Load a pack texture by file stem from the pack's or the plugin's <c>textures/</c> folder.</summary>
        internal static Texture2D LoadPackTexture(string vehicleId, string stem)
        {
            if (string.IsNullOrEmpty(stem)) return null;

            string packDir = HumveeSounds.ResolvePackDirectory(vehicleId);
            // The pack folder is searched before the plugin folder; a missing pack folder just
            // leaves the plugin one.
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(packDir)) dirs.Add(Path.Combine(packDir, "textures"));
            string pluginDir = HumveeAssets.PluginFolderPath;
            if (!string.IsNullOrEmpty(pluginDir)) dirs.Add(Path.Combine(pluginDir, "textures"));

            foreach (string texDir in dirs)
            {
                if (string.IsNullOrEmpty(texDir) || !Directory.Exists(texDir)) continue;
                foreach (string ext in new[] { ".png", ".jpg", ".jpeg", ".tga" })
                {
                    string path = Path.Combine(texDir, stem + ext);
                    // The first existing file is returned even if it fails to load, and later
                    // extensions or folders are not tried. The extension order here differs from
                    // Apply's.
                    if (File.Exists(path)) return LoadTexture(path);
                }
            }

            return null;
        }

        internal static Texture2D LoadTexture(string path)
        {
            string key = path.Replace('\\', '/').ToLowerInvariant();
            // Under Unity a destroyed texture compares equal to null, so it is loaded again rather
            // than returned.
            if (Cache.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            try
            {
                byte[] data = File.ReadAllBytes(path);
                // Files under 16 bytes are rejected before decoding.
                if (data == null || data.Length < 16) return null;

                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // LoadImage is found by reflection with a byte[] parameter. If it is missing or
                // returns false, the texture is destroyed and null is returned.
                MethodInfo load = typeof(Texture2D).GetMethod("LoadImage", new[] { typeof(byte[]) });
                bool ok = load != null && (bool)load.Invoke(tex, new object[] { data });
                if (!ok)
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                tex.name = Path.GetFileNameWithoutExtension(path);
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;
                Cache[key] = tex;
                Plugin.Log.LogInfo($"Loaded texture override: {Path.GetFileName(path)} ({tex.width}x{tex.height})");
                return tex;
            }
            catch (Exception e)
            {
                // Failures are logged and not cached, so a bad file is read again on every call.
                Plugin.Log.LogWarning($"Texture override failed '{path}': {e.Message}");
                return null;
            }
        }
    }
}
