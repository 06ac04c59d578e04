/*
 * Maps vehicle ids onto sound pack folders under the plugin folder and reports which engine loop
 * files a pack carries. Ids pass through SanitizeId and then CanonicalPackId, so lookups through
 * NormalizeVehicleId compare an id that is trimmed, lower-case, safe for file names and merged
 * from its aliases. PackFolderCandidates turns that id into an ordered folder list, which
 * ResolvePackDirectory and ResolveDirectory probe on disk. PackHasOwnEngineLoops and
 * IsHumveeEngineLoopFile look at file names and sizes so callers can tell a pack's own loops from
 * the stock humvee ones. No state is held, and every call reads the disk again.
 */
using System.IO;
using System.Collections.Generic;

namespace HmmwvMod
{
    /// <summary>
    /// Runtime sound folder overrides.
    /// </summary>
    internal static class HumveeSounds
    {
        /// <summary>
        /// Name of the nested sounds subfolder, and also the suffix ResolveDirectory tries for
        /// sibling folders such as "&lt;pack&gt;_sounds".
        /// </summary>
        internal const string SoundsFolderName = "sounds";

        /// <summary>
        /// Example: "  HMMWV " is trimmed and lowered to "hmmwv", which CanonicalPackId maps to
        /// "humvee"; null or whitespace input also yields "humvee".
        /// </summary>
        internal static string NormalizeVehicleId(string vehicleId)
        {
            return CanonicalPackId(SanitizeId(vehicleId));
        }

