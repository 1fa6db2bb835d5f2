/*
 * Builds a diagnostic variant of the globe's live shader by splicing text into its source, then
 * puts it on the planet mesh as a material override to show one of nine channels. Show compiles
 * the variant once, copies every live uniform plus the biome averages into it, saves the mesh's
 * previous override on the first switch from off, and sets diag_mode. Off puts the saved override
 * back and clears the state. Reset also drops the cached material. The injected fragment branch
 * finds the two strongest biome weights, rebuilds the baked macro-times-grain colour and writes
 * the chosen channel to ALBEDO.
 */
using System;
using Godot;

namespace AshWorldMap;

/// <summary>DIAGNOSTIC - visualizes the globe's reconstruction path channels on the sphere so a WRONG
/// band/region is attributable to a cause instead of guessed at from one screenshot.
///
/// The diagnostic is a variant shader with a `diag_mode` branch at the END of fragment(): it re-derives the surface
/// inputs (duplicated helpers + the analytic per-pixel normal) and recomputes the biome blend INDEPENDENTLY, so the
/// reference/baked/diff maps are honest. Reference (live) = triA per biome / that biome's own average; baked path =
/// macro * grain faded by boundary confidence.</summary>
static class GlobeDiag
{
    /// <summary>
    /// Show saves _restore only while Mode is 0, so switching channels while active never
    /// overwrites the saved original with our own material.
    /// </summary>
    public static int Mode; // 0 = off, 1..9 channel
    /// <summary>
    /// Cached variant; uniform values are copied from the live material only when this is built, so
    /// a later change to a live parameter needs Reset to show up here.
    /// </summary>
    static ShaderMaterial _mat;
    static Material _restore;
    /// <summary>
    /// This is the mesh that actually received our override; Off prefers it over its argument.
    /// </summary>
    static MeshInstance3D _planet;
    /// <summary>
    /// Sent as diff_amp, so a deviation of 0.02 shows as 0.24 brightness in channels 4 and 5.
    /// </summary>
    const float DiffAmp = 12f;

    public static bool Active => Mode > 0;
    /// <summary>
    /// Indexing Names with Mode stays in range because Show accepts only channels 1..9.
    /// </summary>
    public static string Status => Mode == 0 ? "off" : $"channel [{Mode}/9]  {Names[Mode]}";
    // What the CURRENT colors measure, per channel.
    public static string Legend(int ch) => (ch >= 0 && ch < Legends.Length) ? Legends[ch] : "";
    /// <summary>
    /// The index is the diag_mode value, so the order must match the branch order at the end of
    /// DiagBlock.
    /// </summary>
    static readonly string[] Names =
    {
        "off",
        "dominant biome (hue)",
        "biome count (overlap)",
        "confidence w0/(w0+w1)",
        "grain-ratio dev x12",
        "ARTIFACT |baked-live| x12",
        "macro (inline)",
        "grain ratio",
        "baked reconstruction",
        "live blend (reference)"
    };
    static readonly string[] Legends =
    {
        "",
        "each hue = the dominant biome here; hue CHANGES trace where selection switches",
        "brighter = more biomes overlap (boundary/blend zones); dark = single biome",
        "bright = one biome clearly dominates; dark bands = ties (boundaries) where seams form",
        "mid-grey = grain matches its average; tint = grain/avg strays from 1 (brightness-band cause)",
        "the artifact map: |baked - live| x12. ANY visible structure here is reconstruction error",
        "the baked low-freq macro colour alone (should be perfectly smooth)",
        "the raw dominant-biome grain/average (the high-freq detail we add back)",
        "the baked path exactly as shipped (macro x faded grain)",
        "the live all-biome blend = the ideal reference the baked path tries to match"
    };

