using System;
using System.Collections.Generic;

namespace AshForge.NativeKit
{
    /// <summary>
    /// The host of a mod started by the Hub or a standalone loader. The loader passes a spec: each
    /// member forwards to the delegate stored under its own name, typed with BCL types only, plus
    /// "ModId", "Route" and "DevSession". A member whose delegate is absent logs once that the
    /// loader lacks it and does nothing.
    /// </summary>
    public sealed class DelegateHost : IModHost2
    {
        private readonly Dictionary<string, object> _spec;
        private readonly Action<string> _log;
        private readonly HashSet<string> _reported = new HashSet<string>();
        private readonly bool _devSession;

        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            _spec = spec ?? new Dictionary<string, object>();
            _log = log;
            ModId = _spec.TryGetValue("ModId", out var id) ? id as string : null;
            Route = _spec.TryGetValue("Route", out var route) && route is string r ? r : "loader";
            _devSession = _spec.TryGetValue("DevSession", out var dev) && dev is bool d && d;
        }

        public string ModId { get; }
        public string Route { get; }

        /// <summary>
        /// The loader's member. Only a host that is used sets the session flag, so a copy that
        /// stands down leaves it alone.
        /// </summary>
        private T Get<T>(string name) where T : class
        {
            Shared.DevSession = _devSession;
            if (_spec.TryGetValue(name, out var value) && value is T member) return member;
            lock (_reported)
                if (_reported.Add(name)) _log?.Invoke($"the {Route} lacks {name} ({typeof(T).Name}); that part is off.");
            return null;
        }

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
        {
            var read = Get<Func<string, string, bool, string, Action, Func<object>>>("AddToggle")?.Invoke(key, label, defaultValue, tooltip, onChanged);
            return new Setting(read ?? (() => defaultValue));
        }

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
        {
            var read = Get<Func<string, string, double, double, double, bool, string, Action, Func<object>>>("AddSlider")
                ?.Invoke(key, label, min, max, defaultValue, integral, tooltip, onChanged);
            return new Setting(read ?? (() => defaultValue));
        }

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
        {
            var read = Get<Func<string, string, string[], int, string, Action, Func<object>>>("AddChoice")
                ?.Invoke(key, label, options, defaultIndex, tooltip, onChanged);
            return new Setting(read ?? (() => defaultIndex));
        }

        public void OnGameTick(Action handler) => Get<Action<Action>>("OnGameTick")?.Invoke(handler);
        public void ScheduleEvery(int intervalTicks, Action work) => Get<Action<int, Action>>("ScheduleEvery")?.Invoke(intervalTicks, work);
        public void AddDevCommand(string category, string label, Action action) => Get<Action<string, string, Action>>("AddDevCommand")?.Invoke(category, label, action);
        public void AddPlayerCommand(string category, string label, Action action) => Get<Action<string, string, Action>>("AddPlayerCommand")?.Invoke(category, label, action);

        /// <summary>The loader receives (owner, name, version, read, refreshEveryTicks); read applies the checks.</summary>
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
            double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0)
            => Get<Action<string, string, int, Func<object>, int>>("PublishCapability")
                ?.Invoke(owner, name, version, () => Capability.Read(provide, fallback, validate, scalar, scalarMin, scalarMax), refreshEveryTicks);

        /// <summary>The loader's query returns the value, or null when none is published.</summary>
        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            var raw = Get<Func<string, string, int, object>>("TryQuery")?.Invoke(owner, name, version);
            if (raw != null) return Capability.As(raw, out value);
            value = default;
            return false;
        }

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => Get<Action<string, int, Func<string>, Action<bool, int, string>>>("RegisterSaveData")
                ?.Invoke(key, currentVersion, save, (existed, version, data) => load(new SaveLoad(existed, version, data)));

        public void Subscribe(string eventName, Action<object> handler) => Get<Action<string, Action<object>>>("Subscribe")?.Invoke(eventName, handler);
        public void Emit(string eventName, object data = null) => Get<Action<string, object>>("Emit")?.Invoke(eventName, data);
    }
}
