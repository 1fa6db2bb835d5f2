/*
 * Three node states with fixed integer values, zero through two.
 */
namespace AshWorldMap
{
    public enum NodeStatus
    {
        New = 0,
        Visited = 1,
        Depleted = 2,
    }
}