    public static void Show(int channel, SubViewport sv, ShaderMaterial liveMat, MeshInstance3D planet, string liveCode)
    {
        // A rejected call leaves Mode, the override and the cache untouched.
        if (planet == null || liveMat == null || channel < 1 || channel > 9) return;
        try
        {
            // If DiagShader throws on a missing anchor, _mat is never assigned, so the next Show
            // tries the build again.
            if (_mat == null)
            {
                _mat = new ShaderMaterial { Shader = new Shader { Code = DiagShader(liveCode) } };
                // Copying each uniform by name makes the variant render from the same textures and
                // settings as the live material; entries without a "name" key are skipped.
                foreach (var u in liveMat.Shader.GetShaderUniformList())
                {
                    var d = u.AsGodotDictionary();
                    if (!d.ContainsKey("name")) continue;
                    string n = d["name"].AsString();
                    _mat.SetShaderParameter(n, liveMat.GetShaderParameter(n));
                }
                _mat.SetShaderParameter("debug_mode", 0f);
                _mat.SetShaderParameter("diff_amp", DiffAmp);
                // Element N of the injected layer_avg[32] uniform receives BiomeAvg entry N, which
                // is the layer index the shader helpers read.
                var avgArr = new Godot.Collections.Array();
                foreach (var a in WorldMap3DUI.BiomeAvg) avgArr.Add(a);
                _mat.SetShaderParameter("layer_avg", avgArr);
            }
            // The current override is captured only on the switch from off to on, so channel
            // hopping keeps the real original for Off.
            if (Mode == 0) { _restore = planet.MaterialOverride; _planet = planet; }
            Mode = channel;
            // Sent as a float because the shader picks a branch by comparing against thresholds
            // (0.5, 1.5, ...).
            _mat.SetShaderParameter("diag_mode", (float)channel);
            planet.MaterialOverride = _mat;
        }
        catch (Exception e) { WorldMap.Log($"globe diag FAILED: {e.Message}"); }
    }

    public static void Off(MeshInstance3D planet)
    {
        if (Mode == 0) return;
        // The planet mesh can be FREED between Show and Off. Restore only onto the mesh that HOLDS our override
        // when it is still valid; otherwise just reset the diag state (the next Show re-reads the live planet fresh).
        var target = _planet ?? planet;
        // If the stored mesh has been freed, the override is simply not restored, but the state
        // below is still cleared.
        if (target != null && GodotObject.IsInstanceValid(target)) target.MaterialOverride = _restore;
        Mode = 0; _restore = null; _planet = null;
    }

    /// <summary>
    /// Forces the next Show to rebuild the variant from fresh live source; no mesh override is
    /// touched.
    /// </summary>
    public static void Reset() { Mode = 0; _mat = null; _restore = null; _planet = null; }

    /// <summary>The live shader + helpers + analytic normal + the debug branch. Reference and baked maps are
    /// computed independently (triA/average division vs the faded macro multiply) so any divergence between them
    /// reads as the reconstruction error directly. The surface re-derivation (elev/slope) samples the elevation
    /// texture in place of the vertex radius and the mesh normal.</summary>
    static string DiagShader(string live)
    {
        // Every edit needs its exact anchor text; one missing anchor throws and aborts the whole
        // build.
        string src = live;
        src = Rep(src,
            "varying vec3 lp;",
            "uniform vec3 layer_avg[32];\nuniform float diag_mode = 0.0;\nuniform float diff_amp = 12.0;\nvarying vec3 lp;");
        // The helpers read layer_avg and lp, so they are inserted after the declarations added
        // above and before any shader function.
        src = Rep(src, "void vertex() {", Helpers + "void vertex() {");
        // Elevation comes from the texture instead of the vertex radius: u = lon/2π + 0.5 maps lon
        // = -π to 0 and π to 1, and fract wraps any overshoot.
        src = Rep(src,
            "    float elev = clamp((r - 1.0) / 0.16, 0.0, 1.0);",
            "    float elev = clamp(textureLod(elevation_tex, fract(vec2(lon / 6.2831853 + 0.5, cv)), 0.0).r * mtn_height / 0.8, 0.0, 1.0);");
        src = Rep(src,
            "    float slope = 1.0 - clamp(dot(normalize(ln), dn), 0.0, 1.0);",
            AnalyticNormal);
        // The diag block follows the final contrast step, so it replaces ALBEDO only when
        // diag_mode > 0.5; mode 0 keeps the live output.
        src = Rep(src,
            "    ALBEDO = clamp((ALBEDO - 0.5) * 1.08 + 0.5, 0.0, 2.0);           // +8% contrast",
            "    ALBEDO = clamp((ALBEDO - 0.5) * 1.08 + 0.5, 0.0, 2.0);           // +8% contrast\n" + DiagBlock);
        return src;
    }

    static string Rep(string s, string a, string b)
    {
        // Only the first ordinal match is replaced.
        int i = s.IndexOf(a, StringComparison.Ordinal);
        if (i < 0) throw new Exception("diag: anchor not found: '" + a[..Math.Min(48, a.Length)] + "'");
        return s[..i] + b + s[(i + a.Length)..];
    }

