/*
 * Checks how the mod starts. It starts through the game's loader with Harmony patches and the
 * native host, and through a standalone delegate host that lacks TryQuery. Without Harmony beside
 * it, it does not start and writes the reason to its log file. When a copy has already started, or
 * an older copy is loaded, a later start stands down. The start state lives in AppDomain data, so
 * the last test saves that value and puts it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Ascent.UI;
using AshForge.NativeKit;
using Xunit;

namespace AshWorldMap.Tests
{
    public class StartTests
    {
        [Fact]
        public void GameLoaderStartsTheModThroughHarmonyAndTheNativeHost()
        {
            Game.Start();
            Assert.Contains("World Map initialised through the game mod loader", Game.Log());
            Assert.Contains("menu button: patched MenuBar.Create", Game.Log());
            Assert.True(Shared.DevSession);
            Assert.Contains(CommandMenu.Commands, c => c.Label == "Clear all map nodes" && c.DevOnly);
        }

        [Fact]
        public void LoaderSpecStartsTheModThroughTheDelegateHost()
        {
            // The host is run with the loader flag and fed two commands on standard input: a
            // discovery, then a node listing.
            string output = Game.RunHost("--loader", "discover Rustwater\nnodes");
            Assert.Contains("World Map initialised through the standalone loader", output);
            Assert.Contains("discovered node #1 'Rustwater Village'", output);
            Assert.Contains("id=Rustwater kind=settlement", output);
            // The example loader serves no TryQuery: the host says so once and goes on.
            Assert.Single(output.Split('\n'), l => l.Contains("lacks TryQuery"));
        }

        [Fact]
        public void WithoutHarmonyTheModDoesNotStartAndSaysWhy()
        {
            string dir = Directory.CreateTempSubdirectory("ashworldmap-noharmony").FullName;
            string bin = Path.Combine(dir, "bin");
            Directory.CreateDirectory(bin);
            // The example build is copied without 0Harmony.dll and its .deps.json, so Harmony can
            // be found neither by the runtime nor beside the mod.
            foreach (var f in Directory.GetFiles(Game.ExampleDir))
                if (!f.EndsWith("0Harmony.dll") && !f.EndsWith(".deps.json")) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            string output = Game.RunHost("", "", bin, dir);
            Assert.DoesNotContain("initialised", output);
            // The reason goes to ashworldmap.log in the run directory.
            Assert.Contains("0Harmony is not loaded and not found beside the mod", File.ReadAllText(Path.Combine(dir, "ashworldmap.log")));
        }

        [Fact]
        public void OnlyOneStartRuns()
        {
            Game.Start();
            int mark = Game.Mark;
            // The game loader start above has already run, so this hub start must stand down.
            WorldMapMod.StartFromLoader(new Dictionary<string, object> { ["Route"] = "hub" });
            Assert.Contains("already started through the game mod loader; the copy loaded through the hub stands down.", Game.Log(mark));

            // A loaded older copy makes this copy stand down before it claims the start.
            const string applied = "ashforge.worldmap.applied";
            // The marker is saved here and restored in finally, so later tests see the start state
            // they expect.
            object route = AppDomain.CurrentDomain.GetData(applied);
            try
            {
                // Clearing the marker lets this start reach the check for another loaded copy
                // instead of stopping at "already started".
                AppDomain.CurrentDomain.SetData(applied, null);
                // A dynamic assembly named AshWorldMap is defined in the domain; the start reports
                // it as an older copy.
                AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AshWorldMap"), AssemblyBuilderAccess.Run);
                mark = Game.Mark;
                WorldMapMod.StartFromLoader(new Dictionary<string, object> { ["Route"] = "hub" });
                Assert.Contains("an older copy of World Map (AshWorldMap", Game.Log(mark));
                // Standing down records "older copy" in the same marker, so a later start also
                // stands down.
                Assert.Equal("older copy", AppDomain.CurrentDomain.GetData(applied));
                Assert.DoesNotContain("initialised", Game.Log(mark));
            }
            finally { AppDomain.CurrentDomain.SetData(applied, route); }
        }
    }
}
