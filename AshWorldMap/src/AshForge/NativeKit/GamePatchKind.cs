/*
 * Four patch target kinds with fixed integer values, zero through three.
 */
namespace AshForge.NativeKit
{
    internal enum GamePatchKind
    {
        Method = 0,
        Getter = 1,
        Setter = 2,
        Constructor = 3,
    }
}
