/*
 * Builds the shared game setup once for the in-process tests and gives them helpers to drive it.
 * Start sends console output to an in-memory writer and marks a debug build. It creates the main
 * node, the UI, a world, four destination defs and the plant and rock defs, then runs the mod's
 * Bootstrap.PostLoad and builds the menu bar. Ticks, key taps and command-menu actions then act on
 * that one static state, and Reset clears maps between tests. Because every test shares this
 * state, the assembly attribute turns off test parallelization. RunHost instead runs the example
 * host as a separate process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using AshWorldMap;
using AshWorldMap.Native;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshWorldMap.Tests
{
    /// <summary>
    /// The game's part for the in-process tests: the game stand-in set up once, with the mod
    /// started through the game's loader in a developer session, as the example host does.
    /// </summary>
    internal static class Game
    {
        private static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Set on the first call so later Start calls, including the one inside Reset, return at
        /// once.
        /// </summary>
        private static bool _started;

        public static void Start()
        {
            if (_started) return;
            _started = true;
            // The synchronized wrapper serializes writes from any thread into Output, which Mark
            // and Log read.
            Console.SetOut(TextWriter.Synchronized(Output));
            OS.DebugBuild = true;
            GameRoot.MainNode = new Node { Name = "Main" };
            GameUI.Instance = new GameUI { Name = "GameUI" };
            GameRoot.MainNode.AddChild(GameUI.Instance);
            World.Active = new World();
            // The defs are added to the databases before PostLoad runs, so the mod sees them when
            // it loads.
            Dest("FarmA", "Greenbrook Village", "A village of settlers.", 2f);
            Dest("CampB", "Red Fang Camp", "A raider hideout.", 3f);
            Dest("RuinC", "Old Fort Ruins", "An abandoned garrison.", 4f);
            Dest("BaseD", "Meridian Garrison", "A remnant military base.", 6f);
            foreach (var plant in new[] { "OakTree", "PineTree", "Shrub", "Cactus" })
                Dec.Database<PlantDec>.List.Add(new PlantDec { DecName = plant, Renderer = new PlantRendererProps { Mesh = new BoxMesh(), Material = new StandardMaterial3D() } });
            Dec.Database<RockDec>.List.Add(new RockDec { DecName = "Boulder", Renderer = new MeshRendererProps { Mesh = new SphereMesh(), Material = new StandardMaterial3D() } });
            // Console.WriteLine reads Console.Out at each call, so the loader's messages land in
            // Output.
            new Bootstrap().PostLoad(Console.WriteLine);
            MenuBar.Create();
            Engine.EndFrame();
        }

        private static void Dest(string name, string label, string desc, float days) =>
            Dec.Database<DestinationDec>.List.Add(new DestinationDec { DecName = name, Label = label, Description = desc, TravelDistance = days });

        /// <summary>
        /// First throws if no destination def has that name.
        /// </summary>
        public static DestinationDec DecNamed(string name) => Dec.Database<DestinationDec>.List.First(d => d.DecName == name);

        /// <summary>Everything printed since the mark (a length of the output taken before).</summary>
        public static string Log(int mark = 0) => Output.ToString().Substring(mark);
        /// <summary>
        /// Take Mark before an action, then pass it to Log to get only what that action printed.
        /// </summary>
        public static int Mark => Output.ToString().Length;

        public static void Tick(int n = 1)
        {
            // Each step ticks the world and then ends the engine frame, so frame-end work follows
            // every tick.
            for (int i = 0; i < n; i++) { World.Active.Tick(); Engine.EndFrame(); }
        }

        public static void Key(Key key, bool pressed) =>
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });

        /// <summary>A press held for one tick, then released for one.</summary>
        public static void Tap(Key key) { Key(key, true); Tick(); Key(key, false); Tick(); }

        /// <summary>
        /// Runs the action of the first command-menu entry whose label matches exactly, and throws
        /// if none does.
        /// </summary>
        public static void Command(string label) => CommandMenu.Commands.First(c => c.Label == label).Action();

        /// <summary>A fresh map: no nodes, the globe and the flat map closed.</summary>
        public static void Reset()
        {
            Start();
            // Both maps are checked because either one may be left open by the previous test.
            if (WorldMap3DUI.IsOpen) WorldMap3DUI.Close();
            if (WorldMapUI.IsOpen) WorldMapUI.Close();
            Engine.EndFrame();
            WorldMap.DevClearNodes();
            // Clears the running expedition, so a caravan from one test does not carry into the
            // next.
            World.Active.ExpeditionManager.Current = null;
        }

        /// <summary>
        /// Depth-first, parent before children; root itself is never yielded, only its descendants
        /// at any depth.
        /// </summary>
        public static IEnumerable<T> Find<T>(Node root) where T : Node
        {
            foreach (var child in root.GetChildren())
            {
                if (child is T t) yield return t;
                foreach (var deeper in Find<T>(child)) yield return deeper;
            }
        }

        /// <summary>Runs the example host as its own process with the given input; returns what it printed.</summary>
        public static string RunHost(string args, string input, string exampleDir = null, string tempDir = null)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(exampleDir ?? ExampleDir, "Example.dll")}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Only the child process gets this TMPDIR, so its temporary files can go to a chosen
            // folder.
            if (tempDir != null) psi.Environment["TMPDIR"] = tempDir;
            using var p = Process.Start(psi);
            // The appended "quit" line and the closed stream end the host's input even when the
            // given input does not.
            p.StandardInput.Write(input + "\nquit\n");
            p.StandardInput.Close();
            // Stdout is read to its end before stderr, so the result is all normal output followed
            // by all error output.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>The example host's build output, beside this one's.</summary>
        public static string ExampleDir =>
            AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin"));
    }
}
