/*
 * Builds the catalogue of plant and rock species that the world map scatters. It draws on game
 * plant and rock decs, the game's grass atlas, GLB and PNG files in the mod folder, and trees,
 * rocks and bushes baked from textures. Load runs the loaders in a fixed order, and each appends
 * FloraSpecies to the shared Species list, so a species' index is its position in that order;
 * CanopyFor returns such indices. Most entries get a ShaderMaterial from WindMat, built around the
 * embedded foliage shader, whose texture and colours ResolveAlbedo pulls out of the source
 * materials. Cards, canopy patches and flowers use plain StandardMaterial3D instead, and baked
 * species carry an ImpostorSource. Textures read from disk go into one static cache shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Dec;
using Ascent.Entities;
using Godot;

namespace AshWorldMap.Render
{
    public sealed class FloraLibrary
    {
        /// <summary>
        /// Filled only by Load and its loaders, always in load order. A species' index here is the
        /// value CanopyFor returns, so reordering the loaders changes the indices callers see.
        /// </summary>
        public readonly List<FloraSpecies> Species = new List<FloraSpecies>();
        /// <summary>
        /// Result of the last Load: counts per source on success, "no game flora assets" when
        /// nothing was added, or "load err: " plus the exception message.
        /// </summary>
        public string Status = "not loaded";
        /// <summary>
        /// True once at least one species exists. Load's catch empties the list, so a failed load
        /// reads as not loaded.
        /// </summary>
        public bool Loaded => Species.Count > 0;
        /// <summary>
        /// Set by LoadGrass from the Grass dec's six mesh sets. Stays null if that dec is absent or
        /// has no no-adjacent scenes, and is set back to null if building the atlas throws.
        /// </summary>
        public GrassAtlas Atlas;

        // distance band over which tree meshes hand off to their baked cards
        public const float TreeFadeNear = 165f;
        /// <summary>
        /// Distances are in world units from the camera, the same distance the shader's mesh fade
        /// measures.
        /// </summary>
        public const float TreeFadeFar = 240f;
        // understory meshes dither out and cull over this band
        private const float UnderstoryCullNear = 120f;
        /// <summary>
        /// Passed to WindMat as mesh_fade_near/far for non-tree plants, cards and understory GLBs.
        /// Past 120 units fragments start being discarded against the dither pattern, and past 185
        /// all of them are.
        /// </summary>
        private const float UnderstoryCullFar = 185f;

        /// <summary>
        /// Pairs a biome with its scatter weight; WeightsFor spreads an array of these into a
        /// per-biome table.
        /// </summary>
        private struct BW
        {
            public Biome B;
            public float W;
            public BW(Biome b, float w) { B = b; W = w; }
        }

        /// <summary>
        /// Short factory so each entry in the config tables below fits on one line.
        /// </summary>
        private static BW B(Biome b, float w) => new BW(b, w);

        /// <summary>
        /// Settings for one game plant dec: the scale range, an optional wind override (null lets
        /// Load pick a default based on whether the plant has a leaf mesh), and the Tree flag,
        /// which turns off the understory distance cull.
        /// </summary>
        private struct PlantCfg
        {
            public string Dec; public BW[] Biomes; public float Min; public float Max; public float? Wind; public bool Tree;
            public float Rip;              // riparian weight
            public float Acc;              // accent weight
            public bool AccentOnly;        // true = picked only via the accent path
        }

        // Game plants, looked up by dec name. The StandardMaterial3D wrapper the game assigns is not used directly;
        // the texture is read out of it (ResolveAlbedo).
        private static readonly PlantCfg[] Plants = new PlantCfg[]
        {
            new PlantCfg{Dec="OakTree",      Tree=true,  Rip=0.4f, Acc=1f, Min=0.85f, Max=1.30f, Biomes = new[]{ B(Biome.TemperateForest,2.5f), B(Biome.Grassland,1.0f), B(Biome.Tropical,2.0f) }},
            new PlantCfg{Dec="BirchTree",    Tree=true,  Rip=1.3f, Acc=1f, Min=0.85f, Max=1.25f, Biomes = new[]{ B(Biome.TemperateForest,1.0f), B(Biome.Taiga,1.2f), B(Biome.SnowForest,1.2f) }},
            new PlantCfg{Dec="PineTree",     Tree=true,  Acc=1f, Min=0.90f, Max=1.35f, Biomes = new[]{ B(Biome.Taiga,3.0f), B(Biome.SnowForest,2.5f), B(Biome.Tundra,0.4f) }},
            new PlantCfg{Dec="CypressTree",  Tree=true,  Acc=0.7f, Min=0.85f, Max=1.25f, Biomes = new[]{ B(Biome.TemperateForest,1.2f), B(Biome.Grassland,0.5f), B(Biome.Steppe,0.4f) }},
            new PlantCfg{Dec="AcaciaTree",   Tree=true,  Acc=0.6f, Min=0.90f, Max=1.30f, Biomes = new[]{ B(Biome.Savanna,3.0f), B(Biome.Steppe,0.8f), B(Biome.Desert,0.6f) }},
            new PlantCfg{Dec="EuphorbiaTree",Tree=true,  Min=0.85f, Max=1.25f, Biomes = new[]{ B(Biome.Savanna,1.2f), B(Biome.Desert,1.0f), B(Biome.Tropical,1.0f) }},
            new PlantCfg{Dec="Cactus",       Min=0.45f, Max=0.8f, Wind=0f, Biomes = new[]{ B(Biome.Desert,3.0f), B(Biome.Savanna,0.5f) }},
            new PlantCfg{Dec="Shrub",        Rip=1.2f, Min=0.7f, Max=1.3f, Biomes = new[]{ B(Biome.TemperateForest,1.0f), B(Biome.Grassland,1.2f), B(Biome.Tropical,1.2f), B(Biome.Taiga,0.8f) }},
            new PlantCfg{Dec="AridShrub",    Min=0.7f, Max=1.2f, Biomes = new[]{ B(Biome.Desert,1.2f), B(Biome.Steppe,1.5f), B(Biome.Savanna,1.0f), B(Biome.Tundra,1.5f) }},
            new PlantCfg{Dec="Fern",         Rip=1.6f, Min=0.7f, Max=1.3f, Biomes = new[]{ B(Biome.TemperateForest,1.5f), B(Biome.Tropical,2.0f) }},
            new PlantCfg{Dec="BerryBush",    Rip=0.8f, Acc=0.8f, Min=0.8f, Max=1.2f, Biomes = new[]{ B(Biome.TemperateForest,1f), B(Biome.Taiga,1f), B(Biome.Grassland,0.8f) }},
            new PlantCfg{Dec="PricklyPearCactus", Min=0.6f, Max=1.0f, Wind=0.02f, Biomes = new[]{ B(Biome.Desert,1.5f), B(Biome.Savanna,1f) }},
            new PlantCfg{Dec="CottonPlant",  AccentOnly=true, Acc=1f, Wind=0.05f, Min=0.5f, Max=0.85f, Biomes = new[]{ B(Biome.Grassland,1.5f), B(Biome.Steppe,1f), B(Biome.Savanna,0.8f), B(Biome.TemperateForest,0.5f) }},
        };

        // Generated flora: GLBs / textures next to the mod (`<mod>/flora/<name>.glb|png`, found via the assembly path).
        // Meshes are normalised by their bounding box to TargetSize, so an oversized file still lands in the right band.
        // `Tree=true` skips the understory distance cull.
        private struct GenCfg
        {
            /// <summary>
            /// TargetSize is in world units. It is the largest bounding-box extent for GLB meshes,
            /// the card height for Card and TreeCard, and the disc radius for CanopyPatch. Tint is
            /// the forced colour and texture multiplier on the GLB path, and only the multiplier
            /// for cards.
            /// </summary>
            public string File; public BW[] Biomes; public float TargetSize; public Color Tint; public bool Tree; public float Wind;
            public string Bark; // generated-PNG texture name, the bark fallback
            public string BarkDec; // a game plant dec to take the real bark texture from (preferred)
            public bool Card; // crossed two-quad card carrying the flat texture, instead of a mesh
            public bool TreeCard; // tree as a crossed card from the `<File>_straight` texture
            // horizontal domed disc patch (canopy carpet), picked through CanopyFor
            public bool CanopyPatch;
            public float Rip;              // riparian weight
            public float Acc;              // accent weight
            public bool AccentOnly;        // true = picked only via the accent path
        }

        /// <summary>
        /// LoadGenerated walks these entries in order. CanopyPatch is checked first, then TreeCard,
        /// then Card, and an entry with none of these loads as a GLB mesh. reed_cluster has an
        /// empty Biomes array, so all its biome weights are zero and only its riparian weight is
        /// non-zero.
        /// </summary>
        private static readonly GenCfg[] Generated = new GenCfg[]
        {
            new GenCfg{File="broadleaf_canopy_top", CanopyPatch=true, TargetSize=9.0f, Wind=0.012f, Tint=new Color(1f,1f,1f), Biomes=new[]{B(Biome.TemperateForest,1f),B(Biome.Tropical,1f)}},
            new GenCfg{File="conifer_canopy_top", CanopyPatch=true, TargetSize=9.0f, Wind=0.010f, Tint=new Color(1f,1f,1f), Biomes=new[]{B(Biome.Taiga,1f),B(Biome.SnowForest,1f),B(Biome.TemperateForest,0.5f)}},
            new GenCfg{File="flower_patch", Card=true, AccentOnly=true, Acc=1f, TargetSize=0.7f, Wind=0.05f, Tint=new Color(1f,1f,1f), Biomes=new[]{B(Biome.Grassland,1.5f),B(Biome.Steppe,1f),B(Biome.Savanna,0.8f),B(Biome.TemperateForest,0.5f)}},
            new GenCfg{File="reed_cluster", Card=true, AccentOnly=true, Rip=1.6f, TargetSize=1.5f, Wind=0.07f, Tint=new Color(1f,1f,1f), Biomes=new BW[0]},
            new GenCfg{File="dead_tree",  TargetSize=4.0f, Tree=true,  Wind=0.015f, BarkDec="OakTree", Bark="bark_dead", Tint=new Color(0.42f,0.39f,0.34f), Biomes=new[]{ B(Biome.TemperateForest,0.35f), B(Biome.Grassland,0.3f), B(Biome.Savanna,0.35f), B(Biome.Steppe,0.3f), B(Biome.Tropical,0.2f) }},
            new GenCfg{File="dead_pine",  TargetSize=4.5f, Tree=true,  Wind=0.012f, BarkDec="PineTree", Bark="bark_dead", Tint=new Color(0.40f,0.42f,0.43f), Biomes=new[]{ B(Biome.Taiga,0.5f), B(Biome.SnowForest,0.45f), B(Biome.Tundra,0.35f), B(Biome.TemperateForest,0.2f) }},
            new GenCfg{File="fallen_log", TargetSize=2.6f, Tree=false, Wind=0f,     Tint=new Color(0.31f,0.25f,0.18f), Biomes=new[]{ B(Biome.TemperateForest,0.5f), B(Biome.Taiga,0.5f), B(Biome.Tropical,0.4f), B(Biome.SnowForest,0.3f) }},
            new GenCfg{File="tree_stump", TargetSize=0.9f, Tree=false, Wind=0f,     Tint=new Color(0.35f,0.28f,0.20f), Biomes=new[]{ B(Biome.TemperateForest,0.5f), B(Biome.Taiga,0.4f), B(Biome.Grassland,0.3f), B(Biome.SnowForest,0.3f) }},
        };

        /// <summary>
        /// Flora PNGs are keyed by bare name and biome PNGs by "biome/" plus the name, so the two
        /// folders never collide. Failed loads are stored as null, so a missing file is looked up
        /// and logged only once per process.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _fileTexCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// One fixed table shared by every game RockDec: a 0.25 baseline, 1.0 in Rock, lower values
        /// in the greener biomes, and zero in RiverFloor and Mangrove.
        /// </summary>
        private static float[] RockWeights()
        {
            // 14 slots, one per Biome value, indexed by (int)Biome. WeightsFor and GrassWeights
            // build arrays of the same length.
            var w = new float[14];
            for (int i = 0; i < 14; i++) w[i] = 0.25f;
            w[(int)Biome.Rock] = 1.0f;
            w[(int)Biome.Tropical] = 0.5f; w[(int)Biome.TemperateForest] = 0.5f; w[(int)Biome.Grassland] = 0.5f;
            w[(int)Biome.Savanna] = 0.4f; w[(int)Biome.RiverFloor] = 0f; w[(int)Biome.Mangrove] = 0f; w[(int)Biome.Lifegrove] = 0.1f;
            return w;
        }

        private static float[] GrassWeights()
        {
            // Weight 1 for the first nine Biome values and 0 for the last five, by their position
            // in the enum.
            return new float[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f };
        }

        private static float[] WeightsFor(BW[] biomes)
        {
            var w = new float[14];
            // Unlisted biomes stay at 0. A biome listed twice keeps the later weight, because each
            // entry overwrites its slot.
            foreach (var bw in biomes) w[(int)bw.B] = bw.W;
            return w;
        }

        private static T FindDec<T>(string name) where T : Dec.Dec
        {
            // Linear scan by exact, case-sensitive DecName. When nothing matches it returns null,
            // and callers then skip the species through their ?. chains.
            foreach (T d in Dec.Database<T>.List)
                if (d.DecName == name) return d;
            return default(T);
        }

        // Shared instance foliage shader — wind sway, per-instance colour, optional triplanar texturing, a half-lambert
        // sun, distance fade for grass, dithered LOD fade for meshes, and an upright cylindrical billboard mode.
        // (Vertex color is multiplicatively blended with albedoColor in Godot's material, so the colour is
        // passed as its own uniform instead.)
        private const string WindShader = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_opaque;

uniform sampler2D albedo : source_color, filter_linear_mipmap;
uniform bool  has_tex = false;
uniform vec3  tint = vec3(0.5);
uniform vec3  mat_color = vec3(1.0);   // foliage shader's colour uniform — the real green that grayscale leaf tex lacks
uniform float wind_amount = 0.1;
uniform float wind_speed = 1.5;
uniform float alpha_scissor = 0.5;
uniform vec3  light_dir = vec3(0.5, 0.34, 0.6);
uniform float ambient = 0.5;
uniform float sun_strength = 0.7;
uniform float lit = 1.0;        // 1 = apply sun (rocks/solids), 0 = flat (thin leaf cards read better unlit)
uniform float triplanar = 0.0;  // 1 = sample albedo by WORLD position (rocks have no usable UVs); 0 = UV
uniform float tri_scale = 0.35; // world-space texel density for triplanar
uniform float brightness = 1.0; // foliage lift (plants read a touch dark unshaded vs the lit game)
uniform float is_grass = 0.0;   // 1 = ground-cover grass: fade out + cull with camera distance
uniform float fade_start = 55.0;
uniform float fade_end = 95.0;
uniform float mesh_fade_near = 0.0;  // LOD: dither-discard this real mesh as it gets far so its baked
uniform float mesh_fade_far = 0.0;   //   billboard card takes over (trees) / it culls (understory). 0,0 = never.
uniform float billboard = 0.0;       // 1 = whole-tree card: upright cylindrical billboard about the instance radial-up

varying vec3 v_inst;    // per-instance variation colour from MultiMesh use_colors
varying vec3 v_normal;  // world-space normal for the in-shader sun
varying vec3 v_wpos;    // DISPLACED world position (camera distance for LOD fade / grass cull)
varying vec3 v_tripos;  // UN-displaced world position — triplanar samples this so bark is locked to the surface
                        // and sways WITH the mesh instead of the texture swimming over it as it sways

// ordered 4x4 Bayer dither in [0,1) — stable per screen pixel (no shimmer), used for the LOD cross-fade
float dither4(vec2 fc) {
    int x = int(mod(fc.x, 4.0));
    int y = int(mod(fc.y, 4.0));
    int i = y * 4 + x;
    float m[16] = float[16](0.0,8.0,2.0,10.0, 12.0,4.0,14.0,6.0, 3.0,11.0,1.0,9.0, 15.0,7.0,13.0,5.0);
    return (m[i] + 0.5) / 16.0;
}

void vertex() {
    v_inst = COLOR.rgb;
    if (billboard > 0.5) {
        // Upright cylindrical billboard: keep the instance's radial-up (globe surface normal), rotate about it so the
        // card faces the camera. Base anchored at the instance origin (VERTEX.y in [0,H] rides up the radial axis).
        vec3 instPos = MODEL_MATRIX[3].xyz;
        float sx = length(MODEL_MATRIX[0].xyz);
        float sy = length(MODEL_MATRIX[1].xyz);
        vec3 upW = normalize(MODEL_MATRIX[1].xyz);
        vec3 toCam = CAMERA_POSITION_WORLD - instPos;
        vec3 rightW = cross(upW, toCam);
        if (length(rightW) < 0.0001) rightW = MODEL_MATRIX[0].xyz;   // camera near-straight-overhead → keep a stable tangent
        rightW = normalize(rightW);
        float phase = (instPos.x + instPos.z) * 0.3;
        float sway = sin(TIME * wind_speed + phase) * wind_amount * max(VERTEX.y, 0.0);   // top of the card sways
        vec3 wpos = instPos + rightW * (VERTEX.x * sx + sway) + upW * (VERTEX.y * sy);
        v_tripos = wpos;
        v_wpos = wpos;
        v_normal = normalize(toCam);   // face the camera (used only if lit>0)
        POSITION = PROJECTION_MATRIX * VIEW_MATRIX * vec4(wpos, 1.0);
    } else {
        v_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
        float px = MODEL_MATRIX[3].x, pz = MODEL_MATRIX[3].z;
        float phase = (px + pz) * 0.3;
        v_tripos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;   // capture BEFORE wind → bark stays locked to the surface
        float h = max(VERTEX.y, 0.0);
        VERTEX.x += sin(TIME * wind_speed + phase) * wind_amount * h;
        VERTEX.z += cos(TIME * wind_speed * 0.8 + phase) * wind_amount * h * 0.6;
        v_wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
    }
}

void fragment() {
    // LOD cross-fade: dither-discard the real mesh as it gets far (its baked card fades in over the same band, or for
    // understory it simply culls). 1 near → 0 far; compared against the ordered dither so it dissolves, not pops.
    if (mesh_fade_far > mesh_fade_near) {
        float vis = 1.0 - smoothstep(mesh_fade_near, mesh_fade_far, distance(CAMERA_POSITION_WORLD, v_wpos));
        if (vis < dither4(FRAGCOORD.xy)) discard;
    }
    vec3 col;
    if (has_tex) {
        vec4 c;
        if (triplanar > 0.5) {
            // world-space triplanar: stone detail shows regardless of UVs (rock meshes lack them)
            vec3 bl = abs(normalize(v_normal)); bl /= (bl.x + bl.y + bl.z);
            c = texture(albedo, v_tripos.zy * tri_scale) * bl.x
              + texture(albedo, v_tripos.xz * tri_scale) * bl.y
              + texture(albedo, v_tripos.xy * tri_scale) * bl.z;
        } else {
            c = texture(albedo, UV);
            // un-bleed: alpha cards store black in transparent texels, so mip-averaging darkens foliage toward black at
            // distance. RGB/alpha recovers the true leaf colour (straight-alpha over black = premultiplied form).
            if (c.a > 0.001) c.rgb /= c.a;
        }
        // grass ground-cover fades out + culls with distance — near-camera dressing only
        if (is_grass > 0.5) c.a *= 1.0 - smoothstep(fade_start, fade_end, distance(CAMERA_POSITION_WORLD, v_wpos));
        if (c.a < alpha_scissor) discard;
        col = c.rgb * mat_color * brightness;
    } else {
        col = tint;
    }
    // own half-lambert sun (wrapped so shadowed faces don't crush to black under the overhead map). Two-sided:
    // abs() so back-facing card/leaf normals still catch light. lit=0 leaves thin foliage flat & bright.
    float ndl = abs(dot(normalize(v_normal), normalize(light_dir))) * 0.5 + 0.5;
    float shade = mix(1.0, ambient + sun_strength * ndl, lit);
    ALBEDO = col * v_inst * shade;
}
";

        public void Load()
        {
            // Load is meant to run once. A second call appends a second copy of every species,
            // because Species is only cleared on failure.
            try
            {
                int plants = 0;
                int rocks = 0;
                // Each game plant's PlantRendererProps can supply a body mesh and a leaf mesh, and
                // each gets its own wind material.
                foreach (var cfg in Plants)
                {
                    var props = FindDec<PlantDec>(cfg.Dec)?.Renderer as PlantRendererProps;
                    // A dec that is missing from the database, or that uses another renderer type,
                    // is skipped without a log line.
                    if (props == null) continue;
                    var sp = new FloraSpecies { Name = cfg.Dec, MinScale = cfg.Min, MaxScale = cfg.Max, IsRock = false, IsTree = cfg.Tree,
                        RiparianWeight = cfg.Rip, AccentWeight = cfg.Acc, AccentOnly = cfg.AccentOnly };
                    sp.BiomeWeight = WeightsFor(cfg.Biomes);
                    bool hasLeaf = props.LeafMesh != null;
                    // An explicit Wind value applies to both parts. Otherwise the body sways 0.025
                    // when a leaf mesh exists and 0.06 when it is the only mesh, and the leaves
                    // sway 0.09. So Cactus (Wind=0) stays still, while OakTree with a leaf mesh
                    // gets 0.025 on the body and 0.09 on the leaves.
                    float bodyWind = cfg.Wind ?? (hasLeaf ? 0.025f : 0.06f);
                    float leafWind = cfg.Wind ?? 0.09f;
                    // Trees get a 0,0 band, which the shader treats as never fading because far is
                    // not greater than near. Everything else dithers out between 120 and 185
                    // units.
                    float fadeNear = cfg.Tree ? 0f : UnderstoryCullNear;
                    float fadeFar = cfg.Tree ? 0f : UnderstoryCullFar;
                    if (props.Mesh != null)
                    {
                        sp.BodyMesh = props.Mesh;
                        sp.BodyMat = WindMat(cfg.Dec + ".body", props.Mesh, props.Material, bodyWind, meshFadeNear: fadeNear, meshFadeFar: fadeFar);
                    }
                    if (hasLeaf)
                    {
                        sp.LeafMesh = props.LeafMesh;
                        sp.LeafMat = WindMat(cfg.Dec + ".leaf", props.LeafMesh, props.LeafMaterial, leafWind, meshFadeNear: fadeNear, meshFadeFar: fadeFar);
                    }
                    // A species is added only if it has at least one mesh to draw.
                    if (sp.BodyMesh != null || sp.LeafMesh != null)
                    {
                        Species.Add(sp);
                        plants++;
                    }
                }
                // Every game rock with a mesh becomes a species with the same 0.6 to 1.7 scale
                // range and RockWeights. Wind is 0, and triplanar sampling is on because, per the
                // shader, rock meshes lack usable UVs.
                foreach (var rock in Dec.Database<RockDec>.List)
                {
                    var props = rock?.Renderer as MeshRendererProps;
                    if (props?.Mesh == null) continue;
                    var sp = new FloraSpecies { Name = rock.DecName, MinScale = 0.6f, MaxScale = 1.7f, IsRock = true };
                    sp.BiomeWeight = RockWeights();
                    sp.BodyMesh = props.Mesh;
                    sp.BodyMat = WindMat(rock.DecName + ".rock", props.Mesh, props.Material, 0f, triplanar: true);
                    Species.Add(sp);
                    rocks++;
                }
                // These loaders append after the plants and rocks, so species indices depend on
                // this order.
                int grass = LoadGrass();
                int gen = LoadGenerated();
                int tree3d = LoadTree3D();
                // Loaded counts species from every source, so the status says "no game flora
                // assets" only when all five loaders added nothing.
                Status = Loaded ? $"{plants} plants + {rocks} rocks + {grass} grass + {gen} gen + {tree3d} tree3d" : "no game flora assets";
            }
            catch (Exception ex)
            {
                // An exception from any loader not caught inside it drops every species added so
                // far, which makes Loaded false. Atlas is not reset here.
                Species.Clear();
                Status = "load err: " + ex.Message;
            }
        }

        private int LoadGrass()
        {
            // The Grass dec must use an AtlasRendererProps; its no-adjacent scene list is
            // required, and the other five sets may be empty.
            var props = FindDec<PlantDec>("Grass")?.Renderer as AtlasRendererProps;
            if (props == null) return 0;
            var scenes = props.MeshesNoAdjacent;
            if (scenes == null || scenes.Count == 0) return 0;
            int count = 0;
            // Only the no-adjacent set becomes scatterable species, one per scene. Names use the
            // scene index, so a scene without a mesh leaves a gap in the names, such as Grass0
            // then Grass2.
            for (int i = 0; i < scenes.Count; i++)
            {
                var mesh = MeshFromScene(scenes[i]);
                if (mesh == null) continue;
                var sp = new FloraSpecies { Name = "Grass" + i, MinScale = 0.85f, MaxScale = 1.35f, IsGrass = true };
                sp.BiomeWeight = GrassWeights();
                sp.BodyMesh = mesh;
                // isGrass switches on the shader's alpha fade between 55 and 95 units (its
                // defaults) instead of the understory mesh cull.
                sp.BodyMat = WindMat("Grass" + i, mesh, props.Material, 0.11f, isGrass: true);
                Species.Add(sp);
                count++;
            }
            // The atlas is built in its own try. An error logs, leaves Atlas null and still
            // returns the grass species count.
            try
            {
                var atlas = new GrassAtlas
                {
                    No = ConvScenes(props.MeshesNoAdjacent),
                    One = ConvScenes(props.MeshesOneAdjacent),
                    TwoStraight = ConvScenes(props.MeshesTwoAdjacentStraight),
                    TwoCorner = ConvScenes(props.MeshesTwoAdjacentCorner),
                    Three = ConvScenes(props.MeshesThreeAdjacentTPiece),
                    Four = ConvScenes(props.MeshesFourAdjacentCross),
                };
                var any = atlas.AnyMesh();
                // One material is shared by every atlas mesh; its texture is resolved from
                // whichever mesh AnyMesh returns. It is null when all six sets came back empty.
                atlas.Mat = any != null ? WindMat("GrassAtlas", any, props.Material, 0.11f, isGrass: true) : null;
                Atlas = atlas;
                WorldMapRenderLog.Log($"grass atlas: no {atlas.No.Length} one {atlas.One.Length} 2str {atlas.TwoStraight.Length} " +
                    $"2cor {atlas.TwoCorner.Length} 3 {atlas.Three.Length} 4 {atlas.Four.Length}");
            }
            catch (Exception ex)
            {
                WorldMapRenderLog.Log("grass atlas load err: " + ex.Message);
                Atlas = null;
            }
            return count;
        }

        private Mesh[] ConvScenes(List<PackedScene> list)
        {
            // A null list gives an empty array, never null, so the atlas log line can read every
            // Length. Scenes without a mesh are dropped, so array positions need not match the
            // source list.
            var meshes = new List<Mesh>();
            if (list != null)
            {
                foreach (var ps in list)
                {
                    var m = MeshFromScene(ps);
                    if (m != null) meshes.Add(m);
                }
            }
            return meshes.ToArray();
        }

        // Built-in trees, props, rocks, bushes and flowers.
        private int LoadTree3D()
        {
            // The local functions below share propCount and sharedMat from this scope. Only
            // successful adds increment propCount, so the returned count leaves out entries whose
            // texture or GLB was missing.
            int propCount = 0;
            // Only AddProp's recoloured path uses this shared foliage material.
            var sharedMat = Tree3D.FoliageMat();
            var bark = new Color(0.32f, 0.23f, 0.16f);
            var birchBark = new Color(0.82f, 0.8f, 0.74f);
            var white = new Color(1f, 1f, 1f);
            // Biome tables shared by several tree variants so related species scatter together.
            var broadleafBiomes = new[] { B(Biome.TemperateForest, 1f), B(Biome.Tropical, 0.6f), B(Biome.Grassland, 0.2f), B(Biome.Savanna, 0.12f) };
            var coniferBiomes = new[] { B(Biome.Taiga, 1f), B(Biome.SnowForest, 0.9f), B(Biome.TemperateForest, 0.4f), B(Biome.Tundra, 0.15f) };

            // Each call passes its own seed, so TreeSource builds a different tree for each
            // species even when they share the leaf texture and tint.
            AddTree("tree_oak", false, "leaf_broadleaf", broadleafBiomes, 0.55f, 1.15f, new Color(0.8f, 0.92f, 0.66f), bark, 11);
            AddTree("tree_maple", false, "leaf_broadleaf", broadleafBiomes, 0.55f, 1.15f, new Color(0.95f, 0.96f, 0.6f), bark, 23);
            AddTree("tree_birch", false, "leaf_birch", new[] { B(Biome.TemperateForest, 0.6f), B(Biome.Grassland, 0.3f), B(Biome.Taiga, 0.25f) }, 0.6f, 1.1f, white, birchBark, 41);
            AddTree("oak_autumn", false, "leaf_autumn", new[] { B(Biome.TemperateForest, 0.3f), B(Biome.Grassland, 0.06f) }, 0.55f, 1.1f, white, bark, 57);
            AddTree("maple_autumn", false, "leaf_oak", new[] { B(Biome.TemperateForest, 0.28f) }, 0.55f, 1.1f, white, bark, 71);
            AddTree("tree_fir", true, "leaf_needle2", coniferBiomes, 0.6f, 1.25f, new Color(0.78f, 0.9f, 0.72f), bark, 7);
            AddTree("tree_spruce", true, "leaf_needle2", coniferBiomes, 0.6f, 1.25f, new Color(0.7f, 0.85f, 0.68f), bark, 19);
            AddTree("tree_pine", true, "leaf_needle2", new[] { B(Biome.Taiga, 0.8f), B(Biome.SnowForest, 0.5f), B(Biome.TemperateForest, 0.35f) }, 0.6f, 1.3f, new Color(0.75f, 0.88f, 0.7f), bark, 33);
            AddTree("tree_oak2", false, "leaf_broadleaf", broadleafBiomes, 0.5f, 1.2f, new Color(0.74f, 0.88f, 0.62f), bark, 211);
            AddTree("tree_maple2", false, "leaf_broadleaf", broadleafBiomes, 0.55f, 1.1f, new Color(0.88f, 0.94f, 0.66f), bark, 223);
            AddTree("tree_birch2", false, "leaf_birch", new[] { B(Biome.TemperateForest, 0.5f), B(Biome.Grassland, 0.25f), B(Biome.Taiga, 0.2f) }, 0.6f, 1.15f, white, birchBark, 241);
            AddTree("tree_fir2", true, "leaf_needle2", coniferBiomes, 0.6f, 1.3f, new Color(0.74f, 0.88f, 0.7f), bark, 107);
            AddTree("tree_spruce2", true, "leaf_needle2", coniferBiomes, 0.55f, 1.2f, new Color(0.68f, 0.83f, 0.66f), bark, 119);
            // The trailing true is flatTop, passed only for the acacia.
            AddTree("tree_acacia", false, "leaf_broadleaf", new[] { B(Biome.Savanna, 0.7f), B(Biome.Tropical, 0.35f), B(Biome.Steppe, 0.25f) }, 0.7f, 1.3f, new Color(0.74f, 0.8f, 0.46f), bark, 401, true);
            AddTree("tree_snowfir", true, "leaf_needle2", new[] { B(Biome.SnowForest, 0.9f), B(Biome.Tundra, 0.4f), B(Biome.Taiga, 0.3f) }, 0.6f, 1.25f, new Color(0.9f, 0.95f, 0.95f), bark, 417);

            // trunkFrac 0 sends the cactus down AddProp's baked path with a solid lit material in
            // the low colour; the high colour is then unused.
            AddProp("prop_cactus", new[] { B(Biome.Desert, 0.1f) }, 0.7f, 0.7f, 1.4f, true, new Color(0.3f, 0.46f, 0.26f), new Color(0.3f, 0.46f, 0.26f), 0f);

            AddRock("prop_rock_a", "rock_mountain_02", new[] { B(Biome.Rock, 0.24f), B(Biome.Tundra, 0.09f), B(Biome.Grassland, 0.03f) }, 0.22f, 0.6f, new Color(0.64f, 0.62f, 0.6f), 501);
            AddRock("prop_rock_sand", "rock_mountain_02", new[] { B(Biome.Desert, 0.07f), B(Biome.Savanna, 0.05f), B(Biome.Steppe, 0.05f) }, 0.22f, 0.62f, new Color(0.8f, 0.66f, 0.46f), 517);
            AddRock("rock_moss", "moss_rock_01", new[] { B(Biome.TemperateForest, 0.13f), B(Biome.Taiga, 0.09f), B(Biome.Tropical, 0.09f), B(Biome.SnowForest, 0.05f) }, 0.24f, 0.6f, new Color(0.82f, 0.86f, 0.74f), 523);
            AddRock("rock_scree", "scree_01", new[] { B(Biome.Rock, 0.14f), B(Biome.Tundra, 0.1f) }, 0.2f, 0.5f, new Color(0.66f, 0.64f, 0.6f), 541);
            // The extra trailing value overrides squash, whose default is 0.66.
            AddRock("rock_mesa", "rock_mountain_02", new[] { B(Biome.Desert, 0.06f), B(Biome.Steppe, 0.05f) }, 0.3f, 0.7f, new Color(0.82f, 0.62f, 0.42f), 553, 0.42f);
            // The trailing true marks the species as a snow prop through SnowProp.
            AddRock("rock_snow", "snow_packed_01", new[] { B(Biome.Tundra, 0.16f), B(Biome.SnowForest, 0.12f), B(Biome.Taiga, 0.1f) }, 0.22f, 0.55f, new Color(0.96f, 0.97f, 1f), 561, 0.66f, true);
            AddRock("ice_shard", "ice_01", new[] { B(Biome.Tundra, 0.1f), B(Biome.SnowForest, 0.08f), B(Biome.Taiga, 0.07f) }, 0.24f, 0.55f, new Color(0.8f, 0.9f, 1f), 571, 0.4f, true);

            var bone = new Color(0.74f, 0.71f, 0.62f);
            var rust = new Color(0.46f, 0.3f, 0.19f);
            // TreeSource builds the geometry of these baked props here. The final number is the
            // sink fraction stored on the species.
            AddBaked("skeleton_desert", TreeSource.Skeleton(bone, 601), new[] { B(Biome.Desert, 0.05f), B(Biome.Savanna, 0.03f), B(Biome.Steppe, 0.03f) }, 0.55f, 0.9f, 0.1f);
            AddBaked("scrap_chunk", TreeSource.Rock(null, rust, 617, 0.55f, 2.6f, 1f), new[] { B(Biome.Desert, 0.04f), B(Biome.Steppe, 0.03f), B(Biome.Rock, 0.03f), B(Biome.Grassland, 0.02f) }, 0.28f, 0.55f, 0.26f);

            // The last two arguments override the card count (default 12) and the clump value
            // (default 3).
            AddBush("bush_forest", "leaf_broadleaf", new[] { B(Biome.TemperateForest, 0.28f), B(Biome.Taiga, 0.16f), B(Biome.Tropical, 0.26f) }, 0.4f, 0.72f, new Color(0.72f, 0.86f, 0.6f), 301, 12, 4);
            AddBush("shrub_meadow", "leaf_birch", new[] { B(Biome.Grassland, 0.26f), B(Biome.Savanna, 0.18f), B(Biome.TemperateForest, 0.12f) }, 0.34f, 0.6f, new Color(0.8f, 0.88f, 0.56f), 331);
            AddBush("bush_dry", "leaf_broadleaf", new[] { B(Biome.Desert, 0.06f), B(Biome.Savanna, 0.22f), B(Biome.Steppe, 0.22f) }, 0.36f, 0.62f, new Color(0.7f, 0.68f, 0.42f), 347, 14, 3);
            AddBush("shrub_tundra", "leaf_shrub", new[] { B(Biome.Tundra, 0.22f), B(Biome.SnowForest, 0.16f), B(Biome.Taiga, 0.1f) }, 0.3f, 0.52f, new Color(0.62f, 0.72f, 0.55f), 353);
            AddBush("deadbush_desert", "leaf_dry", new[] { B(Biome.Desert, 0.12f), B(Biome.Steppe, 0.14f) }, 0.32f, 0.55f, new Color(0.74f, 0.64f, 0.46f), 367);

            var flowerBiomes = new[] { B(Biome.Grassland, 0.14f), B(Biome.TemperateForest, 0.05f), B(Biome.Savanna, 0.07f) };
            // Each flower texture must be a PNG in the flora folder; a missing one only logs and
            // is left out of the count.
            AddFlower("flower_red_straight", flowerBiomes, 0.5f);
            AddFlower("flower_blue_straight", new[] { B(Biome.Grassland, 0.11f), B(Biome.TemperateForest, 0.05f), B(Biome.Tundra, 0.05f) }, 0.5f);
            AddFlower("flower_mix_straight", new[] { B(Biome.Grassland, 0.1f), B(Biome.Savanna, 0.06f) }, 0.45f);

            WorldMapRenderLog.Log($"flora props(hy3d): {propCount} real 3D species loaded");
            return propCount;

            // A prop mesh from a GLB, scaled so its largest extent is `targetH`. trunkFrac > 0 recolours it low→high
            // by height on the shared foliage material; otherwise it is baked with a lit solid / texture material.
            void AddProp(string glb, BW[] biomes, float targetH, float minS, float maxS, bool tall, Color low, Color high, float trunkFrac,
                string name = null, string propTex = null, float sink = 0f)
            {
                // A missing or unreadable GLB logs and returns before any species is created.
                var mesh = MeshFromGlb(ModFilePath("flora/" + glb + ".glb"));
                if (mesh == null) { WorldMapRenderLog.Log("prop MISSING " + glb); return; }
                Material mat;
                // bakedTwoTone is true when trunkFrac <= 0. In that case the mesh keeps its own
                // shape, gets a lit solid or textured material, and becomes its own impostor
                // source. Otherwise RecolorProp paints it by height, and it is drawn directly with
                // the shared foliage material and Baked false.
                bool bakedTwoTone = trunkFrac <= 0f;
                if (!bakedTwoTone) { mesh = RecolorProp(mesh, true, low, high, trunkFrac); mat = sharedMat; }
                else { var pt = propTex != null ? LoadBiomeTexture(propTex) : null; mat = pt != null ? TreeSource.PropTexLit(pt, low, 2.2f) : TreeSource.SolidLit(low); }
                var ab = mesh.GetAabb(); float sz = Mathf.Max(ab.Size.X, Mathf.Max(ab.Size.Y, ab.Size.Z));
                // The normalising factor is folded into the scale range. A mesh 3.5 units at its
                // largest extent with targetH 0.7 gives f = 0.2, so prop_cactus, with scales 0.7
                // to 1.4, ends up between 0.14 and 0.28.
                float f = sz > 1e-4f ? targetH / sz : 1f;
                var sp = new FloraSpecies{ Name = name ?? glb, IsRock = false, IsTree = tall, IsCardTree = true, Baked = bakedTwoTone, SinkFrac = sink, MinScale = f*minS, MaxScale = f*maxS, BiomeWeight = WeightsFor(biomes)};
                sp.BodyMesh = mesh; sp.AltMat = mat;
                if (bakedTwoTone) sp.ImpostorSource = new List<(Mesh, Material)>{ (mesh, mat) };
                Species.Add(sp); propCount++;
            }

            // The sparse flower pass — a flat ground quad carrying a flower texture, alpha-cutout so only the petals show.
            void AddFlower(string tex, BW[] biomes, float size)
            {
                // The texture comes through the shared cache, so flowers reuse any texture already
                // loaded under the same name.
                var flower = LoadFloraTexture(tex);
                if (flower == null) { WorldMapRenderLog.Log("flower MISSING " + tex); return; }
                var mesh = FlowerQuad(size);
                // An alpha scissor at 0.4 keeps only the opaque petal texels, and disabled culling
                // shows the quad from below as well.
                var smat = new StandardMaterial3D { AlbedoTexture = flower, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                    AlphaScissorThreshold = 0.4f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps };
                var sp = new FloraSpecies { Name = tex, IsRock = false, IsTree = false, IsCardTree = true, MinScale = 0.8f, MaxScale = 1.5f, BiomeWeight = WeightsFor(biomes) };
                sp.BodyMesh = mesh; sp.AltMat = smat;
                Species.Add(sp); propCount++;
            }

            // Baked card tree: conifer or broadleaf assembled from a leaf texture, drawn through its impostor.
            void AddTree(string species, bool conifer, string leafTex, BW[] biomes, float minS, float maxS, Color foliageTint, Color barkTint, int seed, bool flatTop = false)
            {
                // Trees with the same leaf file share one cached texture instance.
                var leaf = LoadFloraTexture(leafTex);
                if (leaf == null) { WorldMapRenderLog.Log("foliage MISSING " + leafTex); return; }
                var src = conifer ? TreeSource.Conifer(leaf, foliageTint, barkTint, seed, 1f) : TreeSource.Broadleaf(leaf, foliageTint, barkTint, seed, 1f, flatTop);
                var sp = new FloraSpecies { Name = species, IsRock = false, IsTree = true, IsCardTree = true, Baked = true, MinScale = minS, MaxScale = maxS, BiomeWeight = WeightsFor(biomes) };
                sp.ImpostorSource = src;
                // The real geometry lives in ImpostorSource; BodyMesh is only a Billboard quad.
                sp.BodyMesh = Billboard.Quad(1f, 0.7f);
                Species.Add(sp); propCount++;
            }

            // Rocks: a deterministic displaced sphere, optionally textured, baked into the impostor.
            void AddRock(string name, string tex, BW[] biomes, float minS, float maxS, Color tint, int seed, float squash = 0.66f, bool snow = false)
            {
                // A null name or a missing file still yields a species. TreeSource.Rock is then
                // given a null texture, as it is for scrap_chunk.
                Texture2D rockTex = tex != null ? LoadBiomeTexture(tex) : null;
                var sp = new FloraSpecies { Name = name, IsRock = false, IsTree = false, IsCardTree = true, Baked = true, SnowProp = snow,
                    MinScale = minS, MaxScale = maxS, BiomeWeight = WeightsFor(biomes) };
                sp.ImpostorSource = TreeSource.Rock(rockTex, tint, seed, squash, 2.6f, 1f);
                sp.BodyMesh = Billboard.Quad(1f, 0.7f);
                Species.Add(sp); propCount++;
            }

            // A baked prop from a ready-made (mesh, material) source list.
            void AddBaked(string name, List<(Mesh, Material)> source, BW[] biomes, float minS, float maxS, float sink, bool snow = false)
            {
                // The caller has already built the source list, so nothing here depends on a file
                // on disk.
                var sp = new FloraSpecies { Name = name, IsRock = false, IsTree = false, IsCardTree = true, Baked = true, SinkFrac = sink, SnowProp = snow,
                    MinScale = minS, MaxScale = maxS, BiomeWeight = WeightsFor(biomes) };
                sp.ImpostorSource = source;
                sp.BodyMesh = Billboard.Quad(1f, 0.7f);
                Species.Add(sp); propCount++;
            }

            // Leaf-spray bush: crossed card clumps from a leaf texture, baked like the trees.
            void AddBush(string name, string leafTex, BW[] biomes, float minS, float maxS, Color tint, int seed, int cards = 12, int clump = 3)
            {
                // A missing leaf texture skips the bush and logs it, and propCount is left
                // unchanged.
                var leaf = LoadFloraTexture(leafTex);
                if (leaf == null) { WorldMapRenderLog.Log("bush foliage MISSING " + leafTex); return; }
                var sp = new FloraSpecies { Name = name, IsRock = false, IsTree = false, IsCardTree = true, Baked = true, MinScale = minS, MaxScale = maxS, BiomeWeight = WeightsFor(biomes) };
                sp.ImpostorSource = TreeSource.Bush(leaf, tint, seed, 1f, cards, clump);
                sp.BodyMesh = Billboard.Quad(1f, 0.7f);
                Species.Add(sp); propCount++;
            }
        }

        // A flat ground quad (faces up), lifted slightly off the ground, for the flower pass.
        private static Mesh FlowerQuad(float size)
        {
            // Half-size for corner placement. The 0.03 lift keeps the quad just above the ground
            // plane it would otherwise share.
            float hs = size * 0.5f, lift = 0.03f;
            var V = new List<Vector3>{ new Vector3(-hs,lift,-hs), new Vector3(hs,lift,-hs), new Vector3(hs,lift,hs), new Vector3(-hs,lift,hs) };
            var U = new List<Vector2>{ new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) };
            var N = new List<Vector3>{ Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up };
            // Two triangles, 0-1-2 and 0-2-3, cover the square. All normals point up.
            var Idx = new List<int>{ 0,1,2, 0,2,3 };
            return MakeMesh(V, U, N, Idx);
        }

        // Vertex-colours surface 0 by height: `low` below trunkFrac blending to `high` above, with a simple normal shade.
        private static Mesh RecolorProp(Mesh src, bool isTree, Color low, Color high, float trunkFrac)
        {
            // Only surface 0 is read and rebuilt, so the returned mesh holds that surface alone.
            // Null, surfaceless or vertexless input comes back unchanged.
            if (src == null || src.GetSurfaceCount() == 0) return src;
            var arrays = src.SurfaceGetArrays(0);
            var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            if (verts.Length == 0) return src;
            float minY = 1e9f, maxY = -1e9f;
            foreach (var v in verts)
            {
                minY = Mathf.Min(minY, v.Y);
                maxY = Mathf.Max(maxY, v.Y);
            }
            // Clamping the span avoids dividing by zero on a mesh with no height.
            float span = Mathf.Max(0.0001f, maxY - minY);
            var colors = new Color[verts.Length];
            bool hasNormals = normals.Length == verts.Length;
            for (int i = 0; i < verts.Length; i++)
            {
                // t is the normalised height, 0 at the lowest vertex and 1 at the highest.
                float t = Mathf.Clamp((verts[i].Y - minY) / span, 0f, 1f);
                // The blend to high runs over 0.12 of the height, starting at trunkFrac. With
                // trunkFrac 0.3 a vertex at t = 0.36 is halfway, and every vertex above t = 0.42
                // is fully high.
                Color c = isTree ? low.Lerp(high, Mathf.Clamp((t - trunkFrac) / 0.12f, 0f, 1f)) : low;
                // Normals are used only if there is one per vertex; otherwise a fixed 0.7 stands
                // in for every vertex.
                float up = hasNormals ? Mathf.Clamp(normals[i].Y * 0.5f + 0.5f, 0f, 1f) : 0.7f;
                // The top of an up-facing surface gets (0.58 + 0.34) × 1 = 0.92, while a
                // down-facing vertex at the base gets 0.58 × 0.5 = 0.29, darkening the underside
                // and the bottom.
                float shade = (0.58f + 0.34f * up) * (0.5f + 0.5f * t);
                colors[i] = new Color(c.R * shade, c.G * shade, c.B * shade, 1f);
            }
            arrays[(int)Mesh.ArrayType.Color] = colors;
            var outMesh = new ArrayMesh();
            outMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return outMesh;
        }

        private int LoadGenerated()
        {
            int count = 0;
            // Each entry has its own try, so one bad file logs and the loop moves on to the next
            // entry.
            foreach (var gc in Generated)
            {
                try
                {
                    // Canopy, hero-tree card and flat card entries are built from textures and
                    // never reach the GLB path below.
                    if (gc.CanopyPatch)
                    {
                        if (LoadCanopyPatch(gc)) count++;
                        continue;
                    }
                    if (gc.TreeCard)
                    {
                        if (LoadTreeCard(gc)) count++;
                        continue;
                    }
                    if (gc.Card)
                    {
                        if (LoadCard(gc)) count++;
                        continue;
                    }
                    string path = ModFilePath("flora/" + gc.File + ".glb");
                    // A missing GLB is logged with its full resolved path.
                    if (!File.Exists(path))
                    {
                        WorldMapRenderLog.Log("flora gen MISSING " + path);
                        continue;
                    }
                    var mesh = MeshFromGlb(path);
                    if (mesh == null)
                    {
                        WorldMapRenderLog.Log("flora gen load fail " + gc.File);
                        continue;
                    }
                    var ab = mesh.GetAabb();
                    float sz = Mathf.Max(ab.Size.X, Mathf.Max(ab.Size.Y, ab.Size.Z));
                    // A 4.0 target on a mesh whose largest extent is 8 gives baseScale 0.5, so the
                    // species scales from 0.425 to 0.59. A degenerate bounding box keeps scale 1.
                    float baseScale = sz > 0.0001f ? gc.TargetSize / sz : 1f;
                    var sp = new FloraSpecies { Name = gc.File, IsRock = false, IsTree = gc.Tree, MinScale = baseScale * 0.85f, MaxScale = baseScale * 1.18f, BiomeWeight = WeightsFor(gc.Biomes) };
                    float fadeNear = gc.Tree ? 0f : UnderstoryCullNear;
                    float fadeFar = gc.Tree ? 0f : UnderstoryCullFar;
                    sp.BodyMesh = mesh;
                    // The game plant's own bark is tried first. The PNG named by Bark is used only
                    // when that dec yields no texture.
                    Texture2D barkTex = string.IsNullOrEmpty(gc.BarkDec) ? null : ResolveGameBark(gc.BarkDec);
                    if (barkTex == null && !string.IsNullOrEmpty(gc.Bark)) barkTex = LoadFloraTexture(gc.Bark);
                    // With bark found, the mesh is sampled triplanar at scale 1.1 with gc.Tint as
                    // the multiplier. Without bark, triScale 0 leaves the shader default, and
                    // gc.Tint becomes the flat colour unless the GLB's own materials supply a
                    // texture.
                    sp.BodyMat = WindMat(gc.File + ".gen", mesh, null, gc.Wind, barkTex != null, false, fadeNear, fadeFar, gc.Tint, barkTex, gc.Tint,
                        barkTex != null ? 1.1f : 0f);
                    Species.Add(sp);
                    count++;
                    WorldMapRenderLog.Log($"flora gen loaded {gc.File}: {sz:0.00}u -> baseScale {baseScale:0.000}");
                }
                catch (Exception ex)
                {
                    WorldMapRenderLog.Log("flora gen err " + gc.File + ": " + ex.Message);
                }
            }
            return count;
        }

        private bool LoadCard(GenCfg gc)
        {
            var tex = LoadFloraTexture(gc.File);
            if (tex == null)
            {
                WorldMapRenderLog.Log("flora card MISSING tex " + gc.File);
                return false;
            }
            float height = gc.TargetSize;
            // Width is 0.9 of the height, so the 1.5 reed card is 1.35 wide.
            float width = gc.TargetSize * 0.9f;
            var mesh = BuildCardMesh(height, width);
            var sp = new FloraSpecies { Name = gc.File, IsRock = false, IsTree = false, MinScale = 0.8f, MaxScale = 1.25f, BiomeWeight = WeightsFor(gc.Biomes),
                RiparianWeight = gc.Rip, AccentWeight = gc.Acc, AccentOnly = gc.AccentOnly };
            sp.BodyMesh = mesh;
            // texOverride makes the card texture win over anything the mesh carries, with gc.Tint
            // as its multiplier. Cards always use the understory cull band, whatever their Tree
            // flag.
            sp.BodyMat = WindMat(gc.File + ".card", mesh, null, gc.Wind, false, false, UnderstoryCullNear, UnderstoryCullFar, null, tex, gc.Tint);
            Species.Add(sp);
            WorldMapRenderLog.Log($"flora card loaded {gc.File}: {tex.GetWidth()}x{tex.GetHeight()} h={height:0.0}");
            return true;
        }

        // Two crossed upright quads (one along X, one along Z), pivot at the base.
        private static Mesh BuildCardMesh(float height, float width)
        {
            // Both quads are centred on the origin and share its vertical axis, so their base sits
            // at the pivot.
            float hw = width * 0.5f;
            var verts = new[]
            {
                new Vector3(-hw, 0f, 0f), new Vector3(hw, 0f, 0f), new Vector3(hw, height, 0f), new Vector3(-hw, height, 0f),
                new Vector3(0f, 0f, -hw), new Vector3(0f, 0f, hw), new Vector3(0f, height, hw), new Vector3(0f, height, -hw),
            };
            // V runs from 1 at the base to 0 at the top, so an image stored top-down stands
            // upright.
            var uvs = new[]
            {
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f),
            };
            // One fixed normal per quad. The shader's abs() in the sun term lights both faces the
            // same.
            var nz = new Vector3(0f, 0f, 1f);
            var nx = new Vector3(1f, 0f, 0f);
            var normals = new[] { nz, nz, nz, nz, nx, nx, nx, nx };
            // Two triangles per quad; the shader disables culling, so winding does not hide either
            // side.
            var idx = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 };
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = verts;
            arrays[(int)Mesh.ArrayType.TexUV] = uvs;
            arrays[(int)Mesh.ArrayType.Normal] = normals;
            arrays[(int)Mesh.ArrayType.Index] = idx;
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }

        private static Mesh MakeMesh(List<Vector3> V, List<Vector2> U, List<Vector3> N, List<int> Idx)
        {
            // V, U and N must hold one entry per vertex, and Idx must list whole triangles.
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = V.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = U.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = N.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = Idx.ToArray();
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }

        // Domed disc: a centre vertex plus 4 rings of 24 vertices, raised by `lift`, `dome` higher at the centre.
        private static Mesh BuildCanopyPatchMesh(float radius, float dome, float lift)
        {
            // 1 centre vertex plus 4 × 24 ring vertices makes 97 vertices. The 24 centre-fan
            // triangles plus 3 × 24 × 2 ring triangles make 168 triangles.
            const int rings = 4, segs = 24;
            var V = new List<Vector3>();
            var U = new List<Vector2>();
            var N = new List<Vector3>();
            var Idx = new List<int>();
            V.Add(new Vector3(0f, lift + dome, 0f));
            U.Add(new Vector2(0.5f, 0.5f));
            N.Add(Vector3.Up);
            for (int r = 1; r <= rings; r++)
            {
                float t = r / (float)rings;
                // Height drops with the square of the ring fraction. With lift 1.98 and dome 1.8
                // the centre is at 3.78, the first ring (t = 0.25) at about 3.67, and the rim at
                // 1.98.
                float y = lift + dome * (1f - t * t);
                for (int s = 0; s < segs; s++)
                {
                    float ang = Mathf.Tau * s / segs;
                    float c = Mathf.Cos(ang);
                    float sn = Mathf.Sin(ang);
                    V.Add(new Vector3(c * t * radius, y, sn * t * radius));
                    // UVs map the disc onto the circle inscribed in the texture, with the centre
                    // at (0.5, 0.5).
                    U.Add(new Vector2(0.5f + 0.5f * t * c, 0.5f + 0.5f * t * sn));
                    N.Add(Vector3.Up);
                }
            }
            // A fan from the centre vertex to the first ring; the modulo closes the last segment
            // back to index 1.
            for (int s = 0; s < segs; s++)
            {
                Idx.Add(0);
                Idx.Add(1 + s);
                Idx.Add(1 + (s + 1) % segs);
            }
            // Each pair of adjacent rings is joined by two triangles per segment, with the inner
            // ring starting at 1 + (r-1)·24.
            for (int r = 1; r < rings; r++)
            {
                int inner = 1 + (r - 1) * segs;
                int outer = 1 + r * segs;
                for (int s = 0; s < segs; s++)
                {
                    int next = (s + 1) % segs;
                    int i0 = inner + s, i1 = inner + next, o1 = outer + next, o0 = outer + s;
                    Idx.Add(i0); Idx.Add(o0); Idx.Add(o1);
                    Idx.Add(i0); Idx.Add(o1); Idx.Add(i1);
                }
            }
            return MakeMesh(V, U, N, Idx);
        }

        private bool LoadCanopyPatch(GenCfg gc)
        {
            var tex = LoadFloraTexture(gc.File);
            if (tex == null)
            {
                WorldMapRenderLog.Log("flora canopy-patch MISSING tex " + gc.File);
                return false;
            }
            // Radius is TargetSize, dome 20% of it and lift 22%. For the 9.0 entries that is a
            // radius-9 disc whose rim sits 1.98 up and whose centre sits 3.78 up.
            var mesh = BuildCanopyPatchMesh(gc.TargetSize, gc.TargetSize * 0.2f, gc.TargetSize * 0.22f);
            var sp = new FloraSpecies { Name = gc.File, IsCanopyPatch = true, MinScale = 0.82f, MaxScale = 1.3f, BiomeWeight = WeightsFor(gc.Biomes) };
            sp.BodyMesh = mesh;
            // VertexColorUseAsAlbedo lets vertex colour multiply the texture. The patch does not
            // go through WindMat, so it has no wind or distance fade from that shader.
            sp.AltMat = new StandardMaterial3D
            {
                AlbedoTexture = tex,
                Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = 0.4f,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                VertexColorUseAsAlbedo = true,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            };
            Species.Add(sp);
            WorldMapRenderLog.Log($"flora canopy-patch {gc.File}: {tex.GetWidth()}x{tex.GetHeight()} R={gc.TargetSize:0.0}");
            return true;
        }

        // Weighted pick of a canopy-patch species for the biome; -1 when none applies.
        public int CanopyFor(Biome b, Random rng)
        {
            // The first pass sums the WeightFor values of canopy-patch species only, so other
            // species never affect the pick.
            float total = 0f;
            for (int i = 0; i < Species.Count; i++)
                if (Species[i].IsCanopyPatch) total += Species[i].WeightFor(b);
            // A zero or negative total means no canopy applies to this biome.
            if (total <= 0f) return -1;
            // The pick is uniform in [0, total). With weights 1 and 0.5, total is 1.5; a draw of
            // 1.2 leaves 0.2 after the first species and -0.3 after the second, so the second
            // index is returned.
            float pick = (float)rng.NextDouble() * total;
            for (int i = 0; i < Species.Count; i++)
            {
                if (!Species[i].IsCanopyPatch) continue;
                pick -= Species[i].WeightFor(b);
                if (pick <= 0f) return i;
            }
            // Reached only if float rounding leaves pick slightly above zero after the last
            // subtraction.
            return -1;
        }

        private bool LoadTreeCard(GenCfg gc)
        {
            var tex = LoadFloraTexture(gc.File + "_straight");
            if (tex == null)
            {
                WorldMapRenderLog.Log("flora hero-tree MISSING tex " + gc.File + "_straight");
                return false;
            }
            float height = gc.TargetSize;
            // The card's width follows the texture's aspect: a 512×1024 image gives 0.5. A
            // zero-height texture falls back to 0.72.
            float aspect = tex.GetHeight() > 0 ? (float)tex.GetWidth() / tex.GetHeight() : 0.72f;
            var mesh = BuildCardMesh(height, height * aspect);
            // The card is the drawn tree itself: Baked is not set and no ImpostorSource is given.
            var sp = new FloraSpecies { Name = gc.File, IsRock = false, IsTree = true, IsCardTree = true, MinScale = 0.85f, MaxScale = 1.35f, BiomeWeight = WeightsFor(gc.Biomes) };
            sp.BodyMesh = mesh;
            sp.AltMat = new StandardMaterial3D
            {
                AlbedoTexture = tex,
                Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = 0.4f,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                VertexColorUseAsAlbedo = true,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            };
            Species.Add(sp);
            WorldMapRenderLog.Log($"flora hero-tree {gc.File}: {tex.GetWidth()}x{tex.GetHeight()} H={height:0.0} aspect={aspect:0.00}");
            return true;
        }

        // Takes the bark texture from a game plant's own material.
        private static Texture2D ResolveGameBark(string decName)
        {
            try
            {
                // Only the body mesh and its props material are searched; the leaf mesh is
                // ignored.
                var props = FindDec<PlantDec>(decName)?.Renderer as PlantRendererProps;
                if (props?.Mesh == null)
                {
                    WorldMapRenderLog.Log("flora gen bark: no mesh for " + decName);
                    return null;
                }
                // Only the texture is kept; the tint and multiplier are discarded.
                ResolveAlbedo(props.Mesh, props.Material, out var tex, out _, out _);
                WorldMapRenderLog.Log("flora gen bark from " + decName + ": " + (tex != null ? tex.GetWidth() + "x" + tex.GetHeight() : "NONE"));
                return tex;
            }
            catch (Exception ex)
            {
                WorldMapRenderLog.Log("flora gen bark err " + decName + ": " + ex.Message);
                return null;
            }
        }

        private static string ModFilePath(string fileName)
        {
            // Resolved one folder above the directory holding the executing assembly, then
            // normalised to an absolute path.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", fileName));
        }

        private static Texture2D LoadBiomeTexture(string name)
        {
            // The "biome/" prefix keeps these cache entries apart from flora textures of the same
            // name.
            string key = "biome/" + name;
            if (_fileTexCache.TryGetValue(key, out var cached)) return cached;
            Texture2D tex = null;
            try
            {
                string path = ModFilePath("biome/" + name + ".png");
                if (File.Exists(path))
                {
                    var img = Image.LoadFromFile(path);
                    if (img != null)
                    {
                        // Mipmaps are built here because the materials sample with
                        // LinearWithMipmaps filtering and the shader uses filter_linear_mipmap.
                        img.GenerateMipmaps(false);
                        tex = ImageTexture.CreateFromImage(img);
                    }
                }
                else
                {
                    WorldMapRenderLog.Log("biome tex MISSING " + path);
                }
            }
            catch (Exception ex)
            {
                WorldMapRenderLog.Log("biome tex err " + name + ": " + ex.Message);
            }
            // A null result is cached too, so a missing or broken file is not retried.
            _fileTexCache[key] = tex;
            return tex;
        }

        private static Texture2D LoadFloraTexture(string name)
        {
            // The cache key is the bare name, the same key used for every flora PNG.
            if (_fileTexCache.TryGetValue(name, out var cached)) return cached;
            Texture2D tex = null;
            try
            {
                string path = ModFilePath("flora/" + name + ".png");
                if (File.Exists(path))
                {
                    var img = Image.LoadFromFile(path);
                    if (img != null)
                    {
                        img.GenerateMipmaps(false);
                        tex = ImageTexture.CreateFromImage(img);
                    }
                }
                else
                {
                    WorldMapRenderLog.Log("flora tex MISSING " + path);
                }
            }
            catch (Exception ex)
            {
                WorldMapRenderLog.Log("flora tex err " + name + ": " + ex.Message);
            }
            // Failures are cached as null, just as in LoadBiomeTexture.
            _fileTexCache[name] = tex;
            return tex;
        }

        private static Mesh MeshFromGlb(string path)
        {
            var doc = new GltfDocument();
            var state = new GltfState();
            // Any parse error returns null; the callers log the missing mesh themselves.
            if (doc.AppendFromFile(path, state) != Error.Ok) return null;
            var root = doc.GenerateScene(state);
            if (root == null) return null;
            try
            {
                // Only the first mesh instance found depth-first is used, with its transform
                // accumulated from the root.
                var (mi, xform) = FindMeshInstance(root, Transform3D.Identity);
                return mi?.Mesh == null ? null : RecenterMesh(mi.Mesh, xform);
            }
            finally
            {
                // The generated scene is never added to the tree, so it is freed here on every
                // path, including a return from the try.
                root.Free();
            }
        }

        private static (MeshInstance3D, Transform3D) FindMeshInstance(Node n, Transform3D acc)
        {
            // Composes the parent's accumulated transform with this node's local one, so a child
            // inherits every ancestor's placement. Nodes that are not Node3D pass the transform
            // through unchanged.
            var xform = n is Node3D n3 ? acc * n3.Transform : acc;
            // Pre-order: a node's own mesh wins over any mesh in its children.
            if (n is MeshInstance3D mi && mi.Mesh != null) return (mi, xform);
            foreach (Node child in n.GetChildren())
            {
                var found = FindMeshInstance(child, xform);
                if (found.Item1 != null) return found;
            }
            // (null, acc) signals that nothing was found in this subtree.
            return (null, acc);
        }

        // Bakes the node transform into the vertices and moves the pivot to the bottom centre of the bounds.
        private static Mesh RecenterMesh(Mesh src, Transform3D xform)
        {
            // Two passes: the first bakes the transform and collects the bounds over every
            // surface, and the second shifts all vertices by the one pivot those bounds give.
            int count = src.GetSurfaceCount();
            var surfaces = new Godot.Collections.Array[count];
            var min = new Vector3(1e9f, 1e9f, 1e9f);
            var max = new Vector3(-1e9f, -1e9f, -1e9f);
            for (int s = 0; s < count; s++)
            {
                var arrays = src.SurfaceGetArrays(s);
                var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                for (int i = 0; i < verts.Length; i++)
                {
                    // The full transform (including translation and scale) is applied to
                    // positions.
                    var p = xform * verts[i];
                    verts[i] = p;
                    min.X = Mathf.Min(min.X, p.X);
                    min.Y = Mathf.Min(min.Y, p.Y);
                    min.Z = Mathf.Min(min.Z, p.Z);
                    max.X = Mathf.Max(max.X, p.X);
                    max.Y = Mathf.Max(max.Y, p.Y);
                    max.Z = Mathf.Max(max.Z, p.Z);
                }
                arrays[(int)Mesh.ArrayType.Vertex] = verts;
                surfaces[s] = arrays;
            }
            // Bottom centre of the bounds. With X from -1 to 3, Y from 2 to 10 and Z from 0 to 4
            // the pivot is (1, 2, 2), and a vertex at (3, 10, 4) ends up at (2, 8, 2).
            var pivot = new Vector3((min.X + max.X) * 0.5f, min.Y, (min.Z + max.Z) * 0.5f);
            // Normals are only rotated: the orthonormalised basis removes scale, and each result
            // is renormalised.
            var basis = xform.Basis.Orthonormalized();
            var outMesh = new ArrayMesh();
            for (int s = 0; s < count; s++)
            {
                var arrays = surfaces[s];
                var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                for (int i = 0; i < verts.Length; i++) verts[i] -= pivot;
                arrays[(int)Mesh.ArrayType.Vertex] = verts;
                var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
                // Normals are rewritten only when there is one per vertex; otherwise they are left
                // as stored.
                if (normals.Length == verts.Length)
                {
                    for (int i = 0; i < normals.Length; i++) normals[i] = (basis * normals[i]).Normalized();
                    arrays[(int)Mesh.ArrayType.Normal] = normals;
                }
                outMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
                // Each surface keeps its source material, so ResolveAlbedo can still find textures
                // on the recentred mesh.
                var mat = src.SurfaceGetMaterial(s);
                if (mat != null) outMesh.SurfaceSetMaterial(s, mat);
            }
            return outMesh;
        }

        private static Mesh MeshFromScene(PackedScene ps)
        {
            if (ps == null) return null;
            Node node = null;
            try
            {
                // The mesh is a resource, so it stays valid after the instanced node is freed in
                // finally.
                node = ps.Instantiate();
                return FindMesh(node);
            }
            catch
            {
                // Any failure while instancing or searching counts as having no mesh.
                return null;
            }
            finally
            {
                node?.Free();
            }
        }

        private static Mesh FindMesh(Node n)
        {
            // Unlike MeshFromGlb, node transforms are ignored and the first mesh is returned as
            // stored.
            if (n is MeshInstance3D mi && mi.Mesh != null) return mi.Mesh;
            foreach (Node child in n.GetChildren())
            {
                var m = FindMesh(child);
                if (m != null) return m;
            }
            return null;
        }

        private static ShaderMaterial WindMat(string who, Mesh mesh, Material src, float windAmount, bool triplanar = false, bool isGrass = false,
            float meshFadeNear = 0f, float meshFadeFar = 0f, Color? forceTint = null, Texture2D texOverride = null, Color? mulOverride = null,
            float triScale = 0f, bool billboard = false, float lit = -1f)
        {
            // The texture and colours start from the mesh's own materials or from src; the
            // overrides below then replace them.
            ResolveAlbedo(mesh, src, out var tex, out var tint, out var mul);
            if (texOverride != null)
            {
                // An override texture resets the tint to white and uses mulOverride (white when
                // null) as the colour multiplier.
                tex = texOverride;
                mul = mulOverride ?? new Color(1f, 1f, 1f);
                tint = new Color(1f, 1f, 1f);
            }
            else if (forceTint.HasValue && tex == null)
            {
                // The forced tint applies only when no texture was found, because the tint is
                // drawn only on the untextured path of the shader.
                tint = forceTint.Value;
            }
            // Names the first surface's material type for the log line; "nomesh" and "null" cover
            // a missing mesh or material.
            string surf0 = (mesh == null || mesh.GetSurfaceCount() <= 0) ? "nomesh" : (mesh.SurfaceGetMaterial(0)?.GetType().Name ?? "null");
            WorldMapRenderLog.Log($"flora mat {who}: {(tex != null ? "TEX×col(" + mul.R.ToString("0.00") + "," + mul.G.ToString("0.00") + "," + mul.B.ToString("0.00") + ")" : "tint " + tint)} [surf0={surf0} props={src?.GetType().Name ?? "null"}]");
            // Each call builds its own Shader object from the same source, so every species holds
            // an independent material.
            var mat = new ShaderMaterial { Shader = new Shader { Code = WindShader } };
            if (tex != null)
            {
                mat.SetShaderParameter("albedo", tex);
                mat.SetShaderParameter("has_tex", true);
                // With a texture, the shader ignores tint, and the colour comes from mat_color.
                mat.SetShaderParameter("tint", new Vector3(1f, 1f, 1f));
            }
            else
            {
                mat.SetShaderParameter("has_tex", false);
                mat.SetShaderParameter("tint", new Vector3(tint.R, tint.G, tint.B));
            }
            mat.SetShaderParameter("mat_color", new Vector3(mul.R, mul.G, mul.B));
            mat.SetShaderParameter("wind_amount", windAmount);
            // Wind speed is fixed here at 0.6 for all materials; only the amount varies per
            // species.
            mat.SetShaderParameter("wind_speed", 0.6f);
            mat.SetShaderParameter("alpha_scissor", 0.5f);
            mat.SetShaderParameter("light_dir", new Vector3(0.5f, 0.34f, 0.6f).Normalized());
            mat.SetShaderParameter("ambient", 0.5f);
            mat.SetShaderParameter("sun_strength", 0.7f);
            mat.SetShaderParameter("triplanar", triplanar ? 1f : 0f);
            // A triScale of 0 leaves the shader's default of 0.35.
            if (triScale > 0f) mat.SetShaderParameter("tri_scale", triScale);
            // Non-triplanar foliage is lifted to 1.3 brightness, while triplanar rock and bark
            // stay at 1.
            mat.SetShaderParameter("brightness", triplanar ? 1f : 1.3f);
            mat.SetShaderParameter("is_grass", isGrass ? 1f : 0f);
            mat.SetShaderParameter("mesh_fade_near", meshFadeNear);
            mat.SetShaderParameter("mesh_fade_far", meshFadeFar);
            mat.SetShaderParameter("billboard", billboard ? 1f : 0f);
            // A negative lit leaves the shader default of 1, which applies the sun.
            if (lit >= 0f) mat.SetShaderParameter("lit", lit);
            return mat;
        }

        // Finds the albedo texture and colours: first from the mesh's surface materials, then from the props material.
        private static void ResolveAlbedo(Mesh mesh, Material propsMat, out Texture2D tex, out Color tint, out Color mul)
        {
            // The defaults are a mid-grey tint and a white multiplier; they remain when no
            // material supplies anything.
            tex = null;
            tint = new Color(0.5f, 0.5f, 0.5f);
            mul = new Color(1f, 1f, 1f);
            bool gotTint = false;
            bool gotMul = false;
            if (mesh != null)
            {
                // Surface materials are tried in order, and the first one carrying a texture ends
                // the search.
                for (int i = 0; i < mesh.GetSurfaceCount(); i++)
                    if (Extract(mesh.SurfaceGetMaterial(i), ref tex, ref tint, ref gotTint, ref mul, ref gotMul)) return;
            }
            // The props material is tried only if no surface had a texture. A tint already taken
            // from an untextured surface is kept.
            Extract(propsMat, ref tex, ref tint, ref gotTint, ref mul, ref gotMul);
        }

        private static bool Extract(Material src, ref Texture2D tex, ref Color tint, ref bool gotTint, ref Color mul, ref bool gotMul)
        {
            // Returns true only when a texture is found. Tint is taken from the first
            // BaseMaterial3D seen, even an untextured one.
            if (src is BaseMaterial3D bm)
            {
                if (!gotTint)
                {
                    tint = bm.AlbedoColor;
                    gotTint = true;
                }
                if (bm.AlbedoTexture != null)
                {
                    tex = bm.AlbedoTexture;
                    // The multiplier comes from the first textured material, so a later material
                    // cannot replace it.
                    if (!gotMul)
                    {
                        mul = bm.AlbedoColor;
                        gotMul = true;
                    }
                    return true;
                }
            }
            else if (src is ShaderMaterial sm && sm.Shader != null)
            {
                try
                {
                    Texture2D found = null;
                    string foundName = null;
                    var seen = new List<string>();
                    var col = new Color(1f, 1f, 1f);
                    bool gotCol = false;
                    // Scans every uniform the shader declares. The first colour-like uniform
                    // holding a Color, Vector3 or Vector4 becomes the candidate multiplier, with
                    // alpha forced to 1.
                    foreach (Variant u in sm.Shader.GetShaderUniformList())
                    {
                        var dict = u.AsGodotDictionary();
                        if (!dict.ContainsKey("name")) continue;
                        string uname = dict["name"].AsString();
                        Variant val = sm.GetShaderParameter(uname);
                        string lname = uname.ToLower();
                        // Names are matched case-insensitively by substring, so "BaseColor" and
                        // "leaf_tint" both qualify.
                        if (!gotCol && (lname.Contains("albedo") || lname.Contains("color") || lname.Contains("colour") || lname.Contains("tint") || lname.Contains("diffuse") || lname.Contains("base")))
                        {
                            Color? c = null;
                            if (val.VariantType == Variant.Type.Color)
                            {
                                c = val.As<Color>();
                            }
                            else if (val.VariantType == Variant.Type.Vector3)
                            {
                                var v3 = val.As<Vector3>();
                                c = new Color(v3.X, v3.Y, v3.Z, 1f);
                            }
                            else if (val.VariantType == Variant.Type.Vector4)
                            {
                                var v4 = val.As<Vector4>();
                                c = new Color(v4.X, v4.Y, v4.Z, 1f);
                            }
                            if (c.HasValue)
                            {
                                col = c.Value;
                                gotCol = true;
                                seen.Add($"{uname}=col({c.Value.R:0.00},{c.Value.G:0.00},{c.Value.B:0.00})");
                            }
                        }
                        // Uniforms that do not hold a texture are skipped for the texture search.
                        var t = val.As<Texture2D>();
                        if (t == null) continue;
                        seen.Add($"{uname}({t.GetWidth()}x{t.GetHeight()})");
                        // Exclusions are checked before the colour names, so "normal_texture",
                        // which contains "tex", is rejected as a normal map.
                        bool notColourMap = lname.Contains("normal") || lname.Contains("rough") || lname.Contains("metal") || lname.Contains("orm") || lname.Contains("ao")
                            || lname.Contains("emission") || lname.Contains("noise") || lname.Contains("mask") || lname.Contains("depth") || lname.Contains("height") || lname.Contains("bump");
                        if (notColourMap) continue;
                        bool colourName = lname.Contains("albedo") || lname.Contains("diffuse") || lname.Contains("base") || lname.Contains("color") || lname.Contains("colour")
                            || lname.Contains("main") || lname.Contains("texture") || lname.Contains("tex");
                        // The first texture whose name passes both tests wins; later matches are
                        // only logged.
                        if (colourName && found == null)
                        {
                            found = t;
                            foundName = uname;
                        }
                    }
                    WorldMapRenderLog.Log($"flora shader uniforms [{string.Join(", ", seen)}] -> tex={foundName ?? "NONE"} col={(gotCol ? col.ToString() : "none")}");
                    if (found != null)
                    {
                        tex = found;
                        // The shader's colour becomes the multiplier only with a texture found and
                        // none set earlier.
                        if (!gotMul && gotCol)
                        {
                            mul = col;
                            gotMul = true;
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A failed probe logs the error and falls through, so the material counts as
                    // having no texture.
                    WorldMapRenderLog.Log("flora shader-uniform probe err: " + ex.Message);
                }
            }
            // Materials of other types, or shader materials without a usable texture, report false
            // so the caller keeps looking.
            return false;
        }
    }
}
