using Godot;

namespace AshWorldMap.Render;

/// <summary>Grid sector coordinate keying the resident ring.</summary>
public readonly struct SectorCoord : System.IEquatable<SectorCoord>
{
    public readonly int X, Z;
    public SectorCoord(int x, int z) { X = x; Z = z; }
    public bool Equals(SectorCoord o) => X == o.X && Z == o.Z;
    public override bool Equals(object o) => o is SectorCoord s && Equals(s);
    /// <summary>
    /// Multiplying by two large primes before the XOR spreads neighbouring coords across hash
    /// buckets; overflow wraps.
    /// </summary>
    public override int GetHashCode() => X * 73856093 ^ Z * 19349663;   // cheap int-pair mix; no string work per instance
    public override string ToString() => $"({X},{Z})";
}

/// <summary>Asset + LOD → draw-group key. LOD INCLUDED: one draw group is never mesh+material only.</summary>
public readonly struct InstanceKey : System.IEquatable<InstanceKey>
{
    public readonly int AssetId;   // index into the renderer's asset table
    public readonly int Lod;       // LOD level
    public InstanceKey(int assetId, int lod) { AssetId = assetId; Lod = lod; }
    public bool Equals(InstanceKey o) => AssetId == o.AssetId && Lod == o.Lod;
    public override bool Equals(object o) => o is InstanceKey k && Equals(k);
    /// <summary>
    /// The 397 factor separates assets so the same Lod on different assets rarely collides.
    /// </summary>
    public override int GetHashCode() => AssetId * 397 ^ Lod;
    public override string ToString() => $"asset{AssetId}/lod{Lod}";
}

/// <summary>One content record: asset, sector-local position, orientation and uniform scale.</summary>
public readonly struct ContentItem
{
    public readonly int AssetId;                      // index into the product's loaded asset array
    public readonly float X, Y, Z;                    // sector-local position
    public readonly float Yaw, Scale;                 // orientation / uniform scale
    public ContentItem(int assetId, float x, float y, float z, float yaw, float scale)
    { AssetId = assetId; X = x; Y = y; Z = z; Yaw = yaw; Scale = scale; }
}

/// <summary>A sector's content items with sector-local positions.</summary>
public readonly struct SectorContent
{
    public readonly SectorCoord Coord;
    public readonly System.Collections.Generic.IReadOnlyList<ContentItem> Items;
    public SectorContent(SectorCoord coord, System.Collections.Generic.IReadOnlyList<ContentItem> items) { Coord = coord; Items = items; }
}

/// <summary>
/// Worker-prepared handoff to the renderer: per-draw-group instance transforms for one sector, plus counts and
/// timing.
/// </summary>
public sealed class PreparedSector
{
    public SectorCoord Coord;
    public System.Collections.Generic.Dictionary<InstanceKey, Godot.Transform3D[]> Groups
        = new System.Collections.Generic.Dictionary<InstanceKey, Godot.Transform3D[]>();
    public int InstanceCount;
    public double PrepareMs;        // worker-measured prepare cost
    public long PreparedTick;       // tick stamped at prepare end
}

/// <summary>Per-asset discrete-LOD thresholds. LODs 0/1/2 are real mesh geometry; impostor + cull distances live
/// here too. Default = placeholder distances.</summary>
public readonly struct AssetLodProfile
{
    public readonly float Lod1Distance, Lod2Distance, ImpostorDistance, CullDistance;
    public AssetLodProfile(float lod1, float lod2, float impostor, float cull)
    { Lod1Distance = lod1; Lod2Distance = lod2; ImpostorDistance = impostor; CullDistance = cull; }
    /// <summary>
    /// Distances rise monotonically: LOD1 &lt; LOD2 &lt; impostor &lt; cull.
    /// </summary>
    public static AssetLodProfile Default => new AssetLodProfile(60f, 140f, 260f, 1200f);
}

/// <summary>Config/caps for the ring driver. Numeric defaults only.</summary>
public sealed class RenderScaffoldConfig
{
    public float SectorSize = 64f;
    public int RingRadius = 2;
    public int MaxCommitsPerFrame = 2;       // time AND count capped — never an uncapped drain
    public double CommitBudgetMs = 2.0;
    public int MaxConcurrentPrepares = 3;
    /// <summary>
    /// These sentinels sit outside the mesh LOD range 0..2: 100 marks the impostor, -1 marks
    /// culled.
    /// </summary>
    public const int LodImpostor = 100, LodCull = -1;
}

/// <summary>Main-thread identity guard: the main-thread rule is enforced in code, not by comment only.</summary>
public static class RenderThread
{
    public static void CaptureMain() => _mainId = System.Environment.CurrentManagedThreadId;
    /// <summary>
    /// Before CaptureMain runs, every thread counts as main, so the guard is off until then.
    /// </summary>
    public static bool OnMain => _mainId == -1 || System.Environment.CurrentManagedThreadId == _mainId;
    public static void AssertMain(string where)
    {
        // Unarmed (-1) means no check; once armed, any other thread throws instead of touching
        // scene nodes.
        if (_mainId != -1 && System.Environment.CurrentManagedThreadId != _mainId)
            throw new System.InvalidOperationException($"RenderThread boundary violation in '{where}': scene-tree/RenderingServer touched off the main thread.");
    }
    private static int _mainId = -1;
}
