using Godot;

namespace AshWorldMap;

/// <summary>
/// Billboarded 3D-in-2D terrain: upright, camera-facing quads whose "up" is the instance's own
/// (radial) up axis, textured with 2D art and alpha-scissored by a shared shader.
/// </summary>
internal static class Billboard
{
    /// <summary>Upright xy rectangle, origin at the base center, sized by the given height and width.</summary>
    public static Mesh Quad(float height, float width)
    {
        // The origin sits at the base centre, so the quad spans from -hw to +hw across and from 0
        // up to height.
        float hw = width * 0.5f;
        var a = new Godot.Collections.Array();
        a.Resize((int)Mesh.ArrayType.Max);
        a[(int)Mesh.ArrayType.Vertex]  = new Vector3[] { new(-hw, 0f, 0f), new(hw, 0f, 0f), new(hw, height, 0f), new(-hw, height, 0f) };
        a[(int)Mesh.ArrayType.Normal]  = new Vector3[] { Vector3.Back, Vector3.Back, Vector3.Back, Vector3.Back };
        // V is flipped (1 at the base, 0 at the top) so the texture's top row lands at the top of
        // the quad.
        a[(int)Mesh.ArrayType.TexUV]   = new Vector2[] { new(0, 1), new(1, 1), new(1, 0), new(0, 0) };
        a[(int)Mesh.ArrayType.Index]   = new int[] { 0, 1, 2, 0, 2, 3 };
        var m = new ArrayMesh();
        m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, a);
        return m;
    }

    /// <summary>
    /// The shader rebuilds each vertex from the instance's position, its scale axes and the camera,
    /// so the mesh's own orientation is ignored. Only VERTEX.x and VERTEX.y are used.
    /// </summary>
    private const string BbShader = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_opaque;
uniform sampler2D albedo : source_color, filter_linear_mipmap;
uniform float scissor = 0.35;
uniform vec3 tint = vec3(1.0);
uniform float sway = 0.0;
void vertex() {
    vec3 pos = MODEL_MATRIX[3].xyz;                       // instance world position (base of the tree)
    float sx = length(MODEL_MATRIX[0].xyz);
    float sy = length(MODEL_MATRIX[1].xyz);
    vec3 up = normalize(MODEL_MATRIX[1].xyz);             // radial-up (instance oriented to the surface normal)
    vec3 toCam = CAMERA_POSITION_WORLD - pos;
    vec3 right = cross(up, toCam);
    if (length(right) < 0.0001) right = MODEL_MATRIX[0].xyz;   // camera straight overhead -> keep a stable axis
    right = normalize(right);
    float s = sin(TIME * 0.7 + (pos.x + pos.z) * 0.3) * sway * max(VERTEX.y, 0.0);   // gentle canopy sway
    vec3 wpos = pos + right * (VERTEX.x * sx + s) + up * (VERTEX.y * sy);
    POSITION = PROJECTION_MATRIX * (VIEW_MATRIX * vec4(wpos, 1.0));
}
void fragment() {
    vec4 c = texture(albedo, UV);
    if (c.a < scissor) discard;
    ALBEDO = c.rgb * tint;
}
";

    /// <summary>Shared alpha-scissored billboard material with a color tint and an optional sway amount.</summary>
    public static ShaderMaterial Mat(Texture2D tex, Color tint, float sway = 0.03f)
    {
        // Each call compiles a new Shader and material, so callers that want a shared material
        // must cache the result.
        var m = new ShaderMaterial { Shader = new Godot.Shader { Code = BbShader } };
        m.SetShaderParameter("albedo", tex);
        // This matches the shader's default of 0.35. Texels with alpha below it are discarded.
        m.SetShaderParameter("scissor", 0.35f);
        // Alpha is dropped because the shader's tint is a vec3.
        m.SetShaderParameter("tint", new Vector3(tint.R, tint.G, tint.B));
        m.SetShaderParameter("sway", sway);
        return m;
    }
}
