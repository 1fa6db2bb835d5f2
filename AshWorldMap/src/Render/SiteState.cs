/*
 * Four site states with fixed integer values, zero through three.
 */
namespace AshWorldMap.Render
{
    public enum SiteState
    {
        Undiscovered = 0,
        Permanent = 1,
        Ephemeral = 2,
        Freed = 3,
    }
}
