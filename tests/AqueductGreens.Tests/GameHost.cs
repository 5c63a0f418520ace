/*
 * A test host that runs the game inside a fresh temporary working folder and captures everything
 * written to the console. The constructor writes any given config files before the plug-ins load,
 * because Bind reads the file only when an entry is first bound. Console.Out and the working
 * directory are shared by the whole process, so the assembly runs its tests one at a time and
 * Dispose puts the console back.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AqueductGreens.Tests
{
    /// Starts the game with the plug-in (and the Quality stand-in) as stubs/Host does, in a new folder,
    /// and collects what is logged.
    sealed class GameHost : IDisposable
    {
        internal static readonly string PluginFolder = Path.GetDirectoryName(typeof(AqueductGreensPlugin).Assembly.Location)!;
        internal const string ConfigPath = "BepInEx/config/com.AqueductGreens.cfg";
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _console = System.Console.Out;

        internal GameHost(bool quality = false, string config = null, string qualityConfig = null)
        {
            // Plug-ins resolve their config paths against this folder, so each host starts with no
            // saved settings.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory("BepInEx/config");
            if (config != null) File.WriteAllText(ConfigPath, config);
            if (qualityConfig != null) File.WriteAllText("BepInEx/config/com.Gorakh.ItemQualities.cfg", qualityConfig);
            System.Console.SetOut(_log);
            var plugins = new[] { Path.Combine(PluginFolder, "AqueductGreens.dll"), Path.Combine(PluginFolder, "ItemQualities.dll") };
            // Taking plugins[..1] loads only AqueductGreens.dll and leaves out ItemQualities.
            RoR2Application.Load(quality ? plugins : plugins[..1]);
        }

        internal string Log => _log.ToString();
        internal static string Config => File.ReadAllText(ConfigPath);
        /// <summary>
        /// Element 1 is the text after the section header. This throws when the header is missing.
        /// </summary>
        internal static string GreenEntries => Config.Split("[Allowed green items]")[1];

        /// Submits each line to the console and runs frames after it; returns what was logged.
        internal string Run(params string[] lines)
        {
            // Marks where earlier output ends, so Run returns only what these lines log.
            int start = _log.GetStringBuilder().Length;
            foreach (var line in lines)
            {
                RoR2.Console.Submit(line);
                Engine.RunFrames();
            }
            return Log.Substring(start);
        }

        public void Dispose()
        {
            RoR2Application.Quit();
            System.Console.SetOut(_console);
        }
    }
}
