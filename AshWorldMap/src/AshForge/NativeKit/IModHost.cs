/*
 * Defines what a mod can ask of its host: settings returned as ISetting handles, per-tick and
 * interval callbacks, developer and player commands, and typed capabilities published and queried
 * by owner, name and version. IModHost2 adds versioned save data and events named by string.
 */
using System;

namespace AshForge.NativeKit
{
    public interface IModHost
    {
        string ModId { get; }
        string Route { get; }

        ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);
        ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
        ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);

        void OnGameTick(Action handler);
        void ScheduleEvery(int intervalTicks, Action work);

        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);

        void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback,
            Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null,
            double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0);
        /// <summary>
        /// A query is keyed by the same owner, name and version triple that PublishCapability
        /// takes.
        /// </summary>
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    public interface IModHost2 : IModHost
    {
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }

    /// <summary>
    /// Each Add method in IModHost returns one of these, giving typed reads of that setting.
    /// </summary>
    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }
}
