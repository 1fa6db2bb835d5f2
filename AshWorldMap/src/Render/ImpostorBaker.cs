using System;
using System.IO;
using System.Collections.Generic;
using Godot;

namespace AshWorldMap.Render;

/// <summary>
/// Octahedral impostor baker: a PRIVATE SubViewport world with an ORTHOGONAL camera renders the source parts from
/// grid x grid hemi-octahedral directions, one tile per aim, and blits each tile into a CPU-side RGBA8 atlas. The
/// finished atlas becomes an unshaded billboard card. A shipped read-only or a writable cached atlas skips the bake.
/// </summary>
public sealed class ImpostorBaker
{
    /// <summary>
    /// Minimal unshaded card that samples an ALREADY-BAKED octahedral atlas. It BILINEAR-blends the 4 nearest
    /// octahedral views of the camera direction (instead of snapping to the one nearest tile) so the card doesn't
    /// visibly POP as the orbit turns it; colour is alpha-weighted so transparent neighbours don't dark-fringe.
    /// Optional distance fades (`fade_near`/`fade_far`, `hero_fade_near`/`hero_fade_far`, off by default) dither the
    /// card in or out with camera distance.
    /// </summary>
    private const string ShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_prepass_alpha;
uniform sampler2D atlas : source_color, filter_linear;
uniform int grid = 8;
// Flora LOD cross-fade (off by default → building impostor, selected by the streamer, is unaffected). When
// fade_far > fade_near the card DITHER-fades IN as the camera pulls back, mirroring the real mesh fading OUT.
uniform float fade_near = 0.0;
uniform float fade_far = 0.0;
// HERO GATE fade (INVERSE of the above): when hero_fade_far > hero_fade_near the card is solid for camdist < near and
// DITHER-fades OUT to nothing by camdist > far. Set only on hero-tree/prop cards so the coarse hero-visibility gate
// (a hard node on/off at zoom-out) doesn't POP whole forests in/out. Default 0/0 → the guard below skips it entirely
// (smoothstep is never evaluated at equal args), so every non-hero impostor is untouched.
uniform float hero_fade_near = 0.0;
uniform float hero_fade_far = 0.0;
varying vec3 v_local;     // dir TO camera in the instance's LOCAL frame → correct octahedral tile on a globe
varying float v_camdist;

void vertex() {
    vec3 wpos = MODEL_MATRIX[3].xyz;
    vec3 toCam = CAMERA_POSITION_WORLD - wpos;
    v_camdist = length(toCam);
    vec3 d = (v_camdist > 1e-5) ? toCam / v_camdist : vec3(0.0, 0.0, 1.0);
    // instance axes (per-instance basis): X=right, Y=UP (radial on the globe / world-up on the flat bench), Z=fwd.
    vec3 right0 = normalize(MODEL_MATRIX[0].xyz);
    vec3 up0    = normalize(MODEL_MATRIX[1].xyz);
    vec3 fwd0   = normalize(MODEL_MATRIX[2].xyz);
    v_local = vec3(dot(d, right0), dot(d, up0), dot(d, fwd0));   // octahedral select in the tree's own frame
    float sx = length(MODEL_MATRIX[0].xyz);
    float sy = length(MODEL_MATRIX[1].xyz);
    // BILLBOARD around the instance up: stand along up0 (so it stays planted/upright on the planet, no tilt or spin),
    // yaw to face the camera. Guard the degenerate case (camera directly overhead) by falling back to fwd0.
    vec3 horiz = toCam - up0 * dot(toCam, up0);
    vec3 fwd = (length(horiz) > 1e-4) ? normalize(horiz) : fwd0;
    vec3 right = normalize(cross(up0, fwd));
    vec3 worldPos = wpos + right * (VERTEX.x * sx) + up0 * (VERTEX.y * sy);
    POSITION = PROJECTION_MATRIX * VIEW_MATRIX * vec4(worldPos, 1.0);
}

vec2 dir_to_hemioct(vec3 d) {
    d.y = max(d.y, 0.0001);
    d /= (abs(d.x) + abs(d.y) + abs(d.z));
    return vec2(d.x + d.z, d.x - d.z) * 0.5 + 0.5;
}

// ordered 4x4 Bayer dither in [0,1) — stable per screen pixel, no temporal shimmer
float dither4(vec2 fc) {
    int x = int(mod(fc.x, 4.0));
    int y = int(mod(fc.y, 4.0));
    int i = y * 4 + x;
    float m[16] = float[16](0.0,8.0,2.0,10.0, 12.0,4.0,14.0,6.0, 3.0,11.0,1.0,9.0, 15.0,7.0,13.0,5.0);
    return (m[i] + 0.5) / 16.0;
}

// sample one octahedral tile (clamped to the valid grid) at the card's within-tile UV
vec4 imp_tile(vec2 tile, vec2 uv) {
    tile = clamp(tile, vec2(0.0), vec2(float(grid) - 1.0));
    // HALF-TEXEL INSET (computed from the real atlas size, not hard-coded): keep the within-tile UV off the tile
    // boundary so filter_linear can't bleed a neighbouring tile into this one — that cross-tile bleed shows as a faint
    // bright RECTANGLE around bright subjects (the bone skeleton, snow rock, ice shard). Interior UVs are unchanged.
    float ht = 0.5 * float(grid) / float(textureSize(atlas, 0).x);
    uv = clamp(uv, vec2(ht), vec2(1.0 - ht));
    return texture(atlas, (tile + uv) / float(grid));
}

void fragment() {
    if (fade_far > fade_near) {
        float vis = smoothstep(fade_near, fade_far, v_camdist);   // 0 near → 1 far: card appears with distance
        if (vis < dither4(FRAGCOORD.xy)) discard;
    }
    if (hero_fade_far > hero_fade_near) {
        float hvis = 1.0 - smoothstep(hero_fade_near, hero_fade_far, v_camdist);   // 1 near → 0 far: card fades OUT past the gate
        if (hvis < dither4(FRAGCOORD.xy)) discard;
    }
    vec2 oct = clamp(dir_to_hemioct(v_local), 0.0, 0.99999);
    // BILINEAR blend across the 4 nearest octahedral view-tiles so the card doesn't hard-POP (snap to a different baked
    // view / flip brightness) as the camera turns. Colour is alpha-weighted so transparent neighbours don't dark-fringe.
    vec2 gp = oct * float(grid) - 0.5;
    vec2 b = floor(gp);
    vec2 f = gp - b;
    float w00 = (1.0 - f.x) * (1.0 - f.y), w10 = f.x * (1.0 - f.y), w01 = (1.0 - f.x) * f.y, w11 = f.x * f.y;
    vec4 t00 = imp_tile(b + vec2(0.0, 0.0), UV), t10 = imp_tile(b + vec2(1.0, 0.0), UV);
    vec4 t01 = imp_tile(b + vec2(0.0, 1.0), UV), t11 = imp_tile(b + vec2(1.0, 1.0), UV);
    float a = t00.a * w00 + t10.a * w10 + t01.a * w01 + t11.a * w11;
    if (a < 0.35) discard;
    vec3 col = (t00.rgb * t00.a * w00 + t10.rgb * t10.a * w10 + t01.rgb * t01.a * w01 + t11.rgb * t11.a * w11) / max(a, 1e-4);
    ALBEDO = col;
    ALPHA = 1.0;
}
";


