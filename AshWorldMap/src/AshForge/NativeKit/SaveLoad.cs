namespace AshForge.NativeKit
{
    /// <summary>
    /// What a save held for one RegisterSaveData key. Existed is false when the save has no entry
    /// for the key; Version is then 0 and Data null.
    /// </summary>
    public sealed class SaveLoad
    {
        public SaveLoad(bool existed, int version, string data)
        {
            Existed = existed;
            Version = version;
            Data = data;
        }

        public bool Existed { get; }
        public int Version { get; }
        public string Data { get; }
    }
}
