using Godot;

namespace AshWorldMap
{
    // Frequency-separated globe rendering: the low-frequency land colour of the whole globe is baked once into a
    // single 2048x1024 equirectangular texture through an offscreen viewport. The display material then samples that
    // baked macro colour and multiplies it by the live per-pixel biome grain of the dominant biome. In mixed biome
    // belts it crossfades to the exact live all-biome blend. Toggle switches between this and the live material.
    internal static class GlobeBake
    {
        /// <summary>
        /// Active is true only while the planet shows the baked display material.
        /// </summary>
        public static bool Active;
        private const int BW = 2048, BH = 1024;

        private static SubViewport _bv;                  // the one-shot bake viewport (lives until captured)
        private static ImageTexture _tex;                // captured baked texture (bound to the display material)
        private static ShaderMaterial _displayMat;       // baked macro + live grain display material
        private static ShaderMaterial _liveMat;          // the original live material
        private static MeshInstance3D _planet;
        private static string _liveCode;                 // shader_code of the LIVE material (bake/display = transforms of it)
        /// <summary>
        /// Frames waited since the bake viewport was added.
        /// </summary>
        private static int _step;

        // ==== display: biomeRatio, inserted before vertex() ====
        // live biome grain divided by the per-layer average colour; for multi-variant biomes the two neighbouring
        // layers and their averages are blended the same way.
        private const string BiomeRatioFn =
@"vec3 biomeRatio(vec3 p, vec3 w, float start, float cnt, float sel) {
    if (cnt < 1.5) return triA(p, w, start) / max(layer_avg[clamp(int(start + 0.5), 0, 31)], vec3(0.03));
    float bnoise = clamp((vn3s(lp * var_scale + start * 7.0) - 0.5) * var_contrast + 0.5, 0.0, 1.0);
    float bs = clamp(mix(bnoise, sel, climate_follow), 0.0, 0.999) * variant_mix;
    float bf = bs * (cnt - 1.0);
    float bi0 = floor(bf);
    float bl0 = start + bi0;
    float bl1 = start + min(bi0 + 1.0, cnt - 1.0);
    vec3 bg = mix(triA(p, w, bl0), triA(p, w, bl1), bf - bi0);
    vec3 ba = mix(layer_avg[clamp(int(bl0 + 0.5), 0, 31)], layer_avg[clamp(int(bl1 + 0.5), 0, 31)], bf - bi0);
    return bg / max(ba, vec3(0.03));
}
";

        // ==== display: replace the slope line with an analytic normal ====
        // central differences of the elevation texture in the east/north directions give the normal `_na`.
        private const string AnalyticNormal =
@"    vec2 _nuv = fract(vec2(lon / 6.2831853 + 0.5, cv));
    vec2 _ndu = vec2(0.0016, 0.0), _ndv = vec2(0.0, 0.0016);
    float _nex = clamp(textureLod(elevation_tex, _nuv + _ndu, 0.0).r, 0.0, 1.0) - clamp(textureLod(elevation_tex, _nuv - _ndu, 0.0).r, 0.0, 1.0);
    float _ney = clamp(textureLod(elevation_tex, _nuv + _ndv, 0.0).r, 0.0, 1.0) - clamp(textureLod(elevation_tex, _nuv - _ndv, 0.0).r, 0.0, 1.0);
    vec3 _neast = normalize(cross(vec3(0.0, 1.0, 0.0), dn)); vec3 _nnorth = cross(dn, _neast);
    vec3 _na = normalize(dn - (_neast * _nex + _nnorth * _ney) * mtn_height * 6.0);
    float slope = 1.0 - clamp(dot(_na, dn), 0.0, 1.0);";

