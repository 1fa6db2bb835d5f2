// Stand-in for the Godot engine's C# API (GodotSharp 4.4): meshes, materials, shaders and scene loading, with only the members this mod, the game stand-in and the example host call; no renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot
{
    /// <summary>Holds its surfaces' arrays (Godot.Collections.Array indexed by Mesh.ArrayType) and materials.</summary>
    public class Mesh : Resource
    {
        public enum PrimitiveType : long { Points, Lines, LineStrip, Triangles, TriangleStrip }
        public enum ArrayType : long { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Custom0, Custom1, Custom2, Custom3, Bones, Weights, Index, Max }
        [Flags]
        public enum ArrayFormat : long
        {
            FormatVertex = 1, FormatNormal = 2, FormatTangent = 4, FormatColor = 8, FormatTexUV = 16, FormatTexUV2 = 32,
            FormatCustom0 = 64, FormatCustom1 = 128, FormatCustom2 = 256, FormatCustom3 = 512, FormatBones = 1024,
            FormatWeights = 2048, FormatIndex = 4096,
        }

        internal sealed class Surface
        {
            public PrimitiveType Primitive;
            public Collections.Array Arrays;
            public Material Material;
        }

        internal virtual List<Surface> Surfaces { get; } = new List<Surface>();

        private Surface At(int surfIdx)
        {
            List<Surface> s = Surfaces;
            if (surfIdx >= 0 && surfIdx < s.Count) return s[surfIdx];
            GD.PushError($"Mesh: surface index {surfIdx} out of range ({s.Count} surfaces).");
            return null;
        }

        public int GetSurfaceCount() => Surfaces.Count;
        public Collections.Array SurfaceGetArrays(int surfIdx) => At(surfIdx) is Surface s ? CopyArrays(s.Arrays) : new Collections.Array();
        public Material SurfaceGetMaterial(int surfIdx) => At(surfIdx)?.Material;
        public void SurfaceSetMaterial(int surfIdx, Material material) => SetMaterial(surfIdx, material);
        internal virtual void SetMaterial(int surfIdx, Material material) { if (At(surfIdx) is Surface s) s.Material = material; }

        /// <summary>The bounds of every surface's vertex array (of a primitive mesh: from its dimensions).</summary>
        public Aabb GetAabb() => Bounds();
        internal virtual Aabb Bounds()
        {
            Aabb? box = null;
            foreach (Surface s in Surfaces)
                if (s.Arrays[(int)ArrayType.Vertex].Obj is Vector3[] v)
                    foreach (Vector3 p in v) box = box?.Expand(p) ?? new Aabb(p, Vector3.Zero);
            return box ?? default;
        }

        internal static Collections.Array CopyArrays(Collections.Array a) =>
            new Collections.Array(a.Select(v => v.Obj is System.Array arr ? Variant.Wrap(arr.Clone(), v.VariantType) : v));
    }

    public class ArrayMesh : Mesh
    {
        public ArrayMesh() { }

        /// <summary>
        /// This stub ignores blendShapes, lods and flags, while Godot stores blend shapes and LODs
        /// and reads flags for the surface format; unlike Godot, it also does not check that the
        /// other arrays have one entry per vertex.
        /// </summary>
        public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays, Collections.Array<Collections.Array> blendShapes = null,
            Collections.Dictionary lods = null, ArrayFormat flags = 0)
        {
            if (arrays == null || arrays.Count != (int)ArrayType.Max)
            { GD.PushError($"AddSurfaceFromArrays: arrays must have {(int)ArrayType.Max} entries."); return; }
            if (arrays[(int)ArrayType.Vertex].Obj is not Vector3[])
            { GD.PushError("AddSurfaceFromArrays: the vertex array (Vector3[]) is required."); return; }
            Surfaces.Add(new Surface { Primitive = primitive, Arrays = CopyArrays(arrays) });
        }
    }

    /// <summary>Keeps its dimensions; one surface whose arrays are generated from them, and bounds from them.</summary>
    public class PrimitiveMesh : Mesh
    {
        public Material Material { get; set; }
        internal override List<Surface> Surfaces => new List<Surface> { new Surface { Primitive = PrimitiveType.Triangles, Arrays = Build(), Material = Material } };
        internal override void SetMaterial(int surfIdx, Material material) { if (surfIdx == 0) Material = material; else base.SetMaterial(surfIdx, material); }
        public Collections.Array GetMeshArrays() => Build();
        internal virtual Collections.Array Build() => new Builder().Arrays();

        // A (cols+1)×(rows+1) vertex grid over u, v in [0, 1], two triangles per cell.
        internal sealed class Builder
        {
            readonly List<Vector3> _v = new(), _n = new();
            readonly List<Vector2> _uv = new();
            readonly List<int> _i = new();
            public Builder Grid(int cols, int rows, Func<float, float, (Vector3 p, Vector3 n)> f)
            {
                int b = _v.Count;
                for (int r = 0; r <= rows; r++)
                    for (int c = 0; c <= cols; c++)
                    {
                        float u = (float)c / cols, v = (float)r / rows;
                        var (p, n) = f(u, v);
                        _v.Add(p); _n.Add(n); _uv.Add(new Vector2(u, v));
                    }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        int a = b + r * (cols + 1) + c, d = a + cols + 1;
                        _i.AddRange(new[] { a, a + 1, d, a + 1, d + 1, d });
                    }
                return this;
            }
            /// <summary>
            /// Only the vertex, normal, UV and index slots are filled, so these meshes have no
            /// tangent array, whereas Godot's primitive meshes also generate tangents.
            /// </summary>
            public Collections.Array Arrays()
            {
                var a = new Collections.Array();
                a.Resize((int)ArrayType.Max);
                a[(int)ArrayType.Vertex] = _v.ToArray();
                a[(int)ArrayType.Normal] = _n.ToArray();
                a[(int)ArrayType.TexUV] = _uv.ToArray();
                a[(int)ArrayType.Index] = _i.ToArray();
                return a;
            }
        }
    }

    public class BoxMesh : PrimitiveMesh
    {
        public BoxMesh() { }
        public Vector3 Size { get; set; } = Vector3.One;
        internal override Aabb Bounds() => new Aabb(-Size / 2, Size);
        internal override Collections.Array Build()
        {
            var b = new Builder();
            Vector3 h = Size / 2;
            foreach (Vector3 n in new[] { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Back, Vector3.Forward })
            {
                Vector3 t1 = n.Y != 0 ? Vector3.Right : Vector3.Up.Cross(n), t2 = n.Cross(t1);
                b.Grid(1, 1, (u, v) => (n * h + t1 * h * (2 * u - 1) + t2 * h * (2 * v - 1), n));
            }
            return b.Arrays();
        }
    }

    public class PlaneMesh : PrimitiveMesh
    {
        public PlaneMesh() { }
        public Vector2 Size { get; set; } = new Vector2(2, 2);
        public int SubdivideWidth { get; set; }
        public int SubdivideDepth { get; set; }
        internal override Aabb Bounds() => new Aabb(new Vector3(-Size.X / 2, 0, -Size.Y / 2), new Vector3(Size.X, 0, Size.Y));
        internal override Collections.Array Build() => new Builder()
            .Grid(SubdivideWidth + 1, SubdivideDepth + 1, (u, v) => (new Vector3((u - 0.5f) * Size.X, 0, (v - 0.5f) * Size.Y), Vector3.Up)).Arrays();
    }

    public class SphereMesh : PrimitiveMesh
    {
        public SphereMesh() { }
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 1f;
        public int RadialSegments { get; set; } = 64;
        public int Rings { get; set; } = 32;
        internal override Aabb Bounds() => new Aabb(new Vector3(-Radius, -Height / 2, -Radius), new Vector3(2 * Radius, Height, 2 * Radius));
        internal override Collections.Array Build() => new Builder().Grid(Math.Max(RadialSegments, 3), Math.Max(Rings, 1) + 1, (u, v) =>
        {
            float a = u * Mathf.Tau, t = v * Mathf.Pi, s = MathF.Sin(t);
            var n = new Vector3(s * MathF.Sin(a), MathF.Cos(t), s * MathF.Cos(a));
            return (new Vector3(n.X * Radius, n.Y * Height / 2, n.Z * Radius), n);
        }).Arrays();
    }

    public class CylinderMesh : PrimitiveMesh
    {
        public CylinderMesh() { }
        public float TopRadius { get; set; } = 0.5f;
        public float BottomRadius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
        public int RadialSegments { get; set; } = 64;
        public int Rings { get; set; } = 4;
        internal override Aabb Bounds()
        {
            float r = Math.Max(TopRadius, BottomRadius);
            return new Aabb(new Vector3(-r, -Height / 2, -r), new Vector3(2 * r, Height, 2 * r));
        }
        internal override Collections.Array Build()
        {
            int seg = Math.Max(RadialSegments, 3);
            float slope = (BottomRadius - TopRadius) / Height;
            return new Builder()
                .Grid(seg, Rings + 1, (u, v) =>
                {
                    float a = u * Mathf.Tau, r = Mathf.Lerp(TopRadius, BottomRadius, v);
                    var d = new Vector3(MathF.Sin(a), 0, MathF.Cos(a));
                    return (d * r + Vector3.Up * (Height / 2 - v * Height), (d + Vector3.Up * slope).Normalized());
                })
                .Grid(seg, 1, (u, v) => (new Vector3(MathF.Sin(u * Mathf.Tau), 0, MathF.Cos(u * Mathf.Tau)) * TopRadius * v + Vector3.Up * (Height / 2), Vector3.Up))
                .Grid(seg, 1, (u, v) => (new Vector3(MathF.Sin(-u * Mathf.Tau), 0, MathF.Cos(-u * Mathf.Tau)) * BottomRadius * v + Vector3.Down * (Height / 2), Vector3.Down))
                .Arrays();
        }
    }

    /// <summary>Collects vertices with the normal, UV and colour last set, and indices; Commit adds them as an ArrayMesh surface.</summary>
    public class SurfaceTool : GodotObject
    {
        private readonly List<Vector3> _v = new(), _n = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<Color> _c = new();
        private readonly List<int> _i = new();
        private Vector3? _normal;
        private Vector2? _uvNow;
        private Color? _color;
        private Material _material;
        private Mesh.PrimitiveType _primitive;
        private bool _begun;

        public SurfaceTool() { }

        public void Begin(Mesh.PrimitiveType primitive)
        {
            _v.Clear(); _n.Clear(); _uv.Clear(); _c.Clear(); _i.Clear();
            _normal = null; _uvNow = null; _color = null; _material = null;
            _primitive = primitive; _begun = true;
        }
        public void SetNormal(Vector3 normal) => _normal = normal;
        public void SetUV(Vector2 uV) => _uvNow = uV;
        public void SetColor(Color color) => _color = color;
        public void SetMaterial(Material material) => _material = material;
        public void AddVertex(Vector3 vertex)
        {
            if (!_begun) { GD.PushError("SurfaceTool.AddVertex: call Begin first."); return; }
            _v.Add(vertex); _n.Add(_normal ?? Vector3.Zero); _uv.Add(_uvNow ?? Vector2.Zero); _c.Add(_color ?? Colors.White);
        }
        public void AddIndex(int index)
        {
            if (!_begun) { GD.PushError("SurfaceTool.AddIndex: call Begin first."); return; }
            _i.Add(index);
        }

        public ArrayMesh Commit(ArrayMesh existing, uint flags) => Commit(existing, (ulong)flags);
        /// <summary>
        /// flags is ignored here, while Godot passes it on as the surface's format and compression
        /// flags.
        /// </summary>
        public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
        {
            ArrayMesh mesh = existing ?? new ArrayMesh();
            if (!_begun || _v.Count == 0) { GD.PushError("SurfaceTool.Commit: no vertices."); return mesh; }
            var a = new Collections.Array();
            a.Resize((int)Mesh.ArrayType.Max);
            a[(int)Mesh.ArrayType.Vertex] = _v.ToArray();
            if (_normal != null) a[(int)Mesh.ArrayType.Normal] = _n.ToArray();
            if (_uvNow != null) a[(int)Mesh.ArrayType.TexUV] = _uv.ToArray();
            if (_color != null) a[(int)Mesh.ArrayType.Color] = _c.ToArray();
            if (_i.Count > 0) a[(int)Mesh.ArrayType.Index] = _i.ToArray();
            mesh.AddSurfaceFromArrays(_primitive, a);
            if (_material != null) mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, _material);
            return mesh;
        }
    }

    /// <summary>Keeps its instances' transforms, colours and custom data.</summary>
    public class MultiMesh : Resource
    {
        public enum TransformFormatEnum : long { Transform2D, Transform3D }
        private Transform3D[] _xf = System.Array.Empty<Transform3D>();
        private Color[] _colors = System.Array.Empty<Color>(), _custom = System.Array.Empty<Color>();
        private TransformFormatEnum _format;
        private bool _useColors, _useCustom;

        public MultiMesh() { }
        public Mesh Mesh { get; set; }
        public Aabb CustomAabb { get; set; }
        public int VisibleInstanceCount { get; set; } = -1;
        public TransformFormatEnum TransformFormat { get => _format; set { if (Unlocked("TransformFormat")) _format = value; } }
        public bool UseColors { get => _useColors; set { if (Unlocked("UseColors")) _useColors = value; } }
        public bool UseCustomData { get => _useCustom; set { if (Unlocked("UseCustomData")) _useCustom = value; } }
        /// <summary>Setting it reallocates the instances (all reset).</summary>
        public int InstanceCount
        {
            get => _xf.Length;
            set
            {
                int n = Math.Max(0, value);
                _xf = Enumerable.Repeat(Transform3D.Identity, n).ToArray();
                _colors = Enumerable.Repeat(Colors.White, n).ToArray();
                _custom = new Color[n];
            }
        }

        private bool Unlocked(string what)
        {
            if (_xf.Length == 0) return true;
            GD.PushError($"MultiMesh.{what}: instance count must be 0 to change it.");
            return false;
        }
        private bool Ok(int i, bool enabled, string what)
        {
            if (i < 0 || i >= _xf.Length) { GD.PushError($"MultiMesh: instance {i} out of range ({_xf.Length})."); return false; }
            if (!enabled) GD.PushError($"MultiMesh: {what} is off.");
            return enabled;
        }

        public void SetInstanceTransform(int instance, Transform3D transform) { if (Ok(instance, _format == TransformFormatEnum.Transform3D, "the 3D transform format")) _xf[instance] = transform; }
        public Transform3D GetInstanceTransform(int instance) => Ok(instance, true, "") ? _xf[instance] : default;
        public void SetInstanceColor(int instance, Color color) { if (Ok(instance, _useColors, "UseColors")) _colors[instance] = color; }
        public Color GetInstanceColor(int instance) => Ok(instance, _useColors, "UseColors") ? _colors[instance] : default;
        public void SetInstanceCustomData(int instance, Color customData) { if (Ok(instance, _useCustom, "UseCustomData")) _custom[instance] = customData; }
        public Color GetInstanceCustomData(int instance) => Ok(instance, _useCustom, "UseCustomData") ? _custom[instance] : default;
    }

    public class Material : Resource
    {
    }

    public class BaseMaterial3D : Material
    {
        public enum TransparencyEnum : long { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass, Max }
        public enum ShadingModeEnum : long { Unshaded, PerPixel, PerVertex, Max }
        public enum CullModeEnum : long { Back, Front, Disabled }
        public enum TextureFilterEnum : long { Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic, Max }
        public enum BillboardModeEnum : long { Disabled, Enabled, FixedY, Particles }
        internal BaseMaterial3D() { }
        public Color AlbedoColor { get; set; } = Colors.White;
        public Texture2D AlbedoTexture { get; set; }
        public TransparencyEnum Transparency { get; set; }
        public float AlphaScissorThreshold { get; set; } = 0.5f;
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
        public CullModeEnum CullMode { get; set; }
        public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
        public Color Emission { get; set; } = new Color(0, 0, 0);
        public bool VertexColorUseAsAlbedo { get; set; }
    }

    public class StandardMaterial3D : BaseMaterial3D
    {
        public StandardMaterial3D() { }
    }

    /// <summary>Keeps the shader code as text; uniforms are read from it.</summary>
    public class Shader : Resource
    {
        public Shader() { }
        public string Code { get; set; } = "";

        /// <summary>One dictionary (name, type, hint, hint_string, usage) per "uniform" declaration in Code; groups are not listed.</summary>
        public Collections.Array GetShaderUniformList(bool getGroups = false)
        {
            var list = new Collections.Array();
            string code = Regex.Replace(Code ?? "", @"//[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(code, @"(?<!\w)(?:global\s+|instance\s+)?uniform\s+(?:(?:lowp|mediump|highp)\s+)?(\w+)\s+(\w+)\s*(?:\[[^\]]*\])?\s*(:[^=;]*)?"))
            {
                string t = m.Groups[1].Value, hint = m.Groups[3].Value;
                Variant.Type vt = t switch
                {
                    "bool" => Variant.Type.Bool, "int" or "uint" => Variant.Type.Int, "float" => Variant.Type.Float,
                    "vec2" => Variant.Type.Vector2, "vec3" => hint.Contains("source_color") ? Variant.Type.Color : Variant.Type.Vector3,
                    "vec4" => hint.Contains("source_color") ? Variant.Type.Color : Variant.Type.Vector4,
                    "mat4" => Variant.Type.Projection, "mat3" => Variant.Type.Basis,
                    _ => t.StartsWith("sampler") ? Variant.Type.Object : Variant.Type.Nil,
                };
                list.Add(new Collections.Dictionary
                {
                    { "name", m.Groups[2].Value }, { "type", (long)vt }, { "hint", 0 }, { "hint_string", hint.TrimStart(':').Trim() }, { "usage", 4102 },
                });
            }
            return list;
        }
    }

    /// <summary>Keeps its parameters by name (GetShaderParameter of an unset one is Nil).</summary>
    public class ShaderMaterial : Material
    {
        private readonly Dictionary<string, Variant> _params = new Dictionary<string, Variant>();
        public ShaderMaterial() { }
        public Shader Shader { get; set; }
        public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
        public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out Variant v) ? v : default;
    }

    public class PackedScene : Resource
    {
        public enum GenEditState : long { Disabled, Instance, Main, MainInherited }
        private Node _template;
        public PackedScene() { }
        /// <summary>Keeps a copy of path and the descendants it owns.</summary>
        public Error Pack(Node path)
        {
            if (path == null) return Error.InvalidParameter;
            _template = path.Copy(path, null);
            return Error.Ok;
        }
        /// <summary>A new copy of the packed nodes (owned by the new root); null when nothing was packed.</summary>
        public Node Instantiate(GenEditState editState = GenEditState.Disabled) => _template?.Copy(_template, null);
        public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
    }

    public class GltfState : Resource
    {
        public GltfState() { }
    }

    /// <summary>No glTF importer in the stand-in: loading fails.</summary>
    public class GltfDocument : Resource
    {
        public GltfDocument() { }
        public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "") =>
            File.Exists(ProjectSettings.GlobalizePath(path)) ? Error.Failed : Error.FileNotFound;
        /// <summary>
        /// This stub always gives null here, whereas Godot builds a node tree from the state that
        /// AppendFromFile filled.
        /// </summary>
        public Node GenerateScene(GltfState state, float bakeFps = 30f, bool trimming = false, bool removeImmutableTracks = true) => null;
    }
}
