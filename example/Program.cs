// The host's part: a console stand-in for the game that loads the mod (or, with --loader, for a
// standalone loader that starts it through its spec). It sets up the game stand-in, starts the mod,
// builds the menu bar, then reads commands from standard input, one a line:
//   tick [n] | day N | discover DEC | expedition DEC [fraction-left] | key K | press K | release K
//   click X Y | wheel up|down [shift] | button TEXT | command LABEL | save PATH | load PATH
//   nodes | show | quit
// Options: --loader (start through a loader's spec), --debug (a debug build: a developer session).
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using AshWorldMap;
using AshWorldMap.Native;
using Godot;

/// <summary>
/// The static collections below act as the standalone loader's side. The spec's delegates fill
/// them, and they are used only when --loader is given.
/// </summary>
static class Program
{
    static readonly Dictionary<string, List<Action<object>>> Handlers = new();
    static readonly List<Action> TickHandlers = new();
    /// <summary>
    /// The interval is kept exactly as the mod passes it. Tick runs the work when the tick count is
    /// a multiple of it.
    /// </summary>
    static readonly List<(int every, Action work)> Scheduled = new();
    /// <summary>
    /// Each key holds its version and callbacks. Registering the same key again replaces them.
    /// </summary>
    static readonly Dictionary<string, (int version, Func<string> save, Action<bool, int, string> load)> SaveData = new();
    static bool _loader;
    /// <summary>
    /// Advanced only in loader mode. In the direct mode, NativeHost keeps its own count.
    /// </summary>
    static long _ticks;