        /// <summary>
        /// Both sides are normalized first, so "M1A2" and "abrams" both become "m1a2_ambrams" and
        /// match.
        /// </summary>
        internal static bool SamePack(string a, string b)
        {
            return string.Equals(NormalizeVehicleId(a), NormalizeVehicleId(b), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Merge aliases into canonical pack ids (handles stray "abrams" keys).</summary>
        internal static string CanonicalPackId(string id)
        {
            // Empty input maps to the humvee pack, the same default SanitizeId uses for blank
            // input. The switch matches exactly and is case-sensitive, so callers must lower-case
            // first, as NormalizeVehicleId does.
            if (string.IsNullOrEmpty(id))
                return "humvee";

            switch (id)
            {
                case "humvee":
                case "hmmwv":
                case "m998":
                    return "humvee";

                case "cougar":
                    return "cougar";

                case "m1117":
                case "m1200root":
                case "guardian":
                case "m1117guardian":
                case "armored-knight":
                case "armored_knight":
                case "armored-knightroot":
                case "armored_knightroot":
                    return "m1117";

                case "mxt-mv":
                case "mxt_mv":
                case "mxtmv":
                case "mxt":
                case "international-mxt":
                case "international_mxt":
                case "internationalmxt":
                    return "mxt";

                case "mtvr":
                case "mrtv":
                case "mtvr-mk23":
                case "mtvr_mk23":
                case "mrtvroot":
                case "mtvrmk23":
                    return "mtvr";

                case "lav-ad":
                case "lav_ad":
                case "lavad":
                case "lav-ad_war_thunder":
                case "lavad_war_thunder":
                case "lav-ad_root":
                case "lavad_root":
                    return "lav-ad";

                case "abrams":
                case "m1a2":
                case "m1a2abrams":
                case "m1a2_ambrams":
                    return "m1a2_ambrams";

                case "m3a3":
                case "m3a3bradley":
                case "m3a3_bradley":
                case "bradley":
                    return "m3a3_bradley";

                case "c130j":
                case "c-130":
                case "c_130":
                case "c130":
                case "hercules":
                    return "c-130";

                // Unknown ids pass through unchanged and then become their own folder name in the
                // default branch of PackFolderCandidates.
                default:
                    return id;
            }
        }

        /// <summary>Folders checked on disk (first match wins).</summary>
        internal static IEnumerable<string> PackFolderCandidates(string vehicleId)
        {
            // Order matters because both resolvers return the first candidate that exists. The
            // m1a2_ambrams and m3a3_bradley packs list "m1117" second, so they use that folder
            // when their own is absent.
            string id = NormalizeVehicleId(vehicleId);
            switch (id)
            {
                case "m1117":
                    yield return "m1117";
                    yield return "m1200root";
                    yield break;
                case "mtvr":
                    yield return "mtvr";
                    yield return "mrtvroot";
                    yield return "mrtv";
                    yield return "mtvrmk23";
                    yield break;
                case "mxt":
                    yield return "mxt";
                    yield return "international-mxt";
                    yield return "international_mxt";
                    yield break;
                case "cougar":
                    yield return "cougar";
                    yield break;
                case "lav-ad":
                    yield return "lav-ad";
                    yield return "lavad";
                    yield break;
                case "m1a2_ambrams":
                    yield return "m1a2_ambrams";
                    yield return "m1117";
                    yield break;
                case "m3a3_bradley":
                    yield return "m3a3_bradley";
                    yield return "m1117";
                    yield break;
                case "humvee":
                    yield return "humvee";
                    yield return "hmmwv";
                    yield break;
                case "c-130":
                    yield return "c-130";
                    yield return "c130";
                    yield break;
                default:
                    yield return id;
                    yield break;
            }
        }

        /// <summary>
        /// Lower-casing happens before the replacements, and invalid file-name characters and
        /// spaces become underscores. Example: "Lav AD" becomes "lav_ad", which CanonicalPackId
        /// then merges into "lav-ad".
        /// </summary>
        private static string SanitizeId(string vehicleId)
        {
            if (string.IsNullOrWhiteSpace(vehicleId))
                return "humvee";
            string s = vehicleId.Trim().ToLowerInvariant();
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        internal static string ResolvePackDirectory(string vehicleId = null)
        {
            // Without a plugin folder there is no root to resolve against, so the caller gets null
            // instead of a relative path.
            string root = HumveeAssets.PluginFolderPath;
            if (string.IsNullOrEmpty(root))
                return null;

            // When no candidate exists, the first (preferred) path is still returned, so callers
            // get a path to report or create instead of null.
            string firstCandidate = null;
            foreach (string folder in PackFolderCandidates(vehicleId))
            {
                string path = Path.Combine(root, folder);
                if (firstCandidate == null)
                    firstCandidate = path;
                if (Directory.Exists(path))
                    return path;
            }

            return firstCandidate;
        }

        internal static string ResolveDirectory(string vehicleId = null)
        {
            string root = HumveeAssets.PluginFolderPath;
            if (string.IsNullOrEmpty(root))
                return null;

            string firstCandidate = null;
            foreach (string pack in PackFolderCandidates(vehicleId))
            {
                // Each candidate is tried in three layouts before the next candidate:
                // <pack>/sounds, then <pack>_sounds and "<pack> sounds" beside it. Only the nested
                // form is kept as the fallback.
                string subfolder = Path.Combine(root, pack, SoundsFolderName);
                if (firstCandidate == null)
                    firstCandidate = subfolder;

                if (Directory.Exists(subfolder))
                    return subfolder;

                string sibling = Path.Combine(root, pack + "_" + SoundsFolderName);
                if (Directory.Exists(sibling))
                    return sibling;

                string sibling2 = Path.Combine(root, pack + " " + SoundsFolderName);
                if (Directory.Exists(sibling2))
                    return sibling2;
            }

            // Packs on disk — do NOT fall back to humvee/sounds
            string id = NormalizeVehicleId(vehicleId);
            // This id list matches IsIsolatedEnginePack; change both together.
            if (id == "m1117" || id == "mtvr" || id == "m1a2_ambrams" || id == "m3a3_bradley" || id == "c-130")
                return firstCandidate;

            // Other packs, including unknown ids, try a root-level sounds folder before the nested
            // first candidate. Example: "cougar" with no cougar folders resolves to <root>/sounds
            // if that folder exists.
            string humveeSounds = Path.Combine(root, SoundsFolderName);
            if (Directory.Exists(humveeSounds))
                return humveeSounds;
            return firstCandidate;
        }

        /// <summary>
        /// True for the five packs that ResolveDirectory keeps away from the root-level sounds
        /// fallback.
        /// </summary>
        internal static bool IsIsolatedEnginePack(string vehicleId)
        {
            string id = NormalizeVehicleId(vehicleId);
            return id == "m1117" || id == "mtvr" || id == "m1a2_ambrams" || id == "m3a3_bradley" || id == "c-130";
        }

        /// <summary>
        /// Only top-level files are scanned. Each name is lower-cased and stripped of spaces before
        /// any test, and the first qualifying file returns true.
        /// </summary>
        internal static bool PackHasOwnEngineLoops(string soundsDir, string vehicleId)
        {
            if (string.IsNullOrEmpty(soundsDir) || !Directory.Exists(soundsDir))
                return false;

            string id = NormalizeVehicleId(vehicleId);

            foreach (string f in Directory.GetFiles(soundsDir))
            {
                string name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant().Replace(" ", "");
                // Generic engine loop names never count as a pack's own loops, even when they are
                // present.
                if (name == "engine_idle" || name == "engine_drive" || name == "engine_driving")
                    continue;

                // For the C-130 pack, any file with one of its flight, start or stop keywords
                // counts.
                if (id == "c-130" &&
                    (name.Contains("flying") || name.Contains("speeding") ||
                     name.Contains("afterstart") || name.Contains("engine_start") ||
                     name.Contains("engine_stoped") ||
                     name.Contains("herc_enginecontext") || name.Contains("enginecontext")))
                    return true;

                // For any pack, a file with an offroad_ idle, high, low, neutral or heavy marker
                // counts.
                if (name.Contains("offroad_idle") || name.Contains("offroad_high") ||
                    name.Contains("offroad_low") || name.Contains("offroad_neutral") ||
                    name.Contains("offroad_heavy"))
                    return true;

                // Otherwise the name must start with the canonical id and name a loop state.
                // Example: "mtvr_idle" qualifies for mtvr, and "m1117_low.ogg" qualifies for
                // m1117.
                if (name.StartsWith(id) &&
                    (name.Contains("idle") || name.Contains("high") || name.Contains("drive") ||
                     name.Contains("offroad") || name.Contains("low") || name.Contains("neutral")))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts both the engine_-prefixed names and the bare idle/drive/driving names. Example:
        /// "ENGINE_IDLE.ogg" lowers to "engine_idle" and matches.
        /// </summary>
        internal static bool IsCanonicalEngineLoopName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant().Replace(" ", "");
            return name == "engine_idle" || name == "engine_drive" || name == "engine_driving" ||
                   name == "idle" || name == "drive" || name == "driving";
        }

        /// <summary>True if path is the stock Humvee engine loop (wrong asset for a pack).</summary>
        internal static bool IsHumveeEngineLoopFile(string path)
        {
            // Only files that exist on disk and have a canonical loop name can ever count as the
            // stock loop.
            if (!IsCanonicalEngineLoopName(path) || !File.Exists(path))
                return false;

            long len = new FileInfo(path).Length;
            // Known M998 checkpoint size; also match any same-sized loop in stock humvee folder
            string humveeDir = ResolveDirectory("humvee");
            // When no humvee sounds folder resolves, the file is judged only against the fixed
            // byte length.
            if (string.IsNullOrEmpty(humveeDir) || !Directory.Exists(humveeDir))
                return len == 882784L;

            // Matching is by byte length alone: a loop with the same size as any canonical loop in
            // the humvee folder counts as the stock file. That folder can be the root-level sounds
            // folder when no humvee pack folder exists.
            foreach (string stockFile in Directory.GetFiles(humveeDir))
            {
                if (!IsCanonicalEngineLoopName(stockFile))
                    continue;
                if (new FileInfo(stockFile).Length == len)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a relative path only and does not touch the disk. Example: "hmmwv" gives
        /// "humvee/sounds" with the platform separator.
        /// </summary>
        internal static string GetFolderName(string vehicleId)
        {
            return Path.Combine(NormalizeVehicleId(vehicleId), SoundsFolderName);
        }
    }
}
