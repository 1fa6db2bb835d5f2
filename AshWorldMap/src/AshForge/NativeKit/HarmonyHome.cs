using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AshForge.NativeKit
{
    /// <summary>
    /// Makes sure Harmony (0Harmony) can be used before any code that needs it runs.
    /// </summary>
    public static class HarmonyHome
    {
        private const string HarmonyAssembly = "0Harmony";
        private static bool _resolveHooked;

        /// <summary>
        /// True once 0Harmony resolves: already loaded, found by simple name among the loaded
        /// assemblies, or beside the mod's assembly. Otherwise reports why and returns false.
        /// </summary>
        public static bool Ensure(string mod, string logFile)
        {
            // Hooked before anything else runs, so references made by later calls can be
            // resolved against assemblies the game has already loaded.
            ResolveAgainstLoaded();
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == HarmonyAssembly)) return true;
            string dir = Path.GetDirectoryName(typeof(HarmonyHome).Assembly.Location) ?? "";
            string path = Path.Combine(dir, HarmonyAssembly + ".dll");
            if (!File.Exists(path))
            {
                Report(mod, logFile, $"{HarmonyAssembly} is not loaded and not found beside the mod ({path}); not starting.");
                return false;
            }
            try
            {
                Assembly.LoadFrom(path);
                return true;
            }
            catch (Exception ex)
            {
                Report(mod, logFile, $"{HarmonyAssembly} at {path} could not be loaded: {ex.Message}; not starting.");
                return false;
            }
        }

        /// <summary>Appends a timed line to the log file in the temp folder and prints it.</summary>
        public static void Report(string mod, string logFile, string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile), line + System.Environment.NewLine); } catch { }
            try { Godot.GD.Print("[" + mod + "] " + message); } catch { }
        }

        // --- assembly references resolve against already-loaded assemblies ---
        private static void ResolveAgainstLoaded()
        {
            if (_resolveHooked) return;
            _resolveHooked = true;
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    // The match is on simple name only, ignoring version, so the first loaded
                    // assembly with that name is returned.
                    string want = new AssemblyName(e.Name).Name;
                    return AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name == want);
                };
            }
            catch { }
        }
    }
}