    // Atlas + packing config. Per-tile pixel size is fixed; the ortho frame is sized to the source AABB.
    private readonly int _grid;          // e.g. 8 -> 8x8 = 64 view tiles
    private readonly int _tilePx;

    private SubViewport _sv;
    private Camera3D _cam;
    private Image _atlas;                // accumulates tiles on the CPU
    private Aabb _aabb;
    /// <summary>
    /// _t is the tile index, _sub the phase within one aim (0 = aim next, 1 = read back), _n = grid
    /// squared.
    /// </summary>
    private int _t, _sub, _n; private bool _started, _done, _failed, _primed, _loadedReadOnly;              // tile cursor + readbacks + done
    public bool Done => _done;
    public bool Failed => _failed;
    public Mesh Card { get; private set; }   // built from the read-only cache first (no bake), else the finished bake
    public int Progress => _t;            // tiles captured so far (progress bar)
    public int Total => _n;               // total tiles

    /// <summary>Writable cache path for the encoded atlas; empty = don't cache. Set BEFORE Begin().</summary>
    public string CachePath { get; set; }
    /// <summary>Optional read-only cache checked before the writable CachePath. Reads only; a hit is never exported.</summary>
    public string ReadOnlyCachePath { get; set; }

    /// <summary>
    /// _n is fixed here, so Progress/Total run 0..grid*grid; 8 gives 64 tiles of 96 px, a 768 px
    /// atlas.
    /// </summary>
    public ImpostorBaker(int grid = 8, int tilePx = 96)
    { _grid = grid; _tilePx = tilePx; _n = grid * grid; }

