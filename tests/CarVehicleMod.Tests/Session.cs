using System;
using System.IO;
using System.Linq;
using CarVehicleMod.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarVehicleMod.Tests
{
    /// <summary>
    /// One run of the start: the example's host with the plug-in loaded from its own copy of the plug-in folder
    /// (so saves and config of one test never reach another), its console output captured.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Console.SetOut is process-wide, so it is restored in Dispose; that shared writer is why
        /// parallel tests are off.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();

        public Host Host { get; }
        public string Folder { get; }

        public Session(bool online = false, string folder = null)
        {
            // Each session copies its own folder unless one is handed in, for example to reuse
            // saves and config.
            Folder = folder ?? CopyPluginFolder();
            Console.SetOut(_out);
            Host = new Host(online, Folder, Path.Combine(Folder, "config"));
            // 60 frames let the plug-in start before any command runs.
            Host.Frames(60);
        }

        /// <summary>Everything printed so far: the plug-in's log, HUD messages, command output.</summary>
        public string Log => _out.ToString();

        public Player Player => Host.Player;

        public void Run(params string[] commands)
        {
            foreach (string c in commands) Host.Run(c);
        }

        public string Screen() => Host.Screen();

        /// <summary>The live vehicle root whose name starts with HumveeVehicle_.</summary>
        public GameObject Vehicle() => EngineLoop.RootObjects.FirstOrDefault(g => g.name.StartsWith("HumveeVehicle_"));

        /// <summary>Opens the garage, clicks the row's Spawn and places the ghost on the ground ahead.</summary>
        public GameObject Spawn(string displayName)
        {
            Run("key F1", "frames 2");
            // The Spawn button is matched to its row by a vertical centre within 20 px of the
            // row's text.
            GUIRecord row = GUI.LastFrame.First(r => r.Text == displayName);
            GUIRecord spawn = GUI.LastFrame.First(r => r.Kind == GUIRecordKind.Button && r.Text == "Spawn"
                && Mathf.Abs(r.Rect.center.y - row.Rect.center.y) < 20f);
            // Pointer plus Mouse0 acts as the click on that button.
            Input.HostPointer = spawn.Rect.center;
            Host.Key(KeyCode.Mouse0);
            // Aim down 25, let the ghost settle for 40 frames, then place. Returns null when the
            // spawn is refused.
            Run("mouse 0 -25", "frames 40", "key Mouse0", "frames 10");
            return Vehicle();
        }

        /// <summary>Stands the player on the ground at (x, z) in the vehicle's own space.</summary>
        public void StandAt(GameObject vehicle, float x, float z)
        {
            Vector3 p = vehicle.transform.TransformPoint(new Vector3(x, 0f, z));
            // y is forced to 0, ground level, whatever the vehicle's height.
            Host.At(new Vector3(p.x, 0f, p.z), null);
        }

        /// <summary>Stands there and presses E: the seat within reach takes the player.</summary>
        public void Board(GameObject vehicle, float x, float z)
        {
            StandAt(vehicle, x, z);
            Run("frames 2", "key E", "frames 5");
        }

        /// <summary>Boards at sideways offset x, level with the named seat (a step ahead of it).</summary>
        public void Board(GameObject vehicle, string seat, float x)
            => Board(vehicle, x, vehicle.transform.InverseTransformPoint(vehicle.transform.Find(seat).position).z + 0.05f);

        public static string CopyPluginFolder()
        {
            // A GUID folder keeps sessions from ever sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "carvehiclemod-test-" + Guid.NewGuid().ToString("N"), "CarVehicleMod");
            foreach (string file in Directory.GetFiles(Host.BuiltPluginFolder, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, Path.GetRelativePath(Host.BuiltPluginFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return dir;
        }

        public void Dispose()
        {
            // A test may already have quit the host.
            if (!Host.Quit) Host.Run("quit");
            Console.SetOut(_console);
        }
    }
}
