/*
 * Sorts a temperature and moisture pair into one of nine climate biomes, using two config edges
 * per axis, and gives every biome a fixed albedo color and a short display name. Climate can only
 * return the nine climate biomes; Water, River, Beach, Rock and Snow have colors and names here
 * but never come out of Climate.
 */
using Godot;

namespace AshWorldMap.Render;

/// <summary>
/// Whittaker-style biome lookup and per-biome color. Pure function of
/// (temperature, moisture, config).
/// </summary>
public static class BiomeTable
{
    public static Biome Climate(float t, float m, TerrainConfig cfg)
    {
        // Each axis falls into band 0 below its lower edge, band 1 from the lower edge up to but
        // not including the upper edge, and band 2 otherwise. For example, with edges 0.3 and 0.7,
        // t = 0.7 lands in band 2 because the upper edge is exclusive.
        int ti = t < cfg.TempColdEdge ? 0 : (t < cfg.TempHotEdge ? 1 : 2);
        int mi = m < cfg.MoistDryEdge ? 0 : (m < cfg.MoistWetEdge ? 1 : 2);
        return (ti, mi) switch
        {
            (0, 0) => Biome.Tundra,           (0, 1) => Biome.Taiga,            (0, 2) => Biome.SnowForest,
            (1, 0) => Biome.Steppe,           (1, 1) => Biome.Grassland,        (1, 2) => Biome.TemperateForest,
            (2, 0) => Biome.Desert,           (2, 1) => Biome.Savanna,          (2, 2) => Biome.Tropical,
            _ => Biome.Grassland,
        };
    }

    /// <summary>
    /// Any biome without its own arm falls back to mid grey.
    /// </summary>
    public static Color Albedo(Biome b) => b switch
    {
        Biome.Water        => new Color(0.100f, 0.140f, 0.200f, 1f),
        Biome.River        => new Color(0.170f, 0.230f, 0.290f, 1f),
        Biome.Beach        => new Color(0.450f, 0.430f, 0.360f, 1f),
        Biome.Rock         => new Color(0.290f, 0.280f, 0.270f, 1f),
        Biome.Snow         => new Color(0.600f, 0.620f, 0.640f, 1f),
        Biome.Tundra       => new Color(0.330f, 0.330f, 0.290f, 1f),
        Biome.Taiga        => new Color(0.170f, 0.250f, 0.200f, 1f),
        Biome.SnowForest   => new Color(0.310f, 0.370f, 0.350f, 1f),
        Biome.Steppe       => new Color(0.390f, 0.370f, 0.270f, 1f),
        Biome.Grassland    => new Color(0.290f, 0.330f, 0.210f, 1f),
        Biome.TemperateForest => new Color(0.190f, 0.270f, 0.170f, 1f),
        Biome.Desert       => new Color(0.490f, 0.430f, 0.310f, 1f),
        Biome.Savanna      => new Color(0.410f, 0.370f, 0.240f, 1f),
        Biome.Tropical     => new Color(0.150f, 0.250f, 0.160f, 1f),
        _                  => new Color(0.300f, 0.300f, 0.300f, 1f),
    };

    /// <summary>
    /// The two compound names get hyphenated short forms. Every other biome uses its enum name in
    /// lower case, so Grassland becomes "grassland".
    /// </summary>
    public static string Name(Biome b) => b switch
    {
        Biome.SnowForest => "snow-forest",
        Biome.TemperateForest => "temp-forest",
        _ => b.ToString().ToLowerInvariant(),
    };
}