    /// <summary>
    /// biomeRatio returns grain divided by its average. One-variant biomes use layer start
    /// directly; others pick two adjacent layers from noise pulled toward sel. For cnt=4 and
    /// bs=0.5, bf=1.5, so layers start+1 and start+2 mix 50/50. Clamping bs below 1 keeps bi0 at
    /// most cnt-2, and the 0.03 floor bounds the division. biomeAvgB makes the same layer choice
    /// for the averages alone.
    /// </summary>
    const string Helpers =
@"vec3 biomeRatio(vec3 p, vec3 w, float start, float cnt, float sel) {
    if (cnt < 1.5) return triA(p, w, start) / max(layer_avg[clamp(int(start + 0.5), 0, 31)], vec3(0.03));
    float bn = clamp((vn3s(lp * var_scale + start * 7.0) - 0.5) * var_contrast + 0.5, 0.0, 1.0);
    float bs = clamp(mix(bn, sel, climate_follow), 0.0, 0.999) * variant_mix;
    float bf = bs * (cnt - 1.0); float bi0 = floor(bf);
    float bl0 = start + bi0; float bl1 = start + min(bi0 + 1.0, cnt - 1.0);
    vec3 g = mix(triA(p, w, bl0), triA(p, w, bl1), bf - bi0);
    vec3 a = mix(layer_avg[clamp(int(bl0 + 0.5), 0, 31)], layer_avg[clamp(int(bl1 + 0.5), 0, 31)], bf - bi0);
    return g / max(a, vec3(0.03));
}
vec3 biomeAvgB(float start, float cnt, float sel) {
    if (cnt < 1.5) return layer_avg[clamp(int(start + 0.5), 0, 31)];
    float bn = clamp((vn3s(lp * var_scale + start * 7.0) - 0.5) * var_contrast + 0.5, 0.0, 1.0);
    float bs = clamp(mix(bn, sel, climate_follow), 0.0, 0.999) * variant_mix;
    float bf = bs * (cnt - 1.0); float bi0 = floor(bf);
    return mix(layer_avg[clamp(int(start + bi0 + 0.5), 0, 31)], layer_avg[clamp(int(start + min(bi0 + 1.0, cnt - 1.0) + 0.5), 0, 31)], bf - bi0);
}
";

    // Per-pixel normal from central differences of the elevation texture; slope is measured against it.
    const string AnalyticNormal =
@"    vec2 _nuv = fract(vec2(lon / 6.2831853 + 0.5, cv));
    vec2 _ndu = vec2(0.0016, 0.0), _ndv = vec2(0.0, 0.0016);
    float _nex = clamp(textureLod(elevation_tex, _nuv + _ndu, 0.0).r, 0.0, 1.0) - clamp(textureLod(elevation_tex, _nuv - _ndu, 0.0).r, 0.0, 1.0);
    float _ney = clamp(textureLod(elevation_tex, _nuv + _ndv, 0.0).r, 0.0, 1.0) - clamp(textureLod(elevation_tex, _nuv - _ndv, 0.0).r, 0.0, 1.0);
    vec3 _neast = normalize(cross(vec3(0.0, 1.0, 0.0), dn)); vec3 _nnorth = cross(dn, _neast);
    vec3 _na = normalize(dn - (_neast * _nex + _nnorth * _ney) * mtn_height * 6.0);
    float slope = 1.0 - clamp(dot(_na, dn), 0.0, 1.0);";

    /// <summary>
    /// Tracks the top two weights: a new maximum pushes the old one into dw1, and the strict &gt;
    /// keeps the earlier biome on ties. dst, dcn and dse record the winner's start layer, variant
    /// count and selector. Confidence 0.6/(0.6+0.4) gives dgstr ≈ 0.93, while a 0.5 tie gives 0, so
    /// grain fades to plain macro at boundaries. bcount counts biomes with at least 10% of the top
    /// weight. Only biome 9 samples pcan instead of p.
    /// </summary>
    const string DiagBlock =
