// Stand-in for Unity's AssetBundle (not the real engine). A placeholder bundle is a text file listing its asset
// paths, one a line (blank lines and lines starting with '#' are skipped). A listed .prefab loads as one empty
// GameObject named after the file (without extension), an asset outside the scene; nothing else is invented.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<string> _paths = new List<string>();   // as listed in the file
        private readonly Dictionary<string, GameObject> _loaded = new Dictionary<string, GameObject>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length > 0 && !line.StartsWith("#")) bundle._paths.Add(line);
            }
            return bundle;
        }

        public string[] GetAllAssetNames() => _paths.Select(p => p.ToLowerInvariant()).ToArray();

        // By full path, file name or file name without extension, ignoring case.
        public T LoadAsset<T>(string name) where T : Object
        {
            return _paths.Where(p =>
                    string.Equals(p, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase))
                .Select(Prefab).OfType<T>().FirstOrDefault();
        }

        public T[] LoadAllAssets<T>() where T : Object
            => _paths.Select(Prefab).OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (GameObject go in _loaded.Values) DestroyImmediate(go, true);
            _loaded.Clear();
            DestroyImmediate(this);
        }

        private GameObject Prefab(string path)
        {
            if (!path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) return null;
            string key = path.ToLowerInvariant();
            if (!_loaded.TryGetValue(key, out GameObject go) || !go)
                _loaded[key] = go = new GameObject(Path.GetFileNameWithoutExtension(path), true);
            return go;
        }
    }
}
