using Godot;

namespace AshWorldMap.Render;

/// <summary>
/// Many agents rendered as ONE draw call via a MultiMesh. Each instance is one cone
/// whose transform is set through <see cref="Set"/>.
/// </summary>
public sealed class AgentLayer
{
    private readonly MultiMesh _mm;
    public int Count { get; private set; }
    public int Capacity => _mm.InstanceCount;

    /// <summary>
    /// Capacity is fixed here; negative values become 0. All instances draw in one call.
    /// </summary>
    public AgentLayer(Node3D parent, int maxAgents)
    {
        _mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            Mesh = Token(),
        };
        _mm.InstanceCount = Mathf.Max(0, maxAgents);
        var mmi = new MultiMeshInstance3D { Multimesh = _mm, Name = "Agents" };
        parent.AddChild(mmi);

        // Park unused slots far below the map so a stale slot never draws at the origin.
        for (int i = 0; i < _mm.InstanceCount; i++)
            _mm.SetInstanceTransform(i, new Transform3D(Basis.Identity, new Vector3(0, -10000f, 0)));
    }

    public void Set(int i, Vector3 pos, float yaw)
    {
        // Indices out of range are ignored.
        if (i < 0 || i >= _mm.InstanceCount) return;
        var b = Basis.FromEuler(new Vector3(0, yaw, 0));
        _mm.SetInstanceTransform(i, new Transform3D(b, pos));
        // Count is the highest index set plus one, not the number of distinct slots written. Slots
        // are never released.
        if (i + 1 > Count) Count = i + 1;
    }

    private static Mesh Token()
    {
        // A zero top radius turns the cylinder into a cone; six segments keep the vertex count
        // low.
        var m = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.7f, Height = 2f, RadialSegments = 6, Rings = 1 };
        var mat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, 0.55f, 0.12f) };
        m.Material = mat;
        return m;
    }
}