@"        if (diag_mode > 0.5) {
            float dw0 = -1.0, dst = 0.0, dcn = 1.0, dse = 0.0, dw1 = -1.0;
            if (wGr   > dw0) { dw1=dw0; dw0=wGr;  dst=0.0; dcn=3.0; dse=M;     } else if (wGr   > dw1) dw1=wGr;
            if (wSand > dw0) { dw1=dw0; dw0=wSand;dst=3.0; dcn=6.0; dse=T;     } else if (wSand > dw1) dw1=wSand;
            if (wSav  > dw0) { dw1=dw0; dw0=wSav; dst=10.0;dcn=4.0; dse=M;     } else if (wSav  > dw1) dw1=wSav;
            if (wFor  > dw0) { dw1=dw0; dw0=wFor; dst=9.0; dcn=1.0; dse=0.0;   } else if (wFor  > dw1) dw1=wFor;
            if (wSwa  > dw0) { dw1=dw0; dw0=wSwa; dst=24.0;dcn=4.0; dse=M;     } else if (wSwa  > dw1) dw1=wSwa;
            if (wRock > dw0) { dw1=dw0; dw0=wRock;dst=15.0;dcn=4.0; dse=slope; } else if (wRock > dw1) dw1=wRock;
            if (wSnow > dw0) { dw1=dw0; dw0=wSnow;dst=21.0;dcn=3.0; dse=polar; } else if (wSnow > dw1) dw1=wSnow;
            if (wTun  > dw0) { dw1=dw0; dw0=wTun; dst=20.0;dcn=1.0; dse=0.0;   } else if (wTun  > dw1) dw1=wTun;
            if (wDirt > dw0) { dw1=dw0; dw0=wDirt;dst=14.0;dcn=1.0; dse=0.0;   } else if (wDirt > dw1) dw1=wDirt;
            if (wBad  > dw0) { dw1=dw0; dw0=wBad; dst=30.0;dcn=1.0; dse=0.0;   } else if (wBad  > dw1) dw1=wBad;
            if (wBea  > dw0) { dw1=dw0; dw0=wBea; dst=28.0;dcn=1.0; dse=0.0;   } else if (wBea  > dw1) dw1=wBea;
            if (wIce  > dw0) { dw1=dw0; dw0=wIce; dst=29.0;dcn=1.0; dse=0.0;   } else if (wIce  > dw1) dw1=wIce;
            float dconf = dw0 / (dw0 + max(dw1, 0.0) + 1e-5);
            float dgstr = smoothstep(0.5, 0.62, dconf);
            float dws = wSnow+wRock+wTun+wSand+wFor+wSav+wGr+wDirt+wBad+wSwa+wBea+wIce + 1e-4;
            vec3 Mc = (biomeAvgB(21.0,3.0,polar)*wSnow + biomeAvgB(15.0,4.0,slope)*wRock + biomeAvgB(20.0,1.0,0.0)*wTun
                     + biomeAvgB(3.0,6.0,T)*wSand + biomeAvgB(9.0,1.0,0.0)*wFor + biomeAvgB(10.0,4.0,M)*wSav
                     + biomeAvgB(0.0,3.0,M)*wGr + biomeAvgB(14.0,1.0,0.0)*wDirt + biomeAvgB(30.0,1.0,0.0)*wBad
                     + biomeAvgB(24.0,4.0,M)*wSwa + biomeAvgB(28.0,1.0,0.0)*wBea + biomeAvgB(29.0,1.0,0.0)*wIce) / dws;
            float dmv = vn3s(lp * 0.85 + 64.0 + world_seed) - 0.5;
            Mc *= 1.0 + dmv * 0.5 * macro_var; Mc.r *= 1.0 + dmv * 0.14 * macro_var; Mc.b *= 1.0 - dmv * 0.12 * macro_var;
            Mc = clamp(Mc, 0.0, 1.0);
            vec3 grn = biomeRatio((dst == 9.0) ? pcan : p, w, dst, dcn, dse);
            vec3 bk = clamp(Mc * mix(vec3(1.0), grn, dgstr), 0.0, 1.0);
            float bth = dw0 * 0.10;
            float bcount = step(bth,wGr)+step(bth,wSand)+step(bth,wSav)+step(bth,wFor)+step(bth,wSwa)+step(bth,wRock)+step(bth,wSnow)+step(bth,wTun)+step(bth,wDirt)+step(bth,wBad)+step(bth,wBea)+step(bth,wIce);
            vec3 dcol;
            if (diag_mode < 1.5) { float h = fract(dst * 0.1379); dcol = clamp(abs(fract(h + vec3(0.0, 0.6667, 0.3333)) * 6.0 - 3.0) - 1.0, 0.0, 1.0); }
            else if (diag_mode < 2.5) dcol = vec3(clamp(bcount / 6.0, 0.0, 1.0));
            else if (diag_mode < 3.5) dcol = vec3(dconf);
            else if (diag_mode < 4.5) dcol = vec3(0.5) + (grn - 1.0) * diff_amp;
            else if (diag_mode < 5.5) dcol = abs(bk - landc) * diff_amp;
            else if (diag_mode < 6.5) dcol = Mc;
            else if (diag_mode < 7.5) dcol = clamp(grn * 0.5, 0.0, 1.0);
            else if (diag_mode < 8.5) dcol = bk;
            else dcol = landc;
            ALBEDO = dcol;
        }";
}
