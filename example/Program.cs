using System;
using System.IO;
using System.Linq;

namespace CarVehicleMod.Example
{
    /// <summary>
    /// The start: `dotnet run --project example -- [--online] [script]` reads commands from the script file,
    /// else from standard input, one a line, and prints the plug-in's log, HUD messages and what a command asks for.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool online = args.Contains("--online");
            string script = args.FirstOrDefault(a => a != "--online");
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            var host = new Host(online);
            string line;
            while (!host.Quit && (line = input.ReadLine()) != null)
            {
                if (script != null && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                host.Run(line);
            }
        }
    }
}
