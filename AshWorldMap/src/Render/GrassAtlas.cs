using System.Collections.Generic;
using System.Linq;
using Godot;

namespace AshWorldMap.Render;

/// <summary>
/// Blade-count MESH LOD family for the grass "carpet". Holds the shared grass shader + a ladder of Meshes per
/// neighbour pattern. Built ONCE, then read-only — safe to share across renderers. If anything fails to build,
/// <see cref="Loaded"/> stays false and the caller falls back to the single-mesh path.
/// </summary>
public sealed class GrassAtlas
{
    /// <summary>Mesh vector per neighbour pattern (none, one, two straight, two corner, three, four).</summary>
    public Mesh[] No, One, TwoStraight, TwoCorner, Three, Four;
    public ShaderMaterial Mat;

    /// <summary>
    /// Loaded needs the shader plus non-empty Four and No ladders; the other neighbour patterns may
    /// be null or empty without failing it.
    /// </summary>
    public bool Loaded => Mat != null && Four != null && Four.Length > 0 && No != null && No.Length > 0;

    /// <summary>Any non-empty mesh to seed blend shapes / compute the shared cull AABB. Prefers the densest.</summary>
    public Mesh AnyMesh()
    {
        // Four is tried first so the densest mesh seeds blend shapes and the cull AABB; the rest
        // are fallbacks in a fixed order.
        foreach (var c in new[] { Four, No, One, TwoStraight, TwoCorner, Three })
            if (c != null && c.Length > 0) return c[0];
        // Null only when every ladder is null or empty, so callers must handle a missing seed
        // mesh.
        return null;
    }
}

/// <summary>
/// One flora/rock species, prepared into static meshes + shared materials so placement never re-clones per instance.
///   Rock  — single mesh, used as-is.
///   Grass — single mesh.
///   Tree  — body and leaves as separate draw groups, so each keeps its own prepared material.
/// </summary>
public sealed class FloraSpecies
{
    public string Name;
    public Mesh BodyMesh;                    // trees: body bucket; rocks/grass: single mesh
    public Mesh LeafMesh;                    // trees only (null otherwise)
    public ShaderMaterial BodyMat, LeafMat;  // prepared material sets (own Mat per draw group)
    /// <summary>Optional alternate opaque-body material. Null = the species is single-material.</summary>
    public Material AltMat;
    /// <summary>Biome suitability (0..1 per Biome; >0 eligible). Null = never placed as flora.</summary>
    public float[] BiomeWeight;
    public float MinScale, MaxScale;
    public bool IsRock, IsGrass, IsTree;
    public bool IsCardTree;                  // crossed-card tree: body+canopy are two cards, not a 3D body/leaf pair
    public bool Baked;                       // true = mesh already in one baked instance space (one draw group)
    public bool HeroProp;
    public float SinkFrac;                   // extra foot-sink as a fraction of this asset's height
    public bool SnowProp;
    public bool IsCanopyPatch;
    public Mesh ImpostorCard;                // hand-authored upright card used instead of a baked atlas
    /// <summary>Multi-material species' shell captured WITH each surface's own prepared material. Null for
    /// single-material species; then <see cref="ImpostorParts"/> falls back to body/leaf.</summary>
    public List<(Mesh Mesh, Material Material)> ImpostorSource;
    public List<(Mesh Mesh, Material Material)> ImpostorParts()
    {
        // A captured multi-material shell wins outright; an empty list counts as absent and falls
        // through to body/leaf.
        if (ImpostorSource != null && ImpostorSource.Count > 0) return ImpostorSource;
        // A fresh list on every call; either mesh may be null, so the result can hold zero, one or
        // two parts.
        var l = new List<(Mesh, Material)>();
        if (BodyMesh != null) l.Add((BodyMesh, BodyMat));
        if (LeafMesh != null) l.Add((LeafMesh, LeafMat));
        return l;
    }
    /// <summary>Density weight 0..1 for a Biome (0 when no weights are set). The index is exactly Biome.</summary>
    public float WeightFor(Biome b) => BiomeWeight == null ? 0f : BiomeWeight[(int)b];
    /// <summary>Riparian preference weight: extra density expected near watercourses.</summary>
    public float RiparianWeight;
    /// <summary>Accent-only eligibility weight.</summary>
    public float AccentWeight;
    public bool AccentOnly;
}

