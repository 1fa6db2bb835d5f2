using Godot;

namespace AshWorldMap;

// Scales the world-map window beyond its design size on large / 4K displays.
//
// MapUiScale.Value is a single multiplier for the map's glyph and line sizes; it stays 1.0 on
// small screens, so the map keeps its original design size there.
internal static class MapUiScale
{
    /// <summary>Scale factor the map glyph and line sizes key off; 1.0 on small displays.</summary>
    public  static float Value = 1f;

    /// <summary>Grow a design pixel size by Value, kept under ~96% of the viewport so an extreme multiplier can never clip the chrome.</summary>
    internal static float Grow(float design, float viewportExtent) => Mathf.Min(design * Value, viewportExtent * 0.96f);

    /// <summary>Font size for a node inside a scaled subtree: divides Value back out so a static UI label keeps its design size.</summary>
    internal static int Font(float design, float scaledFactor)
    {
        // A zero or negative Value would otherwise divide by zero or flip the sign, so anything at
        // or below 0.001 counts as 1.
        float v = Value <= 0.001f ? 1f : Value;
        // Never returns below 1. For example, design 14 with scaledFactor 2 and Value 2 gives 14.
        return Mathf.Max(1, Mathf.RoundToInt(design * scaledFactor / v));
    }
}
