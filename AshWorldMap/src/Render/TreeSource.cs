using System;
using System.Collections.Generic;
using Godot;

namespace AshWorldMap.Render
{
    /// <summary>
    /// One-file procedural asset builders. Each asset is returned as a list of
    /// mesh/material pairs: alpha-test cutout materials for foliage cards and opaque
    /// materials for wood, rock and bone. All materials shade themselves with a fixed
    /// sun/ambient term instead of relying on scene lights.
    /// </summary>
    internal static class TreeSource
    {
        // Foliage/bark cutout shader: the fragment discards alpha holes and shades with
        // a hand-made sun term from the surface normal.
        private const string SrcShader = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_prepass_alpha;
uniform sampler2D albedo : source_color, filter_linear_mipmap;
uniform float scissor = 0.4;
uniform vec3 tint = vec3(1.0);
uniform vec3 sun_dir = vec3(0.42, 0.72, 0.55);
uniform float ambient = 0.5;
uniform float sun = 0.62;
uniform float use_tex = 1.0;
varying vec3 v_wn;
void vertex() { v_wn = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz); }
void fragment() {
    vec4 c = (use_tex > 0.5) ? texture(albedo, UV) : vec4(1.0);
    if (c.a < scissor) discard;
    float ndl = max(dot(normalize(v_wn), normalize(sun_dir)), 0.0);
    float shade = ambient + sun * (0.35 + 0.65 * ndl);   // wrapped so the shaded side isn't black
    ALBEDO = c.rgb * tint * shade;
    ALPHA = 1.0;
}
";
        // Triplanar shader for rock massifs: world-space, UV-free projection per axis,
        // weighted by the normal, shaded with the same hand-made sun term.
        private const string PropShader = @"
shader_type spatial;
render_mode unshaded, cull_back;
uniform sampler2D tex : source_color, filter_linear_mipmap;
uniform vec3 tint = vec3(1.0);
uniform float tscale = 2.2;
uniform vec3 sun_dir = vec3(0.42, 0.72, 0.55);
uniform float ambient = 0.40;
uniform float sun = 0.48;
varying vec3 v_wpos;
varying vec3 v_wn;
void vertex() { v_wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz; v_wn = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz); }
void fragment() {
    vec3 n = normalize(v_wn);
    vec3 an = abs(n); an /= (an.x + an.y + an.z);
    vec3 p = v_wpos * tscale;
    vec3 col = texture(tex, p.yz).rgb * an.x + texture(tex, p.xz).rgb * an.y + texture(tex, p.xy).rgb * an.z;
    float ndl = max(dot(n, normalize(sun_dir)), 0.0);
    ALBEDO = col * tint * (ambient + sun * (0.4 + 0.6 * ndl));
}
";

        /// <summary>
        /// Untextured variant of the cutout shader: use_tex is 0 so every fragment gets alpha 1 and
        /// a scissor of 0 never discards, which makes the material fully opaque.
        /// </summary>
        public static ShaderMaterial SolidLit(Color tint)
            => Mat(null, tint, 0f);


        public static ShaderMaterial PropTexLit(Texture2D tex, Color tint, float tscale = 2.2f)
        {
            // Without a texture the triplanar shader would sample nothing, so this falls back to a
            // flat lit colour of the same tint.
            if (tex == null) return SolidLit(tint);
            var m = new ShaderMaterial { Shader = new Shader { Code = PropShader } };
            m.SetShaderParameter("tex", tex);
            m.SetShaderParameter("tint", new Vector3(tint.R, tint.G, tint.B));
            // tscale multiplies world position, so 2.2 repeats the texture 2.2 times per world
            // unit on each axis.
            m.SetShaderParameter("tscale", tscale);
            return m;
        }

        /// <summary>
        /// Every call compiles its own Shader and material instance, so per-asset tint and scissor
        /// never leak into other assets.
        /// </summary>
        private static ShaderMaterial Mat(Texture2D tex, Color tint, float scissor)
        {
            var m = new ShaderMaterial { Shader = new Shader { Code = SrcShader } };
            if (tex != null) m.SetShaderParameter("albedo", tex);
            // The shader reads the albedo sampler only when use_tex is above 0.5, so passing 1 or
            // 0 here selects the branch.
            m.SetShaderParameter("use_tex", tex != null ? 1f : 0f);
            m.SetShaderParameter("scissor", scissor);
            m.SetShaderParameter("tint", new Vector3(tint.R, tint.G, tint.B));
            return m;
        }

        /// <summary>Broad-crown tree: tapered trunk (wood material) + a spherical cluster of
        /// leaf cards (foliage material). `flatTop` squashes the canopy (acacia).</summary>
        public static List<(Mesh mesh, Material mat)> Broadleaf(
            Texture2D? leaf, Color foliageTint, Color barkTint, int seed,
            float height = 1f, bool flatTop = false)
        {
            var rng = new Random(seed);
            var outp = new List<(Mesh, Material)>();
            // Acacia trunks run higher (0.72h against 0.55h) because the flat crown sits at 0.82h
            // instead of 0.66h.
            float trunkH = flatTop ? height * 0.72f : height * 0.55f;
            // The trunk tapers from 0.045h to 0.022h radius. With height 1 the base is twice as
            // wide as the top.
            outp.Add((Trunk(trunkH, height * 0.045f, height * 0.022f, 8), Mat(null, barkTint, 0f)));

            Vector3 crownC = flatTop ? new Vector3(0, height * 0.82f, 0) : new Vector3(0, height * 0.66f, 0);
            Vector3 crownR = flatTop
                ? new Vector3(height * 0.74f, height * 0.16f, height * 0.74f)
                : new Vector3(height * 0.5f, height * 0.42f, height * 0.5f);
            float cardSize = height * 0.40f;
            const int cards = 24;
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            for (int i = 0; i < cards; i++)
            {
                var dir = RandDir(rng, lift: 0.35f);
                // Cards land between 55% and 100% of the crown radius, which leaves a hollow core
                // and keeps the canopy surface dense.
                float r = 0.55f + (float)rng.NextDouble() * 0.45f;
                Vector3 pos = crownC + new Vector3(dir.X * crownR.X, dir.Y * crownR.Y, dir.Z * crownR.Z) * r;
                // Dividing by the crown radii maps the ellipsoid back to a unit sphere before
                // normalizing, so a squashed acacia crown still gets sphere-like shading normals.
                Vector3 shade = ((pos - crownC) / crownR).Normalized();   // lit = up-ish
                float size = cardSize * (0.7f + (float)rng.NextDouble() * 0.6f);
                AddCard(st, pos, dir, shade, size, (float)(rng.NextDouble() * Math.PI * 2));
            }
            // A scissor of 0.4 discards texels with alpha below 0.4, cutting the leaf outline out
            // of each card.
            outp.Add((st.Commit(), Mat(leaf, foliageTint, 0.4f)));
            return outp;
        }

        /// <summary>Multi-stem shrub: `clump` short straight stems, each carrying its own
        /// small cluster of leaf cards, so the top-down read is a blobby canopy around the
        /// stems' base.</summary>
        public static List<(Mesh mesh, Material mat)> Bush(Texture2D? leaf, Color foliageTint, int seed,
            float height = 1f, int cards = 12, int clump = 3)
        {
            var rng = new Random(seed);
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            var sticks = new SurfaceTool();
            sticks.Begin(Mesh.PrimitiveType.Triangles);
            for (int k = 0; k < clump; k++)
            {
                // Stem 0 is always full height at the centre. The others range from 0.7 to 1.05 of
                // the height and sit 0.24 to 0.44 of the height out from it.
                float sh = k == 0 ? height : height * (0.7f + (float)rng.NextDouble() * 0.35f);
                float a0 = (float)(rng.NextDouble() * Math.PI * 2);
                float rad = k == 0 ? 0f : height * (0.24f + (float)rng.NextDouble() * 0.2f);
                // No base root flare: straight stems keep the cluster read.
                var hz = new Vector3(Mathf.Cos(a0) * rad, 0f, Mathf.Sin(a0) * rad);
                // The stem is only 0.16 of its clump height, so it mostly stays hidden inside the
                // 0.42-high cluster centred above it.
                AppendTrunk(sticks, hz, sh * 0.16f, sh * 0.035f, sh * 0.02f, 6);
                Vector3 center = hz + new Vector3(0, sh * 0.42f, 0);
                var crown = new Vector3(sh * 0.54f, sh * 0.38f, sh * 0.54f);
                float size = sh * 0.42f;
                for (int i = 0; i < cards; i++)
                {
                    var dir = RandDir(rng, lift: 0.25f);
                    // With clump stems each carrying cards leaf cards, the foliage mesh holds
                    // clump × cards quads. The defaults give 36.
                    float r = 0.5f + (float)rng.NextDouble() * 0.5f;
                    Vector3 pos = center + new Vector3(dir.X * crown.X, dir.Y * crown.Y, dir.Z * crown.Z) * r;
                    Vector3 shade = ((pos - center) / crown).Normalized();
                    float s = size * (0.75f + (float)rng.NextDouble() * 0.5f);
                    AddCard(st, pos, dir, shade, s, (float)(rng.NextDouble() * Math.PI * 2));
                }
            }
            // All stems share one mesh, all leaves another.
            return new List<(Mesh, Material)>
            {
                (sticks.Commit(), Mat(null, new Color(0.30f, 0.24f, 0.17f, 1), 0f)),
                (st.Commit(), Mat(leaf, foliageTint, 0.4f)),
            };
        }

        /// <summary>Conifer: a straight trunk runs the full height and a cone of leaf-card
        /// whorls tapers around it, topped by a column of crest cards.</summary>
        public static List<(Mesh mesh, Material mat)> Conifer(Texture2D? needle, Color foliageTint,
            Color barkTint, int seed, float height = 1f)
        {
            var rng = new Random(seed);
            var outp = new List<(Mesh, Material)>();
            // Straight, tapering pole carrying the whorls.
            outp.Add((Trunk(height, height * 0.03f, height * 0.006f, 7), Mat(null, barkTint, 0f)));
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            const int whorls = 13;
            for (int w = 0; w < whorls; w++)
            {
                // whorls must stay above 1, otherwise this divides by zero.
                float t = (float)w / (whorls - 1);                  // 0 bottom → 1 top
                float y = Mathf.Lerp(height * 0.14f, height * 0.98f, t);
                float maxR = Mathf.Lerp(height * 0.36f, height * 0.02f, t);
                // Lerp from 12 down to 5 branches, floored at 6, so the top whorls keep 6 branches
                // and the crown never thins to a gap.
                int branches = Math.Max(6, (int)Mathf.Lerp(12f, 5f, t));
                float baseA = (float)(rng.NextDouble() * Math.PI * 2);
                for (int bIdx = 0; bIdx < branches; bIdx++)
                {
                    // Branches are evenly spaced from a random start angle, with up to ±0.15 rad
                    // of jitter so whorls don't line up vertically.
                    float a = baseA + bIdx * Mathf.Tau / branches + (float)(rng.NextDouble() - 0.5) * 0.30f;
                    float reach = maxR * (0.8f + (float)rng.NextDouble() * 0.35f);
                    var radial = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    Vector3 pos = new Vector3(radial.X * reach, y, radial.Z * reach);
                    Vector3 face = (radial - new Vector3(0, 0.45f, 0)).Normalized();  // card tilts outward and down
                    float s = height * Mathf.Lerp(0.42f, 0.16f, t) * (0.85f + (float)rng.NextDouble() * 0.45f);
                    // The shading normal points outward and up (y 0.6) even though the card faces
                    // down, so the underside of a drooping branch still reads lit.
                    AddCard(st, pos, face, (radial + new Vector3(0, 0.6f, 0)).Normalized(), s,
                        (float)(rng.NextDouble() - 0.5) * 0.6f);
                }
            }
            // Crest cards stacked along the trunk from 0.30h to 0.9h.
            for (int c = 0; c < 6; c++)
            {
                // c/5 runs from 0 to 1 across the six crest cards, so they span exactly 0.30h to
                // 0.9h.
                Vector3 p = new Vector3(0, Mathf.Lerp(height * 0.30f, height * 0.9f, c / 5f), 0);
                float ha = (float)(rng.NextDouble() * Math.PI * 2);
                AddCard(st, p, new Vector3(Mathf.Cos(ha), 0.1f, Mathf.Sin(ha)).Normalized(), Vector3.Up, height * Mathf.Lerp(0.34f, 0.18f, c / 5f), (float)(rng.NextDouble() * Math.PI * 2));
            }
            outp.Add((st.Commit(), Mat(needle, foliageTint, 0.4f)));
            return outp;
        }

        /// <summary>Rock massif: a low-poly sphere with jittered radii, flattened on Y
        /// (`squash`) and widened on X (`stretchX`), textured triplanar.</summary>
        public static List<(Mesh mesh, Material mat)> Rock(Texture2D tex, Color tint, int seed,
            float squash = 0.68f, float tscale = 2.6f, float stretchX = 1f)
        {
            var rng = new Random(seed);
            // Low-poly irregular radius field: few rings and segments so the mass reads
            // as chamfered facets rather than a smooth blob.
            const int rings = 6, segs = 9;
            var verts = new Vector3[rings + 1, segs + 1];
            var rad = new float[rings + 1, segs + 1];
            for (int i = 0; i <= rings; i++)
                for (int j = 0; j < segs; j++)
                    rad[i, j] = 0.68f + (float)rng.NextDouble() * 0.6f;
            // The seam column copies column 0 so the ring closes without a crack.
            for (int i = 0; i <= rings; i++) rad[i, segs] = rad[i, 0];
            var poleHi = rad[0, 0]; var poleLo = rad[rings, 0];
            // Each pole row collapses to a single radius. Otherwise the top and bottom vertices,
            // which share one position before scaling, would split into a star of different
            // points.
            for (int j = 0; j <= segs; j++) { rad[0, j] = poleHi; rad[rings, j] = poleLo; }
            for (int i = 0; i <= rings; i++)
            {
                float polar = Mathf.Pi * i / rings;
                for (int j = 0; j <= segs; j++)
                {
                    // The j = segs column repeats az = 0 with the copied radius, so it coincides
                    // with column 0.
                    float az = Mathf.Tau * j / segs;
                    float r = rad[i, j];
                    // stretchX widens the silhouette into a long flat mass.
                    verts[i, j] = new Vector3(
                        Mathf.Sin(polar) * Mathf.Cos(az) * stretchX,
                        Mathf.Cos(polar) * squash,
                        Mathf.Sin(polar) * Mathf.Sin(az)) * r;
                }
            }
            // The triplanar shader derives texture coordinates from world position, so the zero
            // UVs written here go unused.
            var st = new SurfaceTool();
            // Per-face flat normals: a rock massif is faceted stone, so each triangle
            // gets its own face normal and the value comes from the facet shape.
            void Tri(Vector3 p, Vector3 q, Vector3 s)
            {
                // Winding p, q, s sets the outward facet normal. The vertices go out as p, s, q,
                // clockwise seen from outside, which the engine takes as the front face.
                var n = ((q - p).Cross(s - p)).Normalized();
                st.SetNormal(n); st.SetUV(Vector2.Zero); st.AddVertex(p);
                st.SetNormal(n); st.SetUV(Vector2.Zero); st.AddVertex(s);
                st.SetNormal(n); st.SetUV(Vector2.Zero); st.AddVertex(q);
            }
            st.Begin(Mesh.PrimitiveType.Triangles);
            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < segs; j++)
                {
                    var a = verts[i, j]; var b = verts[i, j + 1];
                    var c = verts[i + 1, j + 1]; var d = verts[i + 1, j];
                    // Triangles that touch a pole ring come out degenerate, with zero area and a
                    // NaN-free zero normal from Normalized. They add no visible surface.
                    Tri(a, b, c); Tri(a, c, d);
                }
            }
            return new List<(Mesh, Material)> { (st.Commit(), tex != null ? PropTexLit(tex, tint, tscale) : SolidLit(tint)) };
        }

        /// <summary>Composite fossil prop: a spine running along X from hips to neck, a row
        /// of curved ray fins rising from the back and sweeping to both sides, rounded rear
        /// and shoulder masses, a skull with a jaw wedge and side bones, and four
        /// backward-kneed legs.</summary>
        public static List<(Mesh mesh, Material mat)> Skeleton(Color bone, int seed)
        {
            var st = new SurfaceTool();
            const int seg = 7;
            // dz is ±1 for the side. It pushes knee and foot outward by 0.22 and 0.32 in z.
            void Leg(Vector3 hip, float dz)
            {
                // Knee bends backward (-x).
                var kneeLeg = hip + new Vector3(-0.05f, -0.16f, dz * 0.22f);
                var footLeg = hip + new Vector3(0.05f, -0.30f, dz * 0.32f);
                AddTube(st, hip, kneeLeg, 0.050f, 0.035f, 6);
                AddTube(st, kneeLeg, footLeg, 0.035f, 0.025f, 6);
            }
            st.Begin(Mesh.PrimitiveType.Triangles);
            // Spine: hips → shoulders → neck base.
            var hips = new Vector3(-0.72f, 0.1f, 0f);
            var shoulders = new Vector3(-0.15f, 0.24f, 0f);
            var neckBase = new Vector3(0.42f, 0.16f, 0f);
            AddTube(st, hips, shoulders, 0.055f, 0.06f, seg);
            AddTube(st, shoulders, neckBase, 0.06f, 0.05f, seg);
            // Ray-fin dorsal: curved bone rays rising from the back and arcing out to
            // each side, largest near the front and tapering toward the rear.
            foreach (var (bx, hs) in new[] { (0.22f, 1.0f), (0.08f, 1.05f), (-0.06f, 1.0f), (-0.2f, 0.9f), (-0.33f, 0.75f) })
                for (int dir = -1; dir <= 1; dir += 2)
                {
                    var baseFin = new Vector3(bx, 0.18f, 0f);
                    Vector3 prev = baseFin;
                    float maxH = 0.34f * hs, maxW = 0.30f * hs;
                    for (int k = 1; k <= 6; k++)
                    {
                        float t2 = k / 6f;
                        // Rays sweep 2.6 rad (about 149°), so each fin rises and then curls back
                        // down toward its own side.
                        float ang = t2 * 2.6f;
                        var curRay = baseFin + new Vector3(0, maxH * Mathf.Sin(ang), dir * maxW * (1 - Mathf.Cos(ang)));
                        // The end radius uses t2 + 1/6, one step ahead of the start. This keeps
                        // the taper continuous from segment to segment: the next segment's start
                        // equals this segment's end.
                        AddTube(st, prev, curRay, 0.048f * (1.1f - 0.4f * t2), 0.048f * (1.1f - 0.4f * (t2 + 1f / 6)), 6, caps: false);
                        prev = curRay;
                    }
                }
            AddSphere(st, new Vector3(-0.62f, 0.14f, 0), 0.12f, 0.9f, 5, seg);          // rounded rear mass
            AddSphere(st, new Vector3(0.34f, 0.18f, 0f), 0.10f, 0.9f, 5, seg);        // rounded shoulder block
            // Rounded skull past the neck with a downturned jaw wedge and side bones.
            var headBase = new Vector3(0.66f, 0.2f, 0f);
            AddSphere(st, headBase, 0.15f, 0.85f, 6, 8);
            AddTube(st, headBase, headBase + new Vector3(0.16f, -0.03f, 0f), 0.08f, 0.05f, 6);   // downturned jaw wedge
            for (int sd = -1; sd <= 1; sd += 2)
            {
                // These side bones rise above and behind the skull (positive y, negative x), on
                // the left for sd = -1 and on the right for sd = 1.
                var jawHang = headBase + new Vector3(-0.02f, 0.12f, sd * 0.08f);
                var jawBend = headBase + new Vector3(-0.2f, 0.2f, sd * 0.16f);
                var jawTip = headBase + new Vector3(-0.34f, 0.1f, sd * 0.12f);
                AddTube(st, jawHang, jawBend, 0.045f, 0.035f, 5);
                AddTube(st, jawBend, jawTip, 0.035f, 0.02f, 5);
            }
            // Legs hang nearly straight under the torso rather than splaying wide.
            Leg(new Vector3(-0.58f, 0.1f, 0.06f), 1f);
            Leg(new Vector3(-0.58f, 0.1f, -0.06f), -1f);
            Leg(new Vector3(0.30f, 0.12f, 0.06f), 1f);
            Leg(new Vector3(0.30f, 0.12f, -0.06f), -1f);
            return new List<(Mesh, Material)> { (st.Commit(), SolidLit(bone)) };
        }

        // ---------------------------------------------------------- builders

        // Rounded tube between two points (shaded continuous fossil bone, not a
        // blocky log) — radius may differ at the ends (sloped bone).
        private static void AddTube(SurfaceTool st, Vector3 a, Vector3 b, float ra, float rb, int seg, bool caps = true)
        {
            // Zero-length tubes are skipped because the direction would not normalize.
            var d = (b - a); float len = d.Length(); if (len < 1e-5f) return; d /= len;
            // A direction almost parallel to up would give a near-zero cross product, so X serves
            // as the reference axis instead.
            var up = Mathf.Abs(d.Dot(Vector3.Up)) > 0.9f ? Vector3.Right : Vector3.Up;
            var u = d.Cross(up).Normalized(); var v = d.Cross(u).Normalized();
            var ring = new Vector3[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                float t = i * Mathf.Tau / seg;
                ring[i] = u * Mathf.Cos(t) + v * Mathf.Sin(t);
            }
            for (int i = 0; i < seg; i++)
            {
                var p0 = a + ring[i] * ra; var p1 = a + ring[i + 1] * ra;
                var q0 = b + ring[i] * rb; var q1 = b + ring[i + 1] * rb;
                void V(Vector3 r, Vector3 n) { st.SetNormal(n); st.SetUV(Vector2.Zero); st.AddVertex(r); }
                V(p0, ring[i]); V(p1, ring[i + 1]); V(q1, ring[i + 1]);
                // The side normals are the unscaled ring directions, so a tube with ra ≠ rb shades
                // as a cylinder and does not account for the slope.
                V(p0, ring[i]); V(q1, ring[i + 1]); V(q0, ring[i]);
            }
            if (caps)
            {
                for (int i = 0; i < seg; i++)
                {
                    void V2(Vector3 r, Vector3 n) { st.SetNormal(n); st.SetUV(Vector2.Zero); st.AddVertex(r); }
                    // The start cap winds opposite to the end cap so both face outward along -d
                    // and +d.
                    V2(a, -d); V2(a + ring[i + 1] * ra, -d); V2(a + ring[i] * ra, -d);
                    V2(b, d); V2(b + ring[i] * rb, d); V2(b + ring[i + 1] * rb, d);
                }
            }
        }

        // Ellipsoidal shell (skull, rear and shoulder masses) with smooth normals.
        private static void AddSphere(SurfaceTool st, Vector3 c, float r, float squashY, int rings, int seg)
        {
            // Per-vertex smooth normals corrected for the squashY distortion, so the
            // shell reads as sealed continuous bone.
            void V(Vector3 p, Vector3 n) { st.SetNormal(n); st.SetUV(Vector2.Zero); st.AddVertex(p); }
            var pos = new Vector3[rings + 1, seg + 1];
            var nrm = new Vector3[rings + 1, seg + 1];
            for (int i = 0; i <= rings; i++)
            {
                float p = Mathf.Pi * i / rings;
                for (int j = 0; j <= seg; j++)
                {
                    float az = Mathf.Tau * j / seg;
                    var s = new Vector3(Mathf.Sin(p) * Mathf.Cos(az), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Sin(az));
                    pos[i, j] = c + new Vector3(s.X * r, s.Y * r * squashY, s.Z * r);
                    // The normal of the squashed ellipsoid divides y by squashY. At 0.9 the y
                    // component grows by about 11%. The 0.01 floor avoids dividing by zero.
                    nrm[i, j] = new Vector3(s.X, s.Y / Mathf.Max(squashY, 0.01f), s.Z).Normalized();
                }
            }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < seg; j++)
                {
                    V(pos[i, j], nrm[i, j]); V(pos[i, j + 1], nrm[i, j + 1]); V(pos[i + 1, j + 1], nrm[i + 1, j + 1]);
                    V(pos[i, j], nrm[i, j]); V(pos[i + 1, j + 1], nrm[i + 1, j + 1]); V(pos[i + 1, j], nrm[i + 1, j]);
                }
        }

        // Foliage card: shaded normal given explicitly so both sides light coherently
        // instead of backfacing.
        private static void AddCard(SurfaceTool st, Vector3 p, Vector3 faceDir, Vector3 shadeN, float size, float roll)
        {
            void V(Vector3 v, float ux, float uy) { st.SetNormal(shadeN); st.SetUV(new Vector2(ux, uy)); st.AddVertex(v); }
            // A zero face direction falls back to Forward so the basis below stays defined.
            var f = faceDir.LengthSquared() < 1e-6f ? Vector3.Forward : faceDir.Normalized();
            var ref_ = Mathf.Abs(f.Dot(Vector3.Up)) > 0.9f ? Vector3.Right : Vector3.Up;
            var right = f.Cross(ref_).Normalized();
            var up = right.Cross(f).Normalized();
            // roll rotates the quad inside its own plane, which varies the leaf silhouette without
            // changing the card's facing.
            float c = Mathf.Cos(roll), n = Mathf.Sin(roll);
            var r1 = right * c + up * n;
            var u1 = up * c - right * n;
            float h = size * 0.5f;
            var p00 = p - r1 * h - u1 * h;
            var p10 = p + r1 * h - u1 * h;
            var p11 = p + r1 * h + u1 * h;
            var p01 = p - r1 * h + u1 * h;
            // V = 1 sits at the bottom edge to follow the image orientation, so the texture
            // appears upright before roll is applied.
            V(p00, 0, 1); V(p10, 1, 1); V(p11, 1, 0);
            V(p00, 0, 1); V(p11, 1, 0); V(p01, 0, 0);
        }

        private static Mesh Trunk(float h, float rBot, float rTop, int seg)
        {
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            AppendTrunk(st, Vector3.Zero, h, rBot, rTop, seg);
            return st.Commit();
        }

        private static void AppendTrunk(SurfaceTool st, Vector3 o, float h, float rBot, float rTop, int seg)
        {
            void V(Vector3 v, Vector3 nn, float ux, float uy) { st.SetNormal(nn); st.SetUV(new Vector2(ux, uy)); st.AddVertex(v); }
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.Tau / seg, a1 = (i + 1) * Mathf.Tau / seg;
                var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                var b0 = o + d0 * rBot; var b1 = o + d1 * rBot;
                // The side normals are horizontal, so taper is ignored in the shading. There are
                // no caps: the ends are open.
                var t0 = o + d0 * rTop + Vector3.Up * h; var t1 = o + d1 * rTop + Vector3.Up * h;
                V(b0, d0, 0, 1); V(b1, d1, 1, 1); V(t1, d1, 1, 0);
                V(b0, d0, 0, 1); V(t1, d1, 1, 0); V(t0, d0, 0, 0);
            }
        }

        private static Vector3 RandDir(Random rng, float lift)
        {
            // Uniform direction on the unit sphere, nudged upward by `lift`.
            double a = rng.NextDouble() * Math.PI * 2;
            // Choosing y uniformly in [-1, 1] together with a uniform angle gives a uniform
            // distribution on the sphere (Archimedes' hat-box).
            double y = rng.NextDouble() * 2 - 1;
            double rr = Math.Sqrt(Math.Max(0, 1 - y * y));
            var d = new Vector3((float)(Math.Cos(a) * rr), (float)y, (float)(Math.Sin(a) * rr));
            // The lift is added after sampling and the result renormalized, so lift 0.35 biases
            // cards toward the top of the crown, and negative y can still occur.
            d.Y = Mathf.Clamp(d.Y + lift, -1f, 1f);
            return d.Normalized();
        }
    }
}
