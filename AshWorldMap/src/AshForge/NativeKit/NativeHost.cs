/*
 * Hosts a mod that the game loads directly, with no loader in between. The calls that register
 * ticks, schedules, save data or event subscriptions go through Hook, which adds the host to a
 * static list and, on the first such call in the process, installs Harmony postfixes on the
 * members named in GamePatches. Each postfix takes a snapshot of that list and runs every host's
 * handlers through Guard, so a failing handler is logged and the others still run. Capabilities
 * live in one dictionary kept in AppDomain data, where publishers and queriers share it. Settings
 * stay in this host's own dictionary at their default values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace AshForge.NativeKit
{
    /// <summary>
    /// The host of a mod that the game loads itself. With no loader in between, it hooks the game
    /// with Harmony postfixes: the world tick, discoveries, expeditions and the game's save and
    /// load. The hooks go in once per process, on the first call that needs them.
    /// </summary>
    public sealed class NativeHost : IModHost2
    {
        /// <summary>Process-wide capability table, shared through the AppDomain by every mod.</summary>
        private const string CapabilitiesKey = "ashforge.nativekit.capabilities";

        /// <summary>How each game member is found, and the postfix that runs after it.</summary>
        private static readonly (Type type, string member, GamePatchKind kind, string postfix)[] GamePatches =
        {
            (typeof(World), nameof(World.Tick), GamePatchKind.Method, nameof(AfterTick)),
            (typeof(World), nameof(World.Save), GamePatchKind.Method, nameof(AfterSave)),
            (typeof(World), nameof(World.Load), GamePatchKind.Method, nameof(AfterLoad)),
            (typeof(ExpeditionManager), nameof(ExpeditionManager.AddDestination), GamePatchKind.Method, nameof(AfterAddDestination)),
            (typeof(ExpeditionManager), nameof(ExpeditionManager.StartExpedition), GamePatchKind.Method, nameof(AfterStartExpedition)),
        };
        /// <summary>
        /// Guards both the one-time patching and the Hosts list. CapabilityTable also locks it
        /// while it creates the shared table.
        /// </summary>
        private static readonly object HookGate = new object();
        /// <summary>
        /// Process-wide: once any host has patched, later hosts only join the Hosts list.
        /// </summary>
        private static bool _hooked;
        // Every host that registered something; the game's postfixes run their handlers.
        private static readonly List<NativeHost> Hosts = new List<NativeHost>();

        /// <summary>
        /// May be null; every use goes through ?.Invoke.
        /// </summary>
        private readonly Action<string> _log;
        private readonly string _displayName;
        private readonly List<Action> _tickHandlers = new List<Action>();
        private readonly List<(int every, Action work)> _scheduled = new List<(int, Action)>();
        /// <summary>
        /// Keyed by the mod's save key. Registering the same key again replaces the earlier version
        /// and callbacks.
        /// </summary>
        private readonly Dictionary<string, (int version, Func<string> save, Action<SaveLoad> load)> _saveData =
            new Dictionary<string, (int, Func<string>, Action<SaveLoad>)>();
        private readonly Dictionary<string, List<Action<object>>> _handlers = new Dictionary<string, List<Action<object>>>();
        /// <summary>
        /// Only AddSetting writes here, and it never overwrites, so the first default added under a
        /// key is the value read from then on.
        /// </summary>
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();
        /// <summary>
        /// Counts this host's ticks from the moment it joins Hosts. A host that joins later starts
        /// at zero, so its schedule phase is its own.
        /// </summary>
        private long _ticks;

        public NativeHost(string modId, string route, Action<string> log, string displayName)
        {
            ModId = modId;
            Route = route;
            _log = log;
            _displayName = displayName;
        }

        public string ModId { get; }
        public string Route { get; }

        // ---- settings: each holds its value under its key ----
        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => AddSetting(key, defaultValue);
        /// <summary>
        /// With integral set, the default is rounded before it is stored: 2.6 becomes 3. Math.Round
        /// rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
            => AddSetting(key, integral ? Math.Round(defaultValue) : defaultValue);
        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => AddSetting(key, defaultIndex);
        private ISetting AddSetting(string key, object defaultValue)
        {
            if (!_settings.ContainsKey(key)) _settings[key] = defaultValue;
            // The closure reads the dictionary on each access, and Setting converts the stored
            // object to the type asked for.
            return new Setting(() => _settings[key]);
        }

        // ---- the game tick ----
        public void OnGameTick(Action handler) { Hook(); _tickHandlers.Add(handler); }
        /// <summary>
        /// An interval below 1 is raised to 1, so 0 or -5 runs the work on every tick. This also
        /// keeps AfterTick's modulo away from zero.
        /// </summary>
        public void ScheduleEvery(int intervalTicks, Action work) { Hook(); _scheduled.Add((Math.Max(1, intervalTicks), work)); }

        // ---- the game's command menu ----
        public void AddDevCommand(string category, string label, Action action) => CommandMenu.Add(category, label, action, true);
        public void AddPlayerCommand(string category, string label, Action action) => CommandMenu.Add(category, label, action, false);

        // ---- capabilities ----
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
            double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
        {
            // Each read applies provide, validate and the scalar range through Capability.Read and
            // falls back on failure.
            Func<object> read = () => Capability.Read(provide, fallback, validate, scalar, scalarMin, scalarMax);
            if (refreshEveryTicks > 0)
            {
                // A value refreshed on the tick is read once now and then every refreshEveryTicks.
                object cached = read();
                // ScheduleEvery calls Hook, so a refreshed capability also joins this host to the
                // tick. With refreshEveryTicks 10, the value is read at publish time and again on
                // host ticks 10, 20 and so on. Queries in between see the cached value.
                ScheduleEvery(refreshEveryTicks, () => cached = read());
                read = () => cached;
            }
            var table = CapabilityTable();
            // Publishing again under the same owner, name and version replaces the earlier reader.
            lock (table) table[CapabilityKey(owner, name, version)] = read;
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            var table = CapabilityTable();
            Func<object> read;
            // Only the lookup is locked. The reader runs after the lock is released, so a slow or
            // reentrant provider does not hold the table.
            lock (table) table.TryGetValue(CapabilityKey(owner, name, version), out read);
            if (read != null) return Capability.As(read(), out value);
            value = default;
            return false;
        }

        /// <summary>
        /// Example: owner "ashforge.worldmap", name "nodes", version 2 gives
        /// "ashforge.worldmap/nodes@2". Each version is a separate entry, so a query must name the
        /// exact version.
        /// </summary>
        private static string CapabilityKey(string owner, string name, int version) => $"{owner}/{name}@{version}";

        private static Dictionary<string, Func<object>> CapabilityTable()
        {
            lock (HookGate)
            {
                // The table is typed only with BCL types, so any assembly that reads this key with
                // the same dictionary type gets this same instance.
                if (AppDomain.CurrentDomain.GetData(CapabilitiesKey) is Dictionary<string, Func<object>> table) return table;
                table = new Dictionary<string, Func<object>>();
                AppDomain.CurrentDomain.SetData(CapabilitiesKey, table);
                return table;
            }
        }

        // ---- save data, kept beside the game's save ----
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
        {
            // Hooking here installs the World.Save and World.Load postfixes that later call save
            // and load.
            Hook();
            _saveData[key] = (currentVersion, save, load);
        }

        private sealed class SavedEntry
        {
            public int Version { get; set; }
            public string Data { get; set; }
        }

        /// <summary>
        /// The file sits beside the game's save: "slot1.sav" becomes "slot1.sav.mods.json".
        /// </summary>
        private static string ModSavePath(string gameSave) => gameSave + ".mods.json";

        // ---- events ----
        public void Subscribe(string eventName, Action<object> handler)
        {
            Hook();
            // The handler list for an event is created on its first subscriber.
            if (!_handlers.TryGetValue(eventName, out var list)) _handlers[eventName] = list = new List<Action<object>>();
            list.Add(handler);
        }

        /// <summary>Hands the event to every host's subscribers, this mod's and the others'.</summary>
        public void Emit(string eventName, object data = null) => EmitAll(eventName, data);

        private static void EmitAll(string eventName, object data)
        {
            // Only hosts in Hosts are reached. The emitting host does not need to have registered
            // anything itself. The handler list is copied, so a handler that subscribes during the
            // event does not break the loop.
            foreach (var host in LiveHosts())
                if (host._handlers.TryGetValue(eventName, out var list))
                    foreach (var handler in list.ToArray())
                        host.Guard("event " + eventName, () => handler(data));
        }

        // ---- the hooks ----
        /// <summary>
        /// Joins this host to the hooks. Only a host that registers something sets the session
        /// flag, so a copy that stands down leaves it alone.
        /// </summary>
        private void Hook()
        {
            lock (HookGate)
            {
                // This is reset on every Hook call, not only the first, so the flag follows
                // whichever host last registered something.
                Shared.DevSession = OS.IsDebugBuild();
                if (!Hosts.Contains(this)) Hosts.Add(this);
                if (_hooked) return;
                _hooked = true;
                var harmony = new Harmony("ashforge.nativekit");
                foreach (var (type, member, kind, postfix) in GamePatches)
                {
                    // Each table entry picks how its target is found. Getter, setter and
                    // constructor entries resolve through the matching AccessTools lookup.
                    MethodBase target = kind switch
                    {
                        GamePatchKind.Getter => AccessTools.PropertyGetter(type, member),
                        GamePatchKind.Setter => AccessTools.PropertySetter(type, member),
                        GamePatchKind.Constructor => AccessTools.Constructor(type),
                        _ => AccessTools.Method(type, member),
                    };
                    // A member the game lacks disables only its own hook. The others are still
                    // patched.
                    if (target == null) { _log?.Invoke($"{_displayName}: game member {type.Name}.{member} not found; its hook is off."); continue; }
                    // The postfix is found by name among NativeHost's methods. Harmony fills a
                    // parameter named __result with the original's return value and __args with
                    // its argument array.
                    harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(NativeHost), postfix)));
                }
            }
        }

        private static NativeHost[] LiveHosts()
        {
            // The copy lets postfixes iterate without holding the lock while another host joins.
            lock (HookGate) return Hosts.ToArray();
        }

        private void Guard(string what, Action work)
        {
            // The full exception, with its stack trace, goes to the log, and the caller carries on
            // with its next item.
            try { work(); }
            catch (Exception ex) { _log?.Invoke($"{_displayName}: {what} failed: {ex}"); }
        }

        /// <summary>
        /// Tick handlers run before scheduled work, host by host. With every 3, the work runs on
        /// that host's ticks 3, 6, 9 and so on.
        /// </summary>
        private static void AfterTick()
        {
            foreach (var host in LiveHosts())
            {
                host._ticks++;
                foreach (var handler in host._tickHandlers.ToArray()) host.Guard("tick", handler);
                foreach (var (every, work) in host._scheduled.ToArray())
                    if (host._ticks % every == 0) host.Guard("scheduled work", work);
            }
        }

        /// <summary>
        /// The payload is whatever AddDestination returned.
        /// </summary>
        private static void AfterAddDestination(object __result) => EmitAll("DestinationDiscovered", __result);

        /// <summary>
        /// The payload is the first argument passed to StartExpedition.
        /// </summary>
        private static void AfterStartExpedition(object[] __args) => EmitAll("ExpeditionStarted", __args[0]);

        /// <summary>
        /// All hosts write into one file. Keys share a single namespace, so an entry from a later
        /// host replaces an earlier one under the same key. A save callback that throws is logged,
        /// and its key is left out.
        /// </summary>
        private static void AfterSave(object[] __args)
        {
            var entries = new Dictionary<string, SavedEntry>();
            foreach (var host in LiveHosts())
                foreach (var pair in host._saveData)
                    host.Guard("save " + pair.Key, () => entries[pair.Key] = new SavedEntry { Version = pair.Value.version, Data = pair.Value.save() });
            // The game's save path is the first argument of World.Save.
            File.WriteAllText(ModSavePath((string)__args[0]), JsonSerializer.Serialize(entries));
        }

        private static void AfterLoad(object[] __args)
        {
            string path = ModSavePath((string)__args[0]);
            // When no mod file exists, every key loads as absent.
            var entries = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, SavedEntry>>(File.ReadAllText(path))
                : new Dictionary<string, SavedEntry>();
            foreach (var host in LiveHosts())
                foreach (var pair in host._saveData)
                {
                    // A key missing from the file is reported as Existed false, version 0 and data
                    // null. Every registered key gets its load call either way.
                    var info = entries.TryGetValue(pair.Key, out var e) ? new SaveLoad(true, e.Version, e.Data) : new SaveLoad(false, 0, null);
                    host.Guard("load " + pair.Key, () => pair.Value.load(info));
                }
        }
    }
}