        // ==== bake: triPlane detile -> flat per-layer average (layer_avg) ====
        private const string TriPlaneOld =
@"vec3 triPlane(vec2 uv, float layer) {
    vec3 plain = texture(biome_arr, vec3(uv, layer)).rgb;
    if (detile_blend < 0.01) return plain;
    vec2 ddx = dFdx(uv), ddy = dFdy(uv);
    vec2 ip = floor(uv), f = fract(uv);
    vec2 u = f * f * (3.0 - 2.0 * f); u = u * u * (3.0 - 2.0 * u);   // sharpened weights -> thin blend zones
    vec3 acc = vec3(0.0);
    for (int dy = 0; dy < 2; dy++) {
        for (int dx = 0; dx < 2; dx++) {
            vec2 cell = ip + vec2(float(dx), float(dy));
            float ang = h21(cell) * 6.2831853;
            float ca = cos(ang), sa = sin(ang);
            mat2 R = mat2(vec2(ca, -sa), vec2(sa, ca));
            vec2 off = vec2(h21(cell + 19.7), h21(cell + 43.3)) * 17.0;
            vec2 uvr = R * (uv - cell) + cell + off;
            float wx = (dx == 0) ? (1.0 - u.x) : u.x;
            float wy = (dy == 0) ? (1.0 - u.y) : u.y;
            acc += textureGrad(biome_arr, vec3(uvr, layer), R * ddx, R * ddy).rgb * (wx * wy);
        }
    }
    return mix(plain, acc, detile_blend);
}";
        /// <summary>
        /// The bake draws each layer as its flat average, so the baked texture holds no grain. The
        /// display later divides the live grain by the same average, so macro x ratio restores it.
        /// For example, an average of 0.5 and a grain of 0.6 give a ratio of 1.2, and 0.5 x 1.2 =
        /// 0.6.
        /// </summary>
        private const string TriPlaneAvg =
@"vec3 triPlane(vec2 uv, float layer) { return layer_avg[clamp(int(layer + 0.5), 0, 31)]; }";

        // ==== bake: vertex() displaced sphere -> equirectangular grid mapping ====
        private const string VertOld =
@"void vertex() {
    vec3 d0 = mtnDisp(VERTEX);
    vec3 n = normalize(VERTEX);
    vec3 t = normalize(cross((abs(n.y) < 0.99) ? vec3(0.0, 1.0, 0.0) : vec3(1.0, 0.0, 0.0), n));
    vec3 bt = cross(n, t);
    float e = 0.012;
    vec3 dd1 = mtnDisp(normalize(VERTEX + t * e)) - d0;
    vec3 dd2 = mtnDisp(normalize(VERTEX + bt * e)) - d0;
    vec3 nrm = normalize(cross(dd1, dd2));
    if (dot(nrm, n) < 0.0) nrm = -nrm;
    ln = nrm; lp = d0; v_base = normalize(VERTEX); VERTEX = d0;
}";
        // The plane's UV is mapped to a latitude/longitude direction on the globe (respecting lon_off, lon_sign,
        // lat_sign and swap_xz) and written straight to clip space, with Y flipped so texture row 0 = cv 0.
        private const string VertGrid =
@"void vertex() {
    vec2 buv = UV;
    float _blat = (0.5 - buv.y) * 3.14159265 / lat_sign;
    float _bA = ((buv.x - 0.5) * 6.2831853 - lon_off * 3.14159265) / lon_sign;
    float _bcl = cos(_blat);
    vec3 _bdir = (swap_xz < 0.5) ? vec3(_bcl * cos(_bA), sin(_blat), -_bcl * sin(_bA)) : vec3(_bcl * sin(_bA), sin(_blat), _bcl * cos(_bA));
    float _be = clamp(textureLod(elevation_tex, buv, 0.0).r, 0.0, 1.0);
    lp = _bdir * (1.0 + _be * mtn_height * 0.20); v_base = _bdir;
    vec2 _bdu = vec2(0.0016, 0.0), _bdv = vec2(0.0, 0.0016);
    float _bex = clamp(textureLod(elevation_tex, buv + _bdu, 0.0).r, 0.0, 1.0) - clamp(textureLod(elevation_tex, buv - _bdu, 0.0).r, 0.0, 1.0);
    float _bey = clamp(textureLod(elevation_tex, buv + _bdv, 0.0).r, 0.0, 1.0) - clamp(textureLod(elevation_tex, buv - _bdv, 0.0).r, 0.0, 1.0);
    vec3 _beast = normalize(cross(vec3(0.0, 1.0, 0.0), _bdir)); vec3 _bnorth = cross(_bdir, _beast);
    ln = normalize(_bdir - (_beast * _bex + _bnorth * _bey) * mtn_height * 6.0);
    // flip Y: clip +Y = texture row 0, so the display (which samples by v = cv) lines up with the baked rows
    POSITION = vec4(buv.x * 2.0 - 1.0, 1.0 - buv.y * 2.0, 0.0, 1.0);
}";

        // ==== display: landc frequency separation ====
        // Replace the live all-biome land blend with baked macro x dominant-biome grain, falling back to the
        // exact live blend (with macro variation) where no single biome dominates, crossfaded by confidence.
        private const string LandcBlockOld =