/// <summary>
/// Derives terrain height from the world seed + world-space coordinates ONLY — never from a region/chunk offset and
/// never from floats accumulated along the camera. The same (seed, x, z) yields the same height no matter
/// which sector samples it or in what order, so adjacent sectors meet exactly at their shared edge.
///
/// This is a cheap, general multi-octave value-noise field.
/// </summary>
public sealed class HeightField
{
    private readonly uint _seed;
    private readonly float _baseFreq;
    private const int Octaves = 4;

    public HeightField(uint seed, float amplitude = 16f, float featureSize = 95f)
    {
        _seed = seed;
        Amplitude = amplitude;
        // Feature size is clamped to at least 1, so the base frequency never exceeds 1 and never
        // divides by zero; the default 95 gives about 0.0105 cycles per unit.
        _baseFreq = 1f / Mathf.Max(1f, featureSize);   // a few broad features across one sector
    }

    public float Amplitude { get; }

    /// <summary>World height at integer + fractional world coordinates. Pure function of (seed, x, z).</summary>
    public float Height(float x, float z)
    {
        // Each octave doubles frequency and halves amplitude: weights 1, 0.5, 0.25, 0.125 with
        // norm 1.875.
        float freq = _baseFreq, amp = 1f;
        float sum = 0f, norm = 0f;
        for (int o = 0; o < Octaves; o++)
        {
            sum += amp * ValueNoise(x * freq, z * freq, o);
            norm += amp;
            freq *= 2f;
            amp *= 0.5f;
        }
        // roughly [0,1], then smooth-step for soft valleys/ridges (still a pure function of position)
        float h = sum / norm;
        // Smoothstep keeps 0 and 1 fixed and flattens the ends; for example 0.25 maps to 0.156 and
        // 0.5 stays 0.5.
        h = h * h * (3f - 2f * h);
        return h * Amplitude;
    }

    /// <summary>Surface normal by central differences.</summary>
    public Vector3 NormalAt(float x, float z, float e = 0.75f)
    {
        float hL = Height(x - e, z), hR = Height(x + e, z);
        float hD = Height(x, z - e), hU = Height(x, z + e);
        // Central differences over 2e in each axis; Y is 2e so a flat field gives exactly (0,1,0).
        return new Vector3(hL - hR, 2f * e, hD - hU).Normalized();
    }

    /// <summary>Slope in degrees (0 = flat, 90 = vertical) — lets callers scatter content on gentle ground only.</summary>
    public float SlopeDegrees(float x, float z)
    {
        var n = NormalAt(x, z);
        // Clamped because the normalised Y can drift past 1 by rounding, and Acos of that is NaN.
        return Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(n.Y, -1f, 1f)));
    }

    private float ValueNoise(float x, float z, int octave)
    {
        // Floor rather than a truncating cast, so negative coordinates land in the correct cell
        // and the fraction stays in [0,1).
        int xi = Mathf.FloorToInt(x), zi = Mathf.FloorToInt(z);
        float fx = x - xi, fz = z - zi;
        // smoothstep the fraction so the field is C1-ish across lattice cells
        float sx = Smooth(fx), sz = Smooth(fz);
        float v00 = Lattice(xi, zi, octave), v10 = Lattice(xi + 1, zi, octave);
        float v01 = Lattice(xi, zi + 1, octave), v11 = Lattice(xi + 1, zi + 1, octave);
        float a = Mathf.Lerp(v00, v10, sx), b = Mathf.Lerp(v01, v11, sx);
        return Mathf.Lerp(a, b, sz);
    }

    private static float Smooth(float t) => t * t * (3f - 2f * t);

    /// <summary>Hash of an integer lattice point → [0,1), mixed with seed and octave. Pure.</summary>
    private float Lattice(int xi, int zi, int octave)
    {
        // The octave is XORed into the seed so each octave draws an independent lattice; negative
        // ints wrap to large uints and stay deterministic.
        ulong h = Hash((uint)xi, (uint)zi, _seed ^ (uint)octave);
        // The low 24 bits over 2^24 give a value in [0,1); 24 bits fit a float mantissa exactly.
        return (h & 0xFFFFFF) / (float)0x1000000;
    }

    private static ulong Hash(ulong a, ulong b, ulong c)
    {
        // Each input gets its own odd multiplier before the XOR, so swapping x and z gives a
        // different hash.
        ulong x = a * 0x9E3779B97F4A7C15UL ^ b * 0xC2B2AE3D27D4EB4FUL ^ c * 0x165667B19E3779F9UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        x = x ^ (x >> 31);
        return x;
    }
}
