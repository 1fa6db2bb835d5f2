/*
 * Builds low-poly tree, bush, rock and cactus meshes on the CPU, with each public builder drawing
 * its sizes and offsets from the caller's Random. The private Add helpers append vertices,
 * normals, colors and triangle indices to four shared lists, and indices are offset from the
 * list's current count so several parts can share one mesh. Finish then packs the lists into a
 * single-surface ArrayMesh. Lighting is baked into the vertex colors through Shade, so the meshes
 * are meant to be drawn with FoliageMat, which shows vertex colors unlit.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace AshWorldMap;

/// <summary>
/// Procedural 3D vegetation/terrain meshes for the globe, varied by the given random source.
/// Meshes carry per-vertex colors and use an UNSHADED StandardMaterial3D (so shading = the
/// per-vertex "AO" encoded into the vertex colors).
/// </summary>
internal static class Tree3D
{
    private static readonly Color Bark = new(0.32f, 0.24f, 0.17f, 1f);

    private static Color Shade(Color baseCol, Vector3 nrm, float ao)
    {
        // Maps the normal's Y from [-1,1] to [0,1], so a downward face gets factor 0.62*ao and an
        // upward one 0.92*ao, keeping undersides darker.
        float top = Mathf.Clamp(nrm.Y * 0.5f + 0.5f, 0f, 1f);
        float f = (0.62f + 0.30f * top) * ao;
        return new Color(baseCol.R * f, baseCol.G * f, baseCol.B * f, 1f);
    }

    private static void AddBlob(List<Vector3> V, List<Vector3> N, List<Color> C, List<int> Idx,
        Vector3 c, float r, float squash, Color col, float baseAo, Random rng, int rings = 3, int segs = 7)
    {
        // Vertices form (rings+1) rows of (segs+1) points, such as 4*8 = 32 with the defaults,
        // with a duplicated seam column so the index math needs no wrap.
        int start = V.Count;
        for (int ri = 0; ri <= rings; ri++)
        {
            // phi runs from 0 to pi, so sp = cos(phi) goes from the top pole (+1) to the bottom
            // (-1), and squash scales only that Y axis.
            float phi = ri / (float)rings * Mathf.Pi;
            float sp = Mathf.Cos(phi), sr = Mathf.Sin(phi);
            Vector3 ringJit = Vector3.Zero;
            for (int si = 0; si <= segs; si++)
            {
                float th = si / (float)segs * Mathf.Tau;
                var n0 = new Vector3(sr * Mathf.Cos(th), sp, sr * Mathf.Sin(th));
                var pos = c + new Vector3(n0.X * r, n0.Y * r * squash, n0.Z * r);
                // Each axis is offset by up to ±0.06*r, and three doubles are drawn for every
                // vertex, even where the value is then replaced.
                var jit = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * (r * 0.12f);
                // The seam copy and every point of a pole ring reuse the ring's first jitter, so they stay joined.
                if (si == 0) ringJit = jit;
                else if (si == segs || ri == 0 || ri == rings) jit = ringJit;
                pos += jit;
                // Ambient occlusion rises from baseAo at the bottom pole to 1 at the top.
                float ao = baseAo + (1f - baseAo) * Mathf.Clamp(0.5f + 0.5f * n0.Y, 0f, 1f);
                V.Add(pos); N.Add(n0.Normalized()); C.Add(Shade(col, n0, ao));
            }
        }
        int rowStride = segs + 1;
        for (int ri = 0; ri < rings; ri++)
            for (int si = 0; si < segs; si++)
            {
                // a and b are adjacent points in one ring, and d and e are the same points one
                // ring lower, giving two triangles per quad.
                int a = start + ri * rowStride + si;
                int b = a + 1;
                int d = a + rowStride;
                int e = d + 1;
                Idx.Add(a); Idx.Add(d); Idx.Add(b);
                Idx.Add(b); Idx.Add(d); Idx.Add(e);
            }
    }

    private static void AddCone(List<Vector3> V, List<Vector3> N, List<Color> C, List<int> Idx,
        float yBase, float rBase, float height, Color col, Random rng, int segs = 8)
    {
        int start = V.Count;
        // Apex plus a ring of segs+1 base points, with the last repeating the first; the cone has
        // no base cap.
        var apex = new Vector3(0f, yBase + height, 0f);
        V.Add(apex); N.Add(Vector3.Up); C.Add(Shade(col, Vector3.Up, 1.0f));
        for (int si = 0; si <= segs; si++)
        {
            float th = si / (float)segs * Mathf.Tau;
            var dir = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
            var p = new Vector3(dir.X * rBase, yBase, dir.Z * rBase);
            // The Y of 0.5 tilts side normals upward, so Shade lights the cone flanks more than
            // straight sideways faces.
            var n = new Vector3(dir.X, 0.5f, dir.Z).Normalized();
            V.Add(p); N.Add(n); C.Add(Shade(col, n, 0.70f));
        }
        for (int si = 0; si < segs; si++)
        {
            Idx.Add(start);
            Idx.Add(start + 1 + si + 1);
            Idx.Add(start + 1 + si);
        }
    }

    private static void AddTrunk(List<Vector3> V, List<Vector3> N, List<Color> C, List<int> Idx,
        float height, float rBase, Color col, int sides = 5)
    {
        int start = V.Count;
        // Vertices alternate base then top per edge, and the trunk tapers to 60% at the top with
        // no end caps.
        float rTop = rBase * 0.6f;
        for (int si = 0; si <= sides; si++)
        {
            float th = si / (float)sides * Mathf.Tau;
            var dir = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
            V.Add(new Vector3(dir.X * rBase, 0f, dir.Z * rBase)); N.Add(dir); C.Add(Shade(col, dir, 0.6f));
            V.Add(new Vector3(dir.X * rTop, height, dir.Z * rTop)); N.Add(dir); C.Add(Shade(col, dir, 0.85f));
        }
        for (int si = 0; si < sides; si++)
        {
            int b0 = start + si * 2;
            // b0 and t0 are the base and top of edge si, and b1 and t1 those of the next edge.
            int t0 = b0 + 1, b1 = b0 + 2, t1 = b0 + 3;
            Idx.Add(b0); Idx.Add(b1); Idx.Add(t0);
            Idx.Add(t0); Idx.Add(b1); Idx.Add(t1);
        }
    }

    /// <summary>
    /// V, N and C must have equal lengths because each index addresses all three arrays at once.
    /// </summary>
    private static ArrayMesh Finish(List<Vector3> V, List<Vector3> N, List<Color> C, List<int> Idx)
    {
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = V.ToArray();
        arr[(int)Mesh.ArrayType.Normal] = N.ToArray();
        arr[(int)Mesh.ArrayType.Color] = C.ToArray();
        arr[(int)Mesh.ArrayType.Index] = Idx.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        return mesh;
    }

    /// <summary>Deciduous: short trunk + 2-4 merging leaf blobs in the given leaf color.</summary>
    public static ArrayMesh Broadleaf(Random rng, float H, Color leaf)
    {
        var V = new List<Vector3>(); var N = new List<Vector3>(); var C = new List<Color>(); var Idx = new List<int>();
        // The trunk is 32–40% of H, for example 3.2 to 4.0 with H = 10.
        float trunk = H * (0.32f + 0.08f * (float)rng.NextDouble());
        AddTrunk(V, N, C, Idx, trunk, H * 0.05f, Bark);
        float br = H * (0.30f + 0.06f * (float)rng.NextDouble());
        // The main crown sits 0.7 of its radius above the trunk top, so its lower part overlaps
        // the trunk.
        AddBlob(V, N, C, Idx, new Vector3(0, trunk + br * 0.7f, 0), br, 0.85f, leaf, 0.55f, rng);
        // Adds 1 to 3 more blobs of 40–70% of the crown radius, set 0.5*br off the axis and
        // 0.7–1.2*br above the trunk.
        int more = 1 + rng.Next(3);
        for (int i = 0; i < more; i++)
        {
            float th = (float)rng.NextDouble() * Mathf.Tau;
            float rr = br * (0.40f + 0.3f * (float)rng.NextDouble());
            var c2 = new Vector3(Mathf.Cos(th) * br * 0.5f, trunk + br * (0.7f + 0.5f * (float)rng.NextDouble()), Mathf.Sin(th) * br * 0.5f);
            AddBlob(V, N, C, Idx, c2, rr, 0.85f, leaf, 0.55f, rng);
        }
        return Finish(V, N, C, Idx);
    }

    /// <summary>Conifer: trunk + 3-5 stacked tapering cone tiers.</summary>
    public static ArrayMesh Conifer(Random rng, float H, Color needle)
    {
        var V = new List<Vector3>(); var N = new List<Vector3>(); var C = new List<Color>(); var Idx = new List<int>();
        float trunkH = H * 0.18f;
        // The trunk mesh is 1.4 times trunkH, so it reaches into the lowest tier, which starts at
        // trunkH.
        AddTrunk(V, N, C, Idx, trunkH * 1.4f, H * 0.045f, Bark);
        int tiers = 3 + rng.Next(3);
        float y = trunkH;
        // Tiers are 1.5 times an even share and step by 0.62 of their height, so they overlap;
        // with H = 10 and 4 tiers, each is 3.075 tall and the top apex ends near y = 10.59.
        float tier = (H - trunkH) / tiers * 1.5f;
        float baseR = H * (0.24f + 0.05f * (float)rng.NextDouble());
        for (int i = 0; i < tiers; i++)
        {
            // The radius falls linearly, so the last of 4 tiers has a quarter of baseR.
            float r = baseR * (1f - (float)i / tiers);
            AddCone(V, N, C, Idx, y, r, tier, needle, rng);
            y += tier * 0.62f;
        }
        return Finish(V, N, C, Idx);
    }

    /// <summary>Shrub/grass clump: one squashed blob set low to the ground.</summary>
    public static ArrayMesh Bush(Random rng, float H, Color leaf)
    {
        var V = new List<Vector3>(); var N = new List<Vector3>(); var C = new List<Color>(); var Idx = new List<int>();
        // With radius 0.5H and squash 0.7, the clump spans about 0.10H to 0.80H before jitter.
        AddBlob(V, N, C, Idx, new Vector3(0, H * 0.45f, 0), H * 0.5f, 0.7f, leaf, 0.5f, rng, 3, 6);
        return Finish(V, N, C, Idx);
    }

    /// <summary>Boulder: one low squashed blob.</summary>
    public static ArrayMesh Rock(Random rng, float H, Color col)
    {
        var V = new List<Vector3>(); var N = new List<Vector3>(); var C = new List<Color>(); var Idx = new List<int>();
        // Squash 0.55 gives a half-height of 0.275H, so the rock spans about 0.045H to 0.595H, and
        // only 2 rings keep it coarse.
        AddBlob(V, N, C, Idx, new Vector3(0, H * 0.32f, 0), H * 0.5f, 0.55f, col, 0.62f, rng, 2, 6);
        return Finish(V, N, C, Idx);
    }

    /// <summary>Saguaro-style cactus: thick column + 0-2 arms.</summary>
    public static ArrayMesh Cactus(Random rng, float H)
    {
        var V = new List<Vector3>(); var N = new List<Vector3>(); var C = new List<Color>(); var Idx = new List<int>();
        var g = new Color(0.24f, 0.40f, 0.22f, 1f);
        // Radius 0.2H stretched by 2.4 gives a column from about 0.02H to 0.98H.
        AddBlob(V, N, C, Idx, new Vector3(0, H * 0.5f, 0), H * 0.2f, 2.4f, g, 0.65f, rng, 3, 6);
        int arms = rng.Next(3);
        for (int i = 0; i < arms; i++)
        {
            float th = (float)rng.NextDouble() * Mathf.Tau;
            var c2 = new Vector3(Mathf.Cos(th) * H * 0.22f, H * (0.45f + 0.25f * (float)rng.NextDouble()), Mathf.Sin(th) * H * 0.22f);
            // Each arm is a radius 0.12H blob stretched 1.8 times and set 0.22H from the axis,
            // overlapping the column.
            AddBlob(V, N, C, Idx, c2, H * 0.12f, 1.8f, g, 0.65f, rng, 2, 5);
        }
        return Finish(V, N, C, Idx);
    }

    public static StandardMaterial3D FoliageMat()
    {
        var m = new StandardMaterial3D();
        m.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded; // shading comes from the baked vertex-color AO
        m.VertexColorUseAsAlbedo = true;
        // Culling is off, so faces show from both sides whatever their triangle winding.
        m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        return m;
    }
}
