/*
 * Mutable record for one map location: identity, kind, icon size tier, label, map-space X/Y,
 * latitude/longitude, status, style, state and discovery day. The broker's snapshot reads DecName
 * (falling back to Id), Kind, Style, State, X and Y.
 */
namespace AshWorldMap;

public sealed class MapNode
{
    public int Id { get; set; }
    public string DecName { get; set; }
    public string Kind { get; set; } = "settlement";
    public string Size { get; set; } = "medium";   // icon scale tier: small / medium / large
    public string Label { get; set; }
    // Optional intel blurb.
    public string Description { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public NodeStatus Status { get; set; }
    public float Lat { get; set; }
    public float Lon { get; set; }
    public string Style { get; set; }
    public string State { get; set; }
    public int DiscoveredDay { get; set; }
}