@"    vec3 landc = (biome(p, w, 21.0, 3.0, polar) * wSnow      // snow: more polar -> packed/icy
                + biome(p, w, 15.0, 4.0, slope) * wRock      // rock: steeper -> scree
                + biome(p, w, 20.0, 1.0, 0.0) * wTun         // tundra (single)
                + biome(p, w, 3.0, 6.0, T) * wSand           // desert: hotter -> dunes
                + triA(pcan, w, 9.0) * wFor                  // forest CANOPY (coarser tiling -> big readable crowns)
                + biome(p, w, 10.0, 4.0, M) * wSav           // savanna: wetter -> plains
                + biome(p, w, 0.0, 3.0, M) * wGr             // grass: wetter -> lusher
                + biome(p, w, 14.0, 1.0, 0.0) * wDirt        // dirt (single)
                + biome(p, w, 30.0, 1.0, 0.0) * wBad         // badlands (single)
                + biome(p, w, 24.0, 4.0, M) * wSwa           // swamp: wetter variants
                + biome(p, w, 28.0, 1.0, 0.0) * wBea         // beach (single)
                + biome(p, w, 29.0, 1.0, 0.0) * wIce) / ws;  // ice (single)
    // SMART MATERIALS: large-scale macro variation so a biome isn't one flat uniform texture across a continent
    float mv = vn3s(lp * 0.85 + 64.0 + world_seed) - 0.5;
    landc *= 1.0 + mv * 0.5 * macro_var;                            // brightness drift over big areas
    landc.r *= 1.0 + mv * 0.14 * macro_var;                         // subtle warm/cool hue drift
    landc.b *= 1.0 - mv * 0.12 * macro_var;
    landc = clamp(landc, 0.0, 1.0);";
        /// <summary>
        /// Dominant-biome selection uses strict &gt;, so on a tie the biome tested earlier keeps
        /// the lead, and the order of the if-chain matters. A confidence of 0.667 (w0 0.6, w1 0.3)
        /// takes the live blend. Between 0.80 and 0.90 the two are crossfaded, and above 0.90 only
        /// the cheap path runs.
        /// </summary>
        private const string LandcBlockNew =