    static void Main(string[] args)
    {
        _loader = args.Contains("--loader");
        // This is set before the mod starts, so both NativeHost.Hook and the spec's DevSession
        // read the chosen build flag.
        OS.DebugBuild = args.Contains("--debug");
        SetUpGame();
        // With --loader, the mod gets the spec. Otherwise Bootstrap.PostLoad runs with console
        // logging, as the game would call it.
        if (_loader) WorldMapMod.StartFromLoader(LoaderSpec());
        else new Bootstrap().PostLoad(Console.WriteLine);
        MenuBar.Create();
        Frame();
        string line;
        // Input ends at end of stream or at "quit". Blank lines are skipped.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            if (line.Trim().Length == 0) continue;
            // A failing command prints "! " and its message, and the loop goes on. A frame still
            // ends after it.
            try { Run(line.Trim()); } catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
            Frame();
        }
    }

    static void SetUpGame()
    {
        // The scene tree is rooted here, and Find searches it for the show, click and button
        // commands.
        GameRoot.MainNode = new Node { Name = "Main" };
        GameUI.Instance = new GameUI { Name = "GameUI" };
        GameRoot.MainNode.AddChild(GameUI.Instance);
        World.Active = new World();
        // Registers one destination definition. The last argument becomes TravelDistance.
        void Dest(string name, string label, string desc, float days) =>
            Dec.Database<DestinationDec>.List.Add(new DestinationDec { DecName = name, Label = label, Description = desc, TravelDistance = days });
        Dest("Rustwater", "Rustwater Village", "A village of settlers by the river.", 2f);
        Dest("RedFangCamp", "Red Fang Camp", "A raider camp in the hills.", 3f);
        Dest("OldFortRuins", "Old Fort Ruins", "An abandoned garrison, collapsed walls.", 4f);
        Dest("IronHollow", "Iron Hollow Mine", "A deep iron deposit worked by scavengers.", 1.5f);
        Dest("Meridian", "Meridian City", "A remnant military capital.", 6f);
        foreach (var plant in new[] { "OakTree", "PineTree", "Shrub", "Cactus" })
            Dec.Database<PlantDec>.List.Add(new PlantDec { DecName = plant, Renderer = new PlantRendererProps { Mesh = new BoxMesh(), Material = new StandardMaterial3D() } });
        Dec.Database<RockDec>.List.Add(new RockDec { DecName = "Boulder", Renderer = new MeshRendererProps { Mesh = new SphereMesh(), Material = new StandardMaterial3D() } });
    }

    /// <summary>A standalone loader's spec: the members it serves, typed with BCL types only.</summary>
    static Dictionary<string, object> LoaderSpec() => new()
    {
        ["ModId"] = "ashforge.worldmap",
        ["Route"] = "standalone loader",
        ["DevSession"] = OS.IsDebugBuild(),
        ["Subscribe"] = (Action<string, Action<object>>)((name, h) => { if (!Handlers.TryGetValue(name, out var l)) Handlers[name] = l = new(); l.Add(h); }),
        ["Emit"] = (Action<string, object>)Emit,
        ["OnGameTick"] = (Action<Action>)TickHandlers.Add,
        ["ScheduleEvery"] = (Action<int, Action>)((every, work) => Scheduled.Add((every, work))),
        ["RegisterSaveData"] = (Action<string, int, Func<string>, Action<bool, int, string>>)((key, v, save, load) => SaveData[key] = (v, save, load)),
        ["AddDevCommand"] = (Action<string, string, Action>)((cat, label, a) => CommandMenu.Add(cat, label, a, true)),
    };

    /// <summary>
    /// The handler list is copied, so a handler may subscribe while an event is delivered. There is
    /// no per-handler guard: an exception skips the remaining handlers and reaches Run's catch.
    /// </summary>
    static void Emit(string name, object data)
    {
        if (Handlers.TryGetValue(name, out var l)) foreach (var h in l.ToArray()) h(data);
    }

    static void Frame() => Engine.EndFrame();

    /// <summary>
    /// World.Tick always runs. In the direct mode, NativeHost's postfix on it runs the mod's
    /// handlers, so this method runs them only in loader mode.
    /// </summary>
    static void Tick()
    {
        World.Active.Tick();
        if (!_loader) return;
        _ticks++;
        foreach (var h in TickHandlers.ToArray()) h();
        // With every 5, the work runs on ticks 5, 10, 15 and so on.
        foreach (var (every, work) in Scheduled.ToArray()) if (_ticks % every == 0) work();
    }

    static DestinationDec DecNamed(string name) =>
        Dec.Database<DestinationDec>.List.FirstOrDefault(d => d.DecName == name) ?? throw new ArgumentException("no destination " + name);

    /// <summary>
    /// Keycode and PhysicalKeycode are both set, so code that reads either one sees the key.
    /// </summary>
    static void Key(Key key, bool pressed) => Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });

    static void Run(string line)
    {
        // Splits only at the first space. "expedition Rustwater 0.5" gives the command
        // "expedition" and the argument "Rustwater 0.5".
        var parts = line.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1] : "";
        var mgr = World.Active.ExpeditionManager;
        switch (parts[0])
        {
            // "tick" alone means one tick. Each tick is followed by its own frame.
            case "tick": for (int i = 0, n = arg == "" ? 1 : int.Parse(arg); i < n; i++) { Tick(); Frame(); } break;
            case "day": World.Active.Time.CurrentDay = int.Parse(arg); break;
            case "discover":
                var dest = mgr.AddDestination(DecNamed(arg));
                // In loader mode nothing patches AddDestination, so the event is emitted here. In
                // the direct mode, NativeHost's postfix emits it.
                if (_loader) Emit("DestinationDiscovered", dest);
                break;
            case "expedition":
                var a = arg.Split(' ');
                // Uses a destination that is already available, or adds it first. In loader mode
                // that add emits no DestinationDiscovered.
                var target = mgr.AvailableDestinations.FirstOrDefault(d => d.Dec.DecName == a[0]) ?? mgr.AddDestination(DecNamed(a[0]));
                mgr.StartExpedition(target);
                // The optional number scales what is left: 0.25 keeps a quarter of the remaining
                // time.
                if (a.Length > 1) mgr.Current.RemainingTime *= double.Parse(a[1]);
                if (_loader) Emit("ExpeditionStarted", target);
                break;
            case "press": Key(Enum.Parse<Key>(arg, true), true); break;
            case "release": Key(Enum.Parse<Key>(arg, true), false); break;
            // The key is held for one tick and released for the next, so a per-tick reader sees
            // one press and then one release.
            case "key": Key(Enum.Parse<Key>(arg, true), true); Tick(); Key(Enum.Parse<Key>(arg, true), false); Tick(); break;
            case "click":
            case "wheel":
                // The first SubViewportContainer found depth-first is taken as the globe's view.
                var view = Find<SubViewportContainer>(GameRoot.MainNode).FirstOrDefault() ?? throw new InvalidOperationException("the globe is not open");
                var xy = arg.Split(' ');
                var ev = new InputEventMouseButton { Pressed = true, ShiftPressed = xy.Contains("shift") };
                // The mouse is warped to the click point, so code that reads the mouse position
                // agrees with the event.
                if (parts[0] == "click") { ev.ButtonIndex = MouseButton.Left; ev.Position = new Vector2(float.Parse(xy[0]), float.Parse(xy[1])); Input.WarpMouse(ev.Position); }
                else ev.ButtonIndex = xy[0] == "up" ? MouseButton.WheelUp : MouseButton.WheelDown;
                if (ev.ShiftPressed) Key(Godot.Key.Shift, true);
                view.EmitSignal(Control.SignalName.GuiInput, ev);
                // Shift is released after every click or wheel, whether or not it was pressed.
                Key(Godot.Key.Shift, false);
                break;
            case "button":
                // Matches either the text or the tooltip, so buttons without text can be pressed
                // by their tooltip.
                var btn = Find<Button>(GameRoot.MainNode).FirstOrDefault(b => b.Text == arg || b.TooltipText == arg) ?? throw new ArgumentException("no button " + arg);
                btn.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case "command":
                // Dev-only commands can be run only in a debug build.
                var cmd = CommandMenu.Commands.FirstOrDefault(c => c.Label == arg && (!c.DevOnly || OS.IsDebugBuild())) ?? throw new ArgumentException("no command " + arg);
                cmd.Action();
                break;
            case "save":
                World.Active.Save(arg);
                // Loader save format: each key maps to a two-item array of the version as a string
                // and the data, beside the game save in PATH.loader.json.
                if (_loader) System.IO.File.WriteAllText(arg + ".loader.json", System.Text.Json.JsonSerializer.Serialize(SaveData.ToDictionary(p => p.Key, p => new[] { p.Value.version.ToString(), p.Value.save() })));
                break;
            case "load":
                World.Active.Load(arg);
                if (!_loader) break;
                // When the file is absent, every registered key gets load(false, 0, null), the
                // same rule NativeHost follows.
                var saved = System.IO.File.Exists(arg + ".loader.json") ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(System.IO.File.ReadAllText(arg + ".loader.json")) : new();
                foreach (var (key, slot) in SaveData)
                    if (saved.TryGetValue(key, out var s)) slot.load(true, int.Parse(s[0]), s[1]); else slot.load(false, 0, null);
                break;
            case "nodes":
                // The mod exposes its node snapshot as a function in AppDomain data. Each node
                // prints as key=value pairs on one line.
                var snapshot = (Func<List<Dictionary<string, object>>>)AppDomain.CurrentDomain.GetData("ashforge.worldmap.nodes");
                foreach (var n in snapshot()) Console.WriteLine("  " + string.Join(" ", n.Select(p => $"{p.Key}={p.Value}")));
                break;
            case "show":
                // Lists visible labels, with line breaks shown as " / ", and visible buttons,
                // marking disabled ones. Canvas layers are listed whether or not they are visible.
                foreach (var node in Find<Node>(GameRoot.MainNode))
                    if (node is Label l && l.IsVisibleInTree() && l.Text != "") Console.WriteLine("  label: " + l.Text.Replace("\n", " / "));
                    else if (node is Button b && b.IsVisibleInTree()) Console.WriteLine($"  button: {(b.Text != "" ? b.Text : b.TooltipText)}{(b.Disabled ? " (disabled)" : "")}");
                    else if (node is CanvasLayer c) Console.WriteLine($"  canvas layer {c.Layer}: {c.Name}");
                break;
            default: throw new ArgumentException("unknown command " + parts[0]);
        }
    }

    /// <summary>
    /// A lazy depth-first walk in pre-order that yields matching descendants but not the root
    /// itself.
    /// </summary>
    static IEnumerable<T> Find<T>(Node root) where T : Node
    {
        foreach (var child in root.GetChildren())
        {
            if (child is T t) yield return t;
            foreach (var deeper in Find<T>(child)) yield return deeper;
        }
    }
}
