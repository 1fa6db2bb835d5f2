using System.Collections.Generic;
using Godot;

namespace AshWorldMap.Render;

/// <summary>
/// Sector renderer built on stock <see cref="MultiMesh"/> nodes. <b>MAIN THREAD ONLY</b>: Node work.
///
/// Instance orientation comes from the per-instance TRANSFORM with `TransformFormat = Transform3D`.
///
/// Every group's MultiMesh is built into a FRESH node on each commit — a sector rewrite means new nodes, never
/// recycled ones.
/// </summary>
public sealed class MultiMeshRenderer : IWorldMapRenderer
{
    private readonly Node3D _parent;
    private readonly IRenderAssetRegistry _assets;
    private readonly SectorGrid _grid;
    private sealed class SectorNodes
    {
        public Node3D Root;
        public int Instances;
        public readonly Dictionary<InstanceKey, MultiMeshInstance3D> Groups = new();
    }
    private readonly Dictionary<SectorCoord, SectorNodes> _sectors = new();
    public int ResidentSectors => _sectors.Count;
    public int ResidentInstances { get; private set; }
    public int DrawGroups { get; private set; }

    public MultiMeshRenderer(Node3D parent, IRenderAssetRegistry assets, SectorGrid grid)
    {
        _parent = parent;
        _assets = assets;
        _grid = grid;
    }

    public bool IsResident(SectorCoord coord) => _sectors.ContainsKey(coord);

    /// <summary>
    /// Build one MultiMesh node per draw group and place it at this sector's origin (positions in
    /// <see cref="PreparedSector"/> are sector-local). Replaces any existing content for the coord, so Commit is also
    /// the rewrite path. Groups that are empty or whose mesh is missing are skipped. MAIN THREAD ONLY.
    /// </summary>
    public void Commit(PreparedSector sector)
    {
        RenderThread.AssertMain(nameof(Commit));
        if (sector == null) return;
        // Freeing first keeps ResidentInstances and DrawGroups from counting the old content
        // twice.
        if (_sectors.ContainsKey(sector.Coord)) Free(sector.Coord);   // rewrite = free + rebuild as one op

        var nodes = new SectorNodes
        {
            Root = new Node3D { Name = $"Sector_{sector.Coord.X}_{sector.Coord.Z}", Position = _grid.SectorOrigin(sector.Coord) }
        };
        _parent.AddChild(nodes.Root);

        foreach (var kv in sector.Groups)
        {
            var xforms = kv.Value;
            // Empty or null groups and groups with no mesh add no node and are left out of the
            // counts.
            if (xforms == null || xforms.Length == 0) continue;
            Mesh mesh = _assets.GetMesh(kv.Key.AssetId, kv.Key.Lod);
            if (mesh == null) continue;

            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = false,
                Mesh = mesh
            };
            // InstanceCount is set after Mesh and the transform format, and before any
            // SetInstanceTransform call.
            mm.InstanceCount = xforms.Length;
            for (int i = 0; i < xforms.Length; i++)
                mm.SetInstanceTransform(i, xforms[i]);

            var mmi = new MultiMeshInstance3D { Multimesh = mm, Name = kv.Key.ToString() };
            nodes.Root.AddChild(mmi);
            // Keyed by InstanceKey, so one node per asset and LOD within a sector.
            nodes.Groups[kv.Key] = mmi;
            nodes.Instances += xforms.Length;
        }

        _sectors[sector.Coord] = nodes;
        ResidentInstances += nodes.Instances;
        DrawGroups += nodes.Groups.Count;
    }

    /// <summary>QueueFree the sector's root (which owns every group node) and drop its tracking. MAIN THREAD ONLY.</summary>
    public void Free(SectorCoord coord)
    {
        RenderThread.AssertMain(nameof(Free));
        if (!_sectors.TryGetValue(coord, out var nodes)) return;
        // Counters drop before the node is freed; the root owns every group node, so one QueueFree
        // removes them all.
        ResidentInstances -= nodes.Instances;
        DrawGroups -= nodes.Groups.Count;
        nodes.Root?.QueueFree();
        _sectors.Remove(coord);
    }

    /// <summary>Free every resident sector's nodes (QueueFree chain) and zero all tracking. MAIN THREAD ONLY.</summary>
    public void Clear()
    {
        RenderThread.AssertMain(nameof(Clear));
        // Every root is queued at once and the counters are reset instead of decremented per
        // sector.
        foreach (var nodes in _sectors.Values) nodes.Root?.QueueFree();
        _sectors.Clear();
        ResidentInstances = 0;
        DrawGroups = 0;
    }

    /// <summary>Append each resident sector's coord into the caller-owned list (no allocation here).</summary>
    public void CopyResidentInto(List<SectorCoord> outList)
    {
        // Appends without clearing, so the caller must clear the list when it wants only this
        // call's coords.
        foreach (var coord in _sectors.Keys) outList.Add(coord);
    }

    /// <summary>
    /// Per-LOD resident instance count across all resident sectors, written into the caller's own reused map
    /// (cleared first). No allocation here. MAIN THREAD ONLY (walks retained nodes).
    /// </summary>
    public void CountByLod(Dictionary<int, int> outCounts)
    {
        outCounts.Clear();
        foreach (var nodes in _sectors.Values)
            foreach (var kv in nodes.Groups)
            {
                int lod = kv.Key.Lod;
                // Missing nodes or multimeshes count as zero instances instead of throwing.
                outCounts[lod] = (outCounts.TryGetValue(lod, out int cur) ? cur : 0) + (kv.Value?.Multimesh?.InstanceCount ?? 0);
            }
    }
}