@"    // FREQUENCY SEPARATION: the macro land colour is BAKED (low-freq, with macro_var
    // folded in); the high-freq grain stays LIVE so it never blurs. The diagnostic artifact map proved the error is
    // confined to MIXED biome belts (single-biome interiors are already exact), so this uses a confidence-gated hybrid:
    // cheap macro x dominant-grain where one biome dominates, the EXACT live blend in the mixed belts, crossfaded.
    vec3 Mcol = texture(baked_macro, fract(vec2(lon / 6.2831853 + 0.5, cv))).rgb;
    float w0 = -1.0, s0 = 0.0, c0 = 1.0, e0 = 0.0;   // dominant biome (full info)
    float w1v = -1.0;                                // SECOND-highest weight (value only) for the confidence fade
    if (wGr   > w0) { w1v=w0; w0=wGr;  s0=0.0; c0=3.0; e0=M;     } else if (wGr   > w1v) w1v=wGr;
    if (wSand > w0) { w1v=w0; w0=wSand;s0=3.0; c0=6.0; e0=T;     } else if (wSand > w1v) w1v=wSand;
    if (wSav  > w0) { w1v=w0; w0=wSav; s0=10.0;c0=4.0; e0=M;     } else if (wSav  > w1v) w1v=wSav;
    if (wFor  > w0) { w1v=w0; w0=wFor; s0=9.0; c0=1.0; e0=0.0;   } else if (wFor  > w1v) w1v=wFor;
    if (wSwa  > w0) { w1v=w0; w0=wSwa; s0=24.0;c0=4.0; e0=M;     } else if (wSwa  > w1v) w1v=wSwa;
    if (wRock > w0) { w1v=w0; w0=wRock;s0=15.0;c0=4.0; e0=slope; } else if (wRock > w1v) w1v=wRock;
    if (wSnow > w0) { w1v=w0; w0=wSnow;s0=21.0;c0=3.0; e0=polar; } else if (wSnow > w1v) w1v=wSnow;
    if (wTun  > w0) { w1v=w0; w0=wTun; s0=20.0;c0=1.0; e0=0.0;   } else if (wTun  > w1v) w1v=wTun;
    if (wDirt > w0) { w1v=w0; w0=wDirt;s0=14.0;c0=1.0; e0=0.0;   } else if (wDirt > w1v) w1v=wDirt;
    if (wBad  > w0) { w1v=w0; w0=wBad; s0=30.0;c0=1.0; e0=0.0;   } else if (wBad  > w1v) w1v=wBad;
    if (wBea  > w0) { w1v=w0; w0=wBea; s0=28.0;c0=1.0; e0=0.0;   } else if (wBea  > w1v) w1v=wBea;
    if (wIce  > w0) { w1v=w0; w0=wIce; s0=29.0;c0=1.0; e0=0.0;   } else if (wIce  > w1v) w1v=wIce;
    // CONFIDENCE-GATED HYBRID: where one biome clearly dominates (most of the surface), the cheap macro x dominant-grain
    // reconstruction is EXACT, so use it. In the thin MIXED belts (where the diagnostic showed the divergence — live
    // blends several biome textures + a constant dirt term that the single grain drops), fall back to the EXACT live
    // all-biome blend, smoothly crossfaded by confidence. Exact where it matters, seam-free, and the expensive path
    // only runs on the minority of mixed pixels.
    float conf = w0 / (w0 + max(w1v, 0.0) + 1e-5);
    vec3 cheap = clamp(Mcol * biomeRatio((s0 == 9.0) ? pcan : p, w, s0, c0, e0), 0.0, 1.0);   // forest grain at the live canopy tiling
    float mv = vn3s(lp * 0.85 + 64.0 + world_seed) - 0.5;   // still read by the live dry-ground warmth after this block
    vec3 landc;
    if (conf > 0.90) {
        landc = cheap;                                  // one biome dominates -> cheap is exact
    } else {
        vec3 lv = (biome(p, w, 21.0, 3.0, polar) * wSnow
                 + biome(p, w, 15.0, 4.0, slope) * wRock
                 + biome(p, w, 20.0, 1.0, 0.0) * wTun
                 + biome(p, w, 3.0, 6.0, T) * wSand
                 + triA(pcan, w, 9.0) * wFor
                 + biome(p, w, 10.0, 4.0, M) * wSav
                 + biome(p, w, 0.0, 3.0, M) * wGr
                 + biome(p, w, 14.0, 1.0, 0.0) * wDirt
                 + biome(p, w, 30.0, 1.0, 0.0) * wBad
                 + biome(p, w, 24.0, 4.0, M) * wSwa
                 + biome(p, w, 28.0, 1.0, 0.0) * wBea
                 + biome(p, w, 29.0, 1.0, 0.0) * wIce) / ws;   // the EXACT live blend (mixed belts only)
        float mvh = vn3s(lp * 0.85 + 64.0 + world_seed) - 0.5;
        lv *= 1.0 + mvh * 0.5 * macro_var; lv.r *= 1.0 + mvh * 0.14 * macro_var; lv.b *= 1.0 - mvh * 0.12 * macro_var;
        lv = clamp(lv, 0.0, 1.0);
        landc = mix(lv, cheap, smoothstep(0.80, 0.90, conf));
    }";

        // ====================================================================== lifecycle

        public static void Toggle(SubViewport sv, ShaderMaterial liveMat, MeshInstance3D planet, string liveCode)
        {
            if (planet == null || liveMat == null) return;
            // A second Toggle always returns to the live material, and the baked texture and
            // display material are kept for the next switch.
            if (Active)
            {
                planet.MaterialOverride = liveMat;
                Active = false; Status = "live";
                return;
            }
            // Reusing the baked result assumes the live uniforms and biome averages have not
            // changed since the bake. Call Reset to force a fresh bake.
            if (_displayMat != null && _tex != null)
            {
                // already baked: re-apply the display material immediately (no re-capture)
                _liveMat = liveMat; _planet = planet;
                planet.MaterialOverride = _displayMat;
                Active = true; Status = $"macro {BW}x{BH}+live grain";
                return;
            }
            // The display material is swapped in later, by Pump, once the capture has been read.
            StartBake(sv, liveMat, planet, liveCode);
        }

        private static void StartBake(SubViewport sv, ShaderMaterial liveMat, MeshInstance3D planet, string liveCode)
        {
            // A second Toggle while a bake is pending does nothing, because _bv stays non-null
            // until Pump frees it.
            if (_bv != null) return; // bake already in flight
            try
            {
                _liveMat = liveMat; _planet = planet; _liveCode = liveCode;
                var bakeMat = new ShaderMaterial { Shader = new Shader { Code = BakeShader(liveCode) } };
                // Every uniform of the live material is copied across, so the bake sees the same
                // seed, scales and textures. Entries without a "name" are skipped.
                foreach (var u in liveMat.Shader.GetShaderUniformList(false))
                {
                    var d = u.AsGodotDictionary();
                    if (!d.ContainsKey("name")) continue;
                    string nm = d["name"].AsString();
                    bakeMat.SetShaderParameter(nm, liveMat.GetShaderParameter(nm));
                }
                // debug_mode is forced to 0 so that a diagnostic view in the live material is
                // never baked in or displayed.
                bakeMat.SetShaderParameter("debug_mode", 0f);
                SetLayerAvg(bakeMat);

                _bv = new SubViewport { Size = new Vector2I(BW, BH) };
                // With its own world, the bake plane and camera never appear in the main scene,
                // and the main planet never draws into the bake.
                _bv.OwnWorld3D = true;
                _bv.TransparentBg = false;
                // The viewport renders a single frame, which is all Pump reads back.
                _bv.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
                // The camera only has to exist. The bake vertex shader writes POSITION directly,
                // so the camera's placement does not affect the result.
                _bv.AddChild(new Camera3D { Current = true, Position = new Vector3(0, 0, 2f) });
                // a subdivided plane; the bake vertex shader maps its UVs onto the globe and writes clip space directly
                var mi = new MeshInstance3D {
                    Mesh = new PlaneMesh { Size = new Vector2(2f, 2f), SubdivideWidth = BH, SubdivideDepth = 512 },
                    MaterialOverride = bakeMat,
                    ExtraCullMargin = 1e6f
                };
                _bv.AddChild(mi);

                sv.AddChild(_bv);
                _step = 0; Status = "baking macro…";
                WorldMap.Log($"globe bake: started macro {BW}x{BH}");
            }
            catch (System.Exception ex)
            {
                WorldMap.Log("globe bake start FAILED: " + ex.Message);
                Status = "bake failed (see log)";
                // _bv is only set once the viewport has been created, so an earlier throw leaves
                // nothing to free.
                _bv?.QueueFree(); _bv = null;
            }
        }

        public static void Pump()
        {
            if (_bv == null) return;
            // Pump must be called once per frame. The first two calls only count up, and the image
            // is read on the third.
            if (_step < 2) { _step++; return; } // give the bake viewport a couple of frames to render before reading
            try
            {
                var img = _bv.GetTexture()?.GetImage();
                if (img != null)
                {
                    // The image is converted to Rgba8 before mipmaps are built, so the display
                    // texture always has one known format.
                    if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);
                    // Mipmaps are built here so the display sampler's mipmap and anisotropic
                    // filtering has levels to use.
                    img.GenerateMipmaps();
                    _tex = ImageTexture.CreateFromImage(img);
                    BuildDisplay();
                    // Reset during a bake nulls _bv, so Pump never gets here. The null check
                    // covers a capture that finishes without a planet.
                    if (_planet != null) { _planet.MaterialOverride = _displayMat; Active = true; }
                    Status = $"macro {BW}x{BH}+live grain";
                    WorldMap.Log($"globe bake: captured macro + displaying freq-separated planet");
                }
                else { Status = "bake failed (null image)"; WorldMap.Log("globe bake: null image"); }
            }
            catch (System.Exception ex) { Status = "bake failed: " + ex.Message; WorldMap.Log("globe bake capture err: " + ex.Message); }
            // The viewport is freed on success and on failure alike. After a failure _tex stays
            // null, so the next Toggle starts a fresh bake instead of reusing the result.
            _bv.QueueFree(); _bv = null; // one-shot, freed
        }

        private static void BuildDisplay()
        {
            _displayMat = new ShaderMaterial { Shader = new Shader { Code = DisplayShader(_liveCode) } };
            foreach (var u in _liveMat.Shader.GetShaderUniformList(false))
            {
                var d = u.AsGodotDictionary();
                if (!d.ContainsKey("name")) continue;
                string nm = d["name"].AsString();
                _displayMat.SetShaderParameter(nm, _liveMat.GetShaderParameter(nm));
            }
            _displayMat.SetShaderParameter("debug_mode", 0f);
            // The baked texture is bound after the uniforms are copied, since baked_macro is not a
            // uniform of the live shader.
            _displayMat.SetShaderParameter("baked_macro", _tex);
            SetLayerAvg(_displayMat);
        }

        private static void SetLayerAvg(ShaderMaterial m)
        {
            var arr = new Godot.Collections.Array();
            // The same averages go to the bake and the display materials. If they differ, macro x
            // ratio no longer reproduces the live colour.
            foreach (Vector3 v in WorldMap3DUI.BiomeAvg) arr.Add(v);
            m.SetShaderParameter("layer_avg", arr);
        }

        /// <summary>
        /// Reset frees the pending viewport and forgets the bake, so the next Toggle bakes again.
        /// It does not touch the planet's current material.
        /// </summary>
        public static void Reset()
        {
            _bv?.QueueFree(); _bv = null;
            _tex = null; _displayMat = null;
            _planet = null; _liveMat = null; _liveCode = null;
            Active = false; _step = 0; Status = "live";
        }

        public static string Status = "live";

        // ======================================================================= shader transforms

        // BAKE material = shader_code of the LIVE material with five literal patches.
        private static string BakeShader(string live)
        {
            string code = live;
            // The plane is drawn whatever its facing. The Y-flipped clip mapping can reverse
            // triangle winding, and back-face culling would then drop the whole bake.
            code = Rep(code, "render_mode unshaded, cull_back;", "render_mode unshaded, cull_disabled;");
            // layer_avg is declared just before the lp varying, so it exists before the patched
            // triPlane refers to it.
            code = Rep(code, "varying vec3 lp;", "uniform vec3 layer_avg[32];\nvarying vec3 lp;");
            code = Rep(code, TriPlaneOld, TriPlaneAvg);
            code = Rep(code, VertOld, VertGrid);
            // bake ONLY the low-freq land macro; ocean/water/shading stay live. It replaces the LAST ALBEDO write (the
            // colour grade), so the water mix and the grade never reach the baked texture.
            code = Rep(code,
                "    ALBEDO = clamp((ALBEDO - 0.5) * 1.08 + 0.5, 0.0, 2.0);           // +8% contrast",
                "    ALBEDO = landc;   // FREQ-SEP: bake the low-freq land macro only; ocean/water/shading stay live");
            return code;
        }

        // DISPLAY material: baked macro colour x live biome grain, with elevation and normal taken from the
        // elevation texture.
        private static string DisplayShader(string live)
        {
            string code = live;
            code = Rep(code, "varying vec3 lp;",
                @"uniform sampler2D baked_macro : source_color, filter_linear_mipmap_anisotropic;
uniform vec3 layer_avg[32];
varying vec3 lp;");
            code = Rep(code, "void vertex() {",
                BiomeRatioFn + "void vertex() {");
            // Elevation comes from the same texture the bake used rather than from the vertex
            // radius, so display and baked rows agree. fract wraps the longitude seam. / 0.8 is the live (r - 1.0) / 0.16
            // at the bake radius r = 1 + e * mtn_height * 0.20 (VertGrid).
            code = Rep(code, "    float elev = clamp((r - 1.0) / 0.16, 0.0, 1.0);",
                "    float elev = clamp(textureLod(elevation_tex, fract(vec2(lon / 6.2831853 + 0.5, cv)), 0.0).r * mtn_height / 0.8, 0.0, 1.0);");
            // slope and lighting use the analytic normal `_na` instead of the interpolated ln (slope) and the live N (ndl)
            code = Rep(code, "    float slope = 1.0 - clamp(dot(normalize(ln), dn), 0.0, 1.0);", AnalyticNormal);
            code = Rep(code, "        float ndl = clamp(dot(N, normalize(light_dir)), 0.0, 1.0);",
                "        float ndl = clamp(dot(_na, normalize(light_dir)), 0.0, 1.0);");
            code = Rep(code, LandcBlockOld, LandcBlockNew);
            return code;
        }

        /// <summary>
        /// Only the first occurrence of the anchor is replaced. A missing anchor throws, so a live
        /// shader whose text differs by even one character makes the bake or display build fail
        /// instead of quietly producing a half-patched shader.
        /// </summary>
        private static string Rep(string s, string a, string b)
        {
            int i = s.IndexOf(a, System.StringComparison.Ordinal);
            // The message shows at most the first 48 characters of the anchor, enough to tell
            // which patch failed without dumping a whole block into the log.
            if (i < 0) throw new System.Exception("bake: anchor not found: '" + a.Substring(0, System.Math.Min(48, a.Length)) + "'");
            return s.Substring(0, i) + b + s.Substring(i + a.Length);
        }
    }
}