    /// <summary>Begin baking the impostor for a SINGLE source mesh (placed at identity). Convenience over Begin(List).</summary>
    public void Begin(Mesh source, Node host)
    {
        Begin(new List<(Mesh, Material)> { (source, null) }, host);
    }

    /// <summary>Begin baking the impostor for a set of meshes + their prepared materials, all placed at identity.
    /// Call Pump() each frame until Done, then read <see cref="Card"/>.</summary>
    public void Begin(List<(Mesh Mesh, Material Material)> parts, Node host)
    {
        // identity-placed convenience → the Transform3D[] overload.
        var placed = new List<(Mesh, Material, Transform3D)>();
        foreach (var (m, mat) in parts) placed.Add((m, mat, Transform3D.Identity));
        Begin(placed, host);
    }

    /// <summary>Begin baking the impostor for an arbitrarily PLACED multi-part outline — each part's mesh+material at its
    /// OWN Transform. Call Pump() each frame until Done, then read <see cref="Card"/>.</summary>
    public void Begin(List<(Mesh Mesh, Material Material, Transform3D Placement)> parts, Node host)
    {
        try
        {
            // One tile-sized viewport; each view is rendered separately and copied into the CPU
            // atlas.
            _sv = new SubViewport { Size = new Vector2I(_tilePx, _tilePx) };
            _sv.OwnWorld3D = true;                          // private world = no scene bleed
            _sv.TransparentBg = true;
            // Disabled stops continuous rendering; Pump switches it to Once for each frame it
            // needs.
            _sv.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;   // render only on demand, per tile
            host.AddChild(_sv);

            bool first = true;
            foreach (var (mesh, mat, xf) in parts)
            {
                // Null meshes are skipped, so they neither render nor widen the AABB.
                if (mesh == null) continue;
                var inst = new MeshInstance3D { Mesh = mesh, Transform = xf };   // each part at its OWN placement
                if (mat != null) inst.MaterialOverride = mat;                   // bake with the part's real draw-group material
                _sv.AddChild(inst);
                var bb = TransformAabb(xf, mesh.GetAabb());                     // part AABB in the parent space
                // The first part seeds the box so the default zero-size AABB at the origin never
                // joins the union.
                _aabb = first ? bb : _aabb.Merge(bb);                           // UNION local AABB → ORTHO sizing covers them all
                first = false;
            }
            // With no usable part there is no AABB to frame, so the bake fails before any cache
            // lookup.
            if (first) { WorldMapRenderLog.Log("impostor begin: no parts"); _failed = true; Cleanup(); return; }   // every mesh null

            // READ-ONLY CACHE FIRST: an atlas there is adopted whole — no bake. Absent / wrong size / corrupt → fall
            // through to the writable cache and then the bake.
            if (TryLoadAtlas(ReadOnlyCachePath))
            {
                // Marks the atlas as read-only sourced so FinishAtlas never writes it back to the
                // writable cache.
                _loadedReadOnly = true;
                FinishAtlas();
                WorldMapRenderLog.Log($"impostor shipped hit: {System.IO.Path.GetFileName(ReadOnlyCachePath)}");
                return;
            }

            // CACHE CHECK: a cached baked atlas for this key replaces the whole per-tile bake.
            if (TryLoadAtlas(CachePath))
            {
                FinishAtlas();
                WorldMapRenderLog.Log($"impostor cache hit: {System.IO.Path.GetFileName(CachePath)}");
                return;
            }

            // ORTHO camera, aimed explicitly per tile.
            _cam = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal };
            _sv.AddChild(_cam);
            // The atlas is square: grid*tile pixels per side, cleared to transparent so tiles that
            // never read back stay invisible.
            _atlas = Image.CreateEmpty(_grid * _tilePx, _grid * _tilePx, false, Image.Format.Rgba8);
            _atlas.Fill(new Color(0f, 0f, 0f, 0f));
            _started = true;
        }
        catch (Exception ex) { WorldMapRenderLog.Log($"impostor begin failed: {ex.Message}"); _failed = true; Cleanup(); }
    }

    /// <summary>Advance by exactly ONE render frame. A tile capture is a TWO-frame exchange: (1) aim the camera and
    /// request one SubViewport render, then return — the frame renders the aimed tile; (2) read it back and blit it
    /// into the atlas, exactly once per aim. The very first tile gets one extra render before it is read.</summary>
    public void Pump()
    {
        if (!_started || _done || _failed) return;
        try
        {
            // Phase 0 only aims and requests a render; the readback waits for the next call
            // because the render happens after this frame's processing.
            if (_sub == 0) { AimTile(_t); _sv.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; _sub = 1; return; }   // aim now; THIS frame renders it
            // The first tile renders twice before its readback.
            if (_t == 0 && !_primed) { _primed = true; _sv.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; return; }  // first tile: render again, don't read
            var img = _sv.GetTexture()?.GetImage();   // the tile aimed last frame
            // A null readback still advances the cursor, leaving that tile transparent rather than
            // stalling the bake.
            if (img != null)
            {
                if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);
                // Tiles fill row by row: t = row*grid + col, matching the layout the card shader
                // reads.
                int col = _t % _grid, row = _t / _grid;
                _atlas.BlitRect(img, new Rect2I(0, 0, _tilePx, _tilePx), new Vector2I(col * _tilePx, row * _tilePx));
            }
            _t++; _sub = 0;
            // FinishAtlas runs exactly once, on the call that captures the last tile.
            if (_t >= _n) FinishAtlas();
        }
        catch (Exception ex) { WorldMapRenderLog.Log($"impostor pump failed: {ex.Message}"); _failed = true; Cleanup(); }
    }

    /// <summary>Aim the camera at view-tile t's octahedral direction: AABB CENTER as target, ortho size from the AABB
    /// height, camera placed out along the direction, +Y up unless looking straight along it.</summary>
    private void AimTile(int t)
    {
        int col = t % _grid, row = t / _grid;
        // tile center in [0,1]^2 -> octahedral unit direction
        var oct = new Vector2((col + 0.5f) / _grid, (row + 0.5f) / _grid);
        var dir = HemiOctToDir(oct);                       // camera-to-prop direction (unit)
        var c = _aabb.Position + _aabb.Size * 0.5f;        // aim at the AABB center
        float h = _aabb.Size.Y;                            // frame by HEIGHT, with padding
        // The 1.15 frame padding must equal the card padding in BuildCard, or the card and its
        // tiles disagree in scale.
        float size = h * 1.15f;
        _cam.Size = size;
        // LookAt cannot use an up vector parallel to the view direction, so near-vertical views
        // switch to Forward.
        var up = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;
        // Distance is at least twice the AABB diagonal so the whole box stays in front of the
        // camera from every direction.
        _cam.LookAtFromPosition(c + dir * Mathf.Max(size, _aabb.Size.Length()) * 2f, c, up);
    }

    /// <summary>Decode a persisted (already-baked) atlas at `path`. Returns false (caller bakes) if the file is
    /// missing or has the wrong size; converts to RGBA8 if needed.</summary>
    private bool TryLoadAtlas(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;   // cache miss -> fresh bake
        var img = Image.LoadFromFile(path);
        // Only the width is checked; it has to equal grid*tilePx, so a cache from another grid or
        // tile size is rejected.
        if (img == null || img.GetWidth() != _grid * _tilePx) return false;   // corrupt / wrong grid·tile -> re-bake
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);
        _atlas = img;
        return true;
    }

    private void FinishAtlas()
    {
        // persist the atlas once to the writable cache (never when it came from the read-only cache).
        if (!_loadedReadOnly && !string.IsNullOrEmpty(CachePath) && !File.Exists(CachePath))
        {
            // A failed save is only logged; the card is still built from the in-memory atlas.
            try { Directory.CreateDirectory(Path.GetDirectoryName(CachePath)); _atlas.SavePng(CachePath); }
            catch (Exception e) { WorldMapRenderLog.Log($"impostor cache save failed: {e.Message}"); }
        }

        // upload the CPU-accumulated atlas -> unshaded card.
        var atlasTex = ImageTexture.CreateFromImage(_atlas);
        Card = BuildCard(atlasTex);
        // The bake viewport is freed before Done becomes true, so callers reading Card see no
        // leftover nodes.
        Cleanup();
        _done = true;
        WorldMapRenderLog.Log($"impostor bake done: {_grid}x{_grid} atlas {_atlas.GetWidth()}px");
    }

    /// <summary>Minimal unshaded upright card quad sampling the atlas through the card shader; cull_disabled covers
    /// the back side.</summary>
    private Mesh BuildCard(Texture2D atlas)
    {
        float hz = _aabb.Size.Y;        // upright card sized from the AABB HEIGHT
        float hw = hz * 1.15f;          // with 1.15x padding
        // The card is 1.15 times the height and centred on the AABB mid-height, extending 7.5% of
        // the height below the base and above the top.
        float y0 = hz * 0.5f - hw * 0.5f, y1 = hz * 0.5f + hw * 0.5f, hx = hw * 0.5f;
        var st = new SurfaceTool();
        // The normal faces +Z for every vertex; the unshaded, cull-disabled shader makes it mostly
        // cosmetic.
        void V(float x, float y, float u, float vv) { st.SetUV(new Vector2(u, vv)); st.SetNormal(Vector3.Back); st.AddVertex(new Vector3(x, y, 0f)); }
        st.Begin(Mesh.PrimitiveType.Triangles);
        // V runs 1 at the bottom to 0 at the top, matching the image row order of the baked tiles.
        V(-hx, y0, 0f, 1f); V(hx, y0, 1f, 1f); V(hx, y1, 1f, 0f);
        V(-hx, y0, 0f, 1f); V(hx, y1, 1f, 0f); V(-hx, y1, 0f, 0f);
        var sh = new Shader { Code = ShaderCode };
        var mat = new ShaderMaterial { Shader = sh };
        mat.SetShaderParameter("atlas", atlas);
        mat.SetShaderParameter("grid", _grid);
        st.SetMaterial(mat);
        return st.Commit(null, 0);
    }

    private void Cleanup()
    { if (_sv != null && GodotObject.IsInstanceValid(_sv)) _sv.QueueFree(); _sv = null; _cam = null; }

    /// <summary>AABB of a part's mesh AABB after its placement transform (ortho sizing covers every part's true extent).</summary>
    private static Aabb TransformAabb(Transform3D xf, Aabb a)
    {
        // Starting from a zero-size box at one corner and expanding by all eight transformed
        // corners; corner 0 repeats that start and changes nothing.
        var r = new Aabb(xf * a.Position, Vector3.Zero);
        for (int k = 1; k < 8; k++) r = r.Expand(xf * a.GetEndpoint(k));
        r = r.Expand(xf * a.GetEndpoint(0));
        return r;
    }

    /// <summary>Inverse of the card shader's dir_to_hemioct: octahedral [0,1]^2 -> unit direction.</summary>
    private static Vector3 HemiOctToDir(Vector2 e)
    {
        e = e * 2f - Vector2.One;                       // [-1,1]
        var q = new Vector2(e.X + e.Y, e.X - e.Y) * 0.5f;
        // Folds the [0,1]^2 square onto the upper hemisphere; the centre (0.5,0.5) maps straight
        // up.
        float y = 1f - Mathf.Abs(q.X) - Mathf.Abs(q.Y);
        return new Vector3(q.X, y, q.Y).Normalized();
    }
}

/// <summary>Render-side log channel: prefixes every message and forwards it to the world-map log.</summary>
internal static class WorldMapRenderLog
{
    public static void Log(string m) => WorldMap.Log("[render] " + m);
}
