namespace AshForge.NativeKit
{
    public static class Shared
    {
        /// <summary>
        /// True in a developer session. Set by the host that starts the kit: NativeHost from the
        /// engine's debug-build flag, DelegateHost from the loader's spec.
        /// </summary>
        public static bool DevSession { get; internal set; }
    }
}
