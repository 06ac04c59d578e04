/*
 * Hosts the plug-in in a scripted engine loop. The constructor resets EngineLoop and builds the
 * game objects. It then registers a PluginInfo for the first type marked [BepInPlugin] and adds
 * that type as a component, after the GUID lookup and config path it reads are set. Run splits
 * each command line into words and sends it to a method that feeds Input or the world. Most
 * commands then run at least one EngineLoop.Frame, so their effect is seen. Screen, Scene and
 * Inspect only read the last frame's GUI records, the object tree and component fields. Once Quit
 * is set, it stops Frames and the caller's read loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CarVehicleMod.Example
{
    /// <summary>
    /// Does the hosts' part and no more: BepInEx loads the plug-in, Valheim builds a small world around the local
    /// player, Unity runs the frames. The commands of the start (see README) run through <see cref="Run"/>.
    /// </summary>
    public sealed partial class Host
    {
        /// <summary>BepInEx/plugins/CarVehicleMod/ beside this program, as the build lays it out.</summary>
        public static readonly string BuiltPluginFolder =
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "CarVehicleMod");

        /// <summary>
        /// Static, so the assembly is loaded once per process and a later Host reuses it instead of
        /// calling Assembly.Load again.
        /// </summary>
        private static Assembly s_pluginAssembly;

        public BaseUnityPlugin Plugin { get; }
        public bool Quit { get; private set; }

        /// <param name="online">ZNet online with one peer, instead of a single player.</param>
        /// <param name="pluginFolder">Where the plug-in's DLL and bundles are (default: the built one).</param>
        /// <param name="configFolder">BepInEx/config (default: beside the plug-in folder).</param>
        public Host(bool online = false, string pluginFolder = null, string configFolder = null)
        {
            pluginFolder = pluginFolder ?? BuiltPluginFolder;
            // The world is built before the plug-in component is added, so ZNet, the HUDs and the
            // local player already exist when the plug-in starts.
            EngineLoop.Reset();
            BuildWorld(online);

            // BepInEx: the chain-loader finds the [BepInPlugin] class, hands it its PluginInfo and config file,
            // and adds it to a new GameObject.
            s_pluginAssembly = s_pluginAssembly ?? Assembly.Load("CarVehicleMod");
            // First throws InvalidOperationException if no type in the assembly carries the
            // attribute.
            Type pluginType = s_pluginAssembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>();
            // Must be in place before AddComponent, because BaseUnityPlugin's constructor looks
            // the info up by this GUID. A second Host overwrites the same key.
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo
            {
                Metadata = meta,
                Location = Path.Combine(pluginFolder, "CarVehicleMod.dll")
            };
            // By default two levels up from the plug-in folder:
            // .../BepInEx/plugins/CarVehicleMod/../../config is BepInEx/config. It is set before
            // AddComponent because the plug-in's constructor builds its .cfg path from it.
            Paths.ConfigPath = configFolder ?? Path.Combine(pluginFolder, "..", "..", "config");
            var manager = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        public void Frames(int n)
        {
            // Stops early once Quit is set, so a quit during a frame ends the run. If n is zero or
            // less, no frame runs.
            for (int i = 0; i < n && !Quit; i++) EngineLoop.Frame();
        }

        /// <summary>Presses <paramref name="key"/> for <paramref name="frames"/> frames and runs them.</summary>
        public void Key(KeyCode key, int frames = 1)
        {
            // The press lasts exactly as many frames as are then run, so "hold Space 3" keeps the
            // key down across all three.
            Input.HostPress(key, frames);
            Frames(frames);
        }

        /// <summary>Runs one command line of the start.</summary>
        public void Run(string line)
        {
            // A null separator array splits on any whitespace, and dropping empty entries means
            // repeated spaces make no empty words.
            string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            // The text after the command word, with its inner spacing kept, for commands that take
            // free text: "type  hello  world" gives "hello  world".
            string rest = line.Trim().Substring(a[0].Length).Trim();
            switch (a[0])
            {
                // Missing counts fall back to 1. A missing key, coordinate or item word throws
                // IndexOutOfRangeException.
                case "frames": Frames(Int(a, 1, 1)); break;
                case "key": Key(ParseKey(a[1])); break;
                case "hold": Key(ParseKey(a[1]), Int(a, 2, 1)); break;
                case "mouse": Input.HostMouseMove(Float(a[1]), Float(a[2])); Frames(1); break;
                case "scroll": Input.HostScroll(Float(a[1])); Frames(1); break;
                // With three or more words and an integer last word, that word picks the nth match
                // and the words between form the text. "click Start Game 2" clicks the second
                // control reading "Start Game". "click 2" searches for the text "2".
                case "click": Click(a.Length > 2 && int.TryParse(a[a.Length - 1], out int n) ? string.Join(" ", a.Skip(1).Take(a.Length - 2)) : rest,
                    a.Length > 2 && int.TryParse(a[a.Length - 1], out int m) ? m : 1); break;
                case "type": Input.HostType(rest); Frames(1); break;
                case "at": At(new Vector3(Float(a[1]), Float(a[2]), Float(a[3])), a.Length > 4 ? Float(a[4]) : (float?)null); break;
                case "equip": Equip(a[1]); break;
                case "drop": Drop(a[1], Int(a, 2, 1)); break;
                case "put": Put(a[1], Int(a, 2, 1)); break;
                case "water": Water(a[1]); break;
                case "hit": Hit(Float(a[1])); break;
                case "screen": Console.WriteLine(Screen()); break;
                // With no argument, only root objects are listed, one line each. With a name,
                // every match and its whole subtree are listed.
                case "scene": Console.Write(Scene(a.Length > 1 ? rest : null)); break;
                case "inspect": Console.Write(Inspect(rest)); break;
                case "logout": Game.instance.Logout(); Frames(1); break;
                case "quit": DoQuit(); break;
                default: Console.WriteLine($"unknown command: {a[0]}"); break;
            }
        }

        /// <summary>
        /// Numbers are read in the invariant culture, so "1.5" parses the same on any machine. A
        /// word that is not a number throws FormatException.
        /// </summary>
        private static int Int(string[] a, int i, int fallback) => a.Length > i ? int.Parse(a[i], CultureInfo.InvariantCulture) : fallback;
        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Case is ignored: "space" and "Space" both give KeyCode.Space.
        /// </summary>
        public static KeyCode ParseKey(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>Clicks the <paramref name="nth"/> control drawn last frame whose text contains <paramref name="text"/>.</summary>
        public bool Click(string text, int nth = 1)
        {
            // Matching is a case-sensitive substring test. Skip(nth - 1) makes nth 1 the first
            // match, and nth 0 behaves like 1 because Skip treats a negative count as zero.
            GUIRecord hit = GUI.LastFrame.Where(r => r.Text != null && r.Text.Contains(text)).Skip(nth - 1).FirstOrDefault();
            if (hit == null)
            {
                Console.WriteLine($"nothing drawn reads '{text}'");
                return false;
            }
            // The pointer is moved to the control's centre only for the click and then put back.
            // Two frames run in all: the press frame and one more.
            Vector2 before = Input.HostPointer;
            Input.HostPointer = hit.Rect.center;
            Key(KeyCode.Mouse0);
            Frames(1);
            Input.HostPointer = before;
            return true;
        }

        /// <summary>The GUI text drawn last frame, top to bottom.</summary>
        public string Screen() => string.Join(Environment.NewLine, GUI.LastFrame
            .Where(r => !string.IsNullOrWhiteSpace(r.Text))
            .GroupBy(r => Mathf.Round(r.Rect.y)).OrderBy(g => g.Key)
            .Select(g => string.Join("  |  ", g.OrderBy(r => r.Rect.x).Select(r => r.Text.Replace("\n", " / ")))));

        public static string Scene(string name)
        {
            var sb = new System.Text.StringBuilder();
            IEnumerable<GameObject> roots = name == null ? EngineLoop.RootObjects : EngineLoop.FindAll(name);
            foreach (GameObject go in roots) Tree(go.transform, 0, name != null, sb);
            return sb.ToString();
        }

        private static void Tree(Transform t, int depth, bool deep, System.Text.StringBuilder sb)
        {
            // Transform is left out because every object has one.
            string comps = string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            string state = t.gameObject.activeSelf ? "" : " (inactive)";
            sb.Append(' ', depth * 2).Append(t.name).Append(state)
              .Append($" @({t.position.x:F1}, {t.position.y:F1}, {t.position.z:F1})")
              .Append(comps.Length > 0 ? " [" + comps + "]" : "").AppendLine();
            // Only the root line is written unless deep is set. Children always recurse with deep
            // on.
            if (!deep) return;
            foreach (Transform c in t) Tree(c, depth + 1, true, sb);
        }

        public static string Inspect(string name)
        {
            // Only the first object with the name is shown.
            GameObject go = EngineLoop.FindAll(name).FirstOrDefault();
            if (go == null) return $"no object named '{name}'" + Environment.NewLine;
            var sb = new System.Text.StringBuilder();
            foreach (Component c in go.GetComponents<Component>())
            {
                sb.AppendLine(c.GetType().Name);
                // Walks from the concrete type up to, but not including, Unity's base classes.
                // DeclaredOnly stops each inherited field from appearing again at every level.
                for (Type t = c.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        sb.Append("  ").Append(f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name).Append(" = ").AppendLine(Show(f.GetValue(c)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collections print their type and count, not their elements. A Unity Object is tested
        /// with its bool conversion, so a destroyed object prints "null".
        /// </summary>
        private static string Show(object v) => v switch
        {
            null => "null",
            string s => '"' + s + '"',
            ICollection c => $"{v.GetType().Name} ({c.Count})",
            Object o => o ? o.name : "null",
            _ => v.ToString()
        };

        private void DoQuit()
        {
            // The engine is told to quit before the flag is set that ends Frames and the reading
            // loop.
            EngineLoop.Quit();
            Quit = true;
        }
    }
}
