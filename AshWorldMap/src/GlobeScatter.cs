/*
 * Places flora instances on a spherical globe from image maps and keeps the resulting Godot
 * MultiMesh nodes under one SubViewport. Build loads the control, elevation and water maps and an
 * optional settings JSON on first use, then walks several Fibonacci point sets over the unit
 * sphere. It rejects points by land, polar latitude, elevation, water and slope, and picks a
 * species for each survivor by biome-weighted rolls from fixed seeds. Tree and prop transforms are
 * gathered per species and queued, and Pump then runs one impostor bake at a time, turning each
 * finished card into a hero group. GrassUpdate, given the camera position, rebuilds a small grass
 * patch under the camera once it stops moving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using AshWorldMap.Render;

namespace AshWorldMap
{
    /// <summary>Scatters flora over the globe, bakes tree impostor cards and keeps a grass patch under the camera.</summary>
    internal static class GlobeScatter
    {
        /// <summary>
        /// These are plain display strings; Build, GrassUpdate and Pump overwrite them as stages
        /// finish or fail.
        /// </summary>
        public static string Status = "off";
        public static string GrassStatus = "off";

        // Canopy bins: forest sample points binned on the sphere (count, direction sum).
        private static readonly Dictionary<(int, int, int), (int n, Vector3 sum)> _canopyBins = new();

        /// <summary>
        /// Set by LayCanopy when at least one forest point was binned. Clear resets it to false but
        /// leaves ForestSample as it was.
        /// </summary>
        public static bool HasForest;
        public static Vector3 ForestSample = Vector3.Up;   // centre of the densest forest bin
        public static string CanopyStatus = "off";

        /// <summary>
        /// Master visibility flag; the detail and hero flags only take effect while this is true.
        /// </summary>
        private static bool _floraOn = true;
        // Clear() calls QueueFree on every node.
        private static readonly List<MultiMeshInstance3D> _nodes = new();
        /// <summary>
        /// Hero groups hold two kinds of node: impostor card groups added by Pump, and real-mesh
        /// props from LayHeroTrees. Both use a fixed large bounding box.
        /// </summary>
        private static readonly List<MultiMeshInstance3D> _heroNodes = new();
        public static string HeroStatus = "off";

        // ======= impostor bake state =======
        private static readonly Dictionary<int, List<Transform3D>> _treeXf = new();
        /// <summary>
        /// Holds species indices and the ClumpJob marker; Pump takes one entry whenever no baker is
        /// running.
        /// </summary>
        private static readonly Queue<int> _bakeQueue = new();
        private static int _bakingSpecies = -1;     // -2 idle, >=0 baking that species, ClumpJob = the grass clump
        public static string ImpostorStatus = "baking…";
        private static Mesh _grassClumpCard;         // shared grass-clump impostor card (null = no clumps)
        /// <summary>
        /// Counts the species whose card produced a hero group; the total is reported in
        /// ImpostorStatus when the queue drains.
        /// </summary>
        private static int _treeCardGroups;

        /// <summary>
        /// Loaded lazily by the first Build and kept across later builds, since Clear does not
        /// reset it.
        /// </summary>
        private static FloraLibrary _lib;
        /// <summary>
        /// Every group is added to this viewport. Clear sets it to null, which stops Pump and
        /// GrassUpdate until Build assigns it again.
        /// </summary>
        private static SubViewport _sv;
        private static float _radius;
        private static ImpostorBaker _baker;

        /// <summary>
        /// Fade distances that EnableMeshFade hands to the body and leaf shaders.
        /// </summary>
        private const float TreeFadeNear = 50f, TreeFadeFar = 90f;
        private const float FloraScale = 0.22f;                   // native globe item scale
        private const int Points = 30000;
        /// <summary>
        /// Together these scale surface elevation into a radial lift of 0.51 × 0.62 = 0.3162 of the
        /// globe radius at full height, before any power curve the caller applies.
        /// </summary>
        private const float MtnHeight = 0.51f, DispFactor = 0.62f;
        private const float ClusterScale = 4.5f;
        private const float WaterCoreCut = 0.30f;                 // water face = no flora
        /// <summary>
        /// Points whose blurred water value exceeds this count as bank points and get riparian
        /// species instead of biome plants.
        /// </summary>
        private const float RiparianWet = 0.25f;
        private const int WaterProxR = 4;                         // ±4 taps for the water proximity blur
        /// <summary>
        /// Share of base-loop land points that roll an accent species instead of a biome plant,
        /// about 6 in 100.
        /// </summary>
        private const float AccentChance = 0.06f;
        private const float SaplingScale = 0.34f;
        private const int CanopyPoints = 160000;
        private const float CanopyScale = 1f, CanopyDensity = 1.05f, CanopyClumpScale = 3.2f;
        private const int HeroPoints = 140000;
        private const float HeroDensity = 0.85f, HeroClumpScale = 3.2f, HeroShowAlt = 25f;
        private const float HeroFadeNear = 64f, HeroFadeFar = 74f;
        /// <summary>
        /// Part of every impostor cache file name; PruneOldCaches deletes PNGs that carry any other
        /// tag.
        /// </summary>
        private const string ImpVer = "v3";

        /// <summary>
        /// The grass shaders receive the fade range and brightness. GrassCell is the lawn grid
        /// spacing, and GrassOverlap widens each tile past its cell.
        /// </summary>
        private const float GrassFadeStart = 34f, GrassFadeEnd = 60f, GrassCell = 1f, GrassOverlap = 2.10f, GrassHeight = 0.5f, GrassBrightness = 0.72f;
        /// <summary>
        /// A lawn cell becomes grassy only if its biome grass density times its cluster noise
        /// exceeds this.
        /// </summary>
        private const float GrassLawnCut = 0.3f;

        /// <summary>
        /// Applies the master flag to all three node lists at once. Base nodes also need _detailVis
        /// and hero nodes need _heroVis, while grass follows v alone.
        /// </summary>
        public static void SetVisible(bool v)
        {
            _floraOn = v;
            // Base and hero nodes show only where their own flags allow it as well.
            foreach (var n in _nodes) if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = v && _detailVis;
            foreach (var n in _heroNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = v && _heroVis;
            foreach (var n in _grassNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = v;
            if (!v) GrassStatus = "off (flora hidden)";
        }

        /// <summary>
        /// Decoded maps are cached as flat row-major arrays (index = y × width + x) together with
        /// their sizes. Each array stays null if its PNG is missing.
        /// </summary>
        private static Color[] _ctl;
        private static int _cw, _ch;
        private static float[] _elev;
        private static int _ew, _eh;
        private static Color[] _water;
        private static int _ww, _wh;
        /// <summary>
        /// Water proximity: a max-filtered copy of the water mask built by BuildWaterProx, the same
        /// size as _water.
        /// </summary>
        private static float[] _wprox;
        /// <summary>
        /// Climate offsets and map orientation read from globe_settings.json; these defaults apply
        /// when the file or a key is missing.
        /// </summary>
        private static float _moistShift, _tempShift;
        private static float _lonSign = 1f, _latSign = 1f, _swapXz = 0f, _lonOff = -0.02f, _landBias = 0f;
        private static float _snowLine = 0.80f;
        /// <summary>
        /// Each loader runs at most once per process, so files changed on disk are not picked up by
        /// a later Build.
        /// </summary>
        private static bool _mapsTried, _settingsTried;
        // ====== localized grass: patch under the camera, settle-gated ======
        private static readonly List<MultiMeshInstance3D> _grassNodes = new();
        /// <summary>
        /// Indices of the grass species. GrassUpdate or BuildClumpParts builds the list lazily, and
        /// Clear resets it.
        /// </summary>
        private static int[] _grassSpecies;
        /// <summary>
        /// Unit direction the current patch was built around; the re-anchor distance is measured
        /// from it.
        /// </summary>
        private static Vector3 _grassAnchor = Vector3.Zero;
        private static Vector3 _lastNadir = Vector3.Zero;        // for the per-frame move estimate
        /// <summary>
        /// _grassActive means a patch exists; _grassHidden means that patch is currently switched
        /// off.
        /// </summary>
        private static bool _grassActive, _grassHidden;
        private const float GrassPatchRadius = 60f;              // 120 m diameter patch
        private const int GrassPerSpecies = 4000;                // x species
        private const float GrassScale = 0.6f;
        private const float GrassReanchor = 20f;                 // move this far (m) -> patch moves WITH the camera
        private const float GrassSettle = 3f;                    // per-frame travel (m) above which the camera counts as moving
        private const float GrassHideHeight = 50f;               // altitude above the surface where grass switches off
        private const int ClumpJob = -1;                          // the grass-clump card is a bake job
        private const float ClumpBuildRadius = 2.2f;
        private const int ClumpTufts = 14;
        private const int ClumpCount = 1300;
        private const float ClumpScale = 0.8f;

        /// <summary>
        /// The file lives under the Godot user data folder and is named imp_v3_ followed by the
        /// species name, so the ImpVer tag is part of every name.
        /// </summary>
        private static string ImpostorCachePath(string species)
        {
            return Path.Combine(ProjectSettings.GlobalizePath("user://ashworldmap_impostors"), $"imp_{ImpVer}_{species}.png");
        }

        /// <summary>
        /// Looks for a prebuilt atlas in flora/impostors, one folder above the running assembly;
        /// any exception while resolving the location gives null.
        /// </summary>
        private static string ShippedAtlasPath(string species)
        {
            try
            {
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return Path.GetFullPath(Path.Combine(dir, "..", "flora", "impostors", $"imp_{ImpVer}_{species}.png"));
            }
            catch { return null; }
        }

        /// <summary>
        /// Every call starts from scratch: Clear frees all nodes and queued bakes, stale caches are
        /// pruned, and maps and settings load on first use only. A missing control map or an empty
        /// flora library ends the build with a status text and no nodes. Any exception is caught,
        /// logged and shown in Status, and nodes added before it stay.
        /// </summary>
        public static void Build(SubViewport sv, float radius)
        {
            try
            {
                // Clear also sets _sv to null, so the viewport has to be assigned after it, as the
                // next line does.
                Clear();
                PruneOldCaches();
                _sv = sv; _radius = radius;
                EnsureSettings();
                EnsureMaps();
                if (_ctl == null) { Status = "no control map"; return; }
                if (_lib == null) { _lib = new FloraLibrary(); _lib.Load(); }
                if (!_lib.Loaded) { Status = "flora lib empty (" + _lib.Status + ")"; return; }
                // The fixed seed 7777 repeats the scatter exactly for the same maps and library.
                // The random stream is drawn only on some branches, so changing a test or its
                // order shifts every later placement.
                var cfg = new TerrainConfig(); var rng = new System.Random(7777);
                // Body and leaf transforms are grouped by species index, and each colour list is
                // kept parallel to its transform list.
                var byMesh = new Dictionary<int, List<Transform3D>>();
                var byLeaf = new Dictionary<int, List<Transform3D>>();
                var byCol = new Dictionary<int, List<Color>>();
                var byLeafCol = new Dictionary<int, List<Color>>();

                // The golden angle, about 2.39996 radians, advances the longitude of each
                // successive Fibonacci point so the set spreads evenly.
                double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
                for (int pi = 0; pi < Points; pi++)
                {
                    // f is the y coordinate, stepping evenly from just under 1 to just above -1.
                    // With Points = 30000 the first point has f = 1 − 0.5 / 30000 × 2 ≈ 0.99997.
                    double f = 1.0 - (pi + 0.5) / Points * 2.0;
                    // rr is the ring radius at height f, which keeps the point on the unit sphere.
                    double rr = Math.Sqrt(Math.Max(0, 1 - f * f)), th = golden * pi;
                    Vector3 n = new Vector3((float)(Math.Cos(th) * rr), (float)f, (float)(Math.Sin(th) * rr));
                    Sample(n, out float elev, out float moist, out float temp, out bool land);
                    // Ocean points and points beyond the snow line are dropped before anything
                    // else is sampled.
                    if (!land || Polar(n) > _snowLine) continue;
                    float height = SampleElev(n);
                    // Very high ground, above 0.82 of the elevation map range, gets no base flora.
                    if (height > 0.82f) continue;
                    float water = WaterAt(n, out float wet);
                    int si; bool takeAccent = false;
                    float tempT = temp + _tempShift;
                    // Open water is rejected here; bank wetness from the blurred proximity map
                    // decides the next branch.
                    if (water > WaterCoreCut) continue;
                    if (wet > RiparianWet)                              // bank plants
                    {
                        // Acceptance scales with wetness: wet = 0.5 keeps a point with probability
                        // 0.3.
                        if (rng.NextDouble() > 0.6 * wet) continue;
                        si = PickRiparian(rng);
                    }
                    else if (height > 0.6f)                             // rocks on high ground
                    {
                        // ClusterMask is at least 0.15, so rock acceptance runs from about 0.05 to
                        // 0.35 and rocks form patches.
                        if (rng.NextDouble() > 0.35 * ClusterMask(n, 31.5f, 31.7f)) continue;
                        si = PickRock(rng);
                    }
                    else
                    {
                        // Shifted moisture and temperature are clamped to 0..1 before the biome
                        // lookup.
                        float moistT = Mathf.Clamp(moist + _moistShift, 0f, 1f);
                        Biome b = BiomeTable.Climate(Mathf.Clamp(tempT, 0f, 1f), moistT, cfg);
                        if (rng.NextDouble() < AccentChance)
                        {
                            si = PickAccent(b, rng);
                            takeAccent = true;
                        }
                        else
                        {
                            // Acceptance is biome openness times canopy noise. In Steppe or
                            // Desert, Accept is 0, so only accents appear there.
                            float pMask = Accept(b) * CanopyMask(n, ClusterScale, 5.0f);
                            if (pMask <= 0f || rng.NextDouble() > pMask) continue;
                            si = PickPlant(b, rng);
                        }
                    }
                    // Every pick method returns -1 when no species qualifies, and such points are
                    // skipped.
                    if (si < 0) continue;
                    var sp = _lib.Species[si];
                    // The lift grows with height^2.3, so low land sits near the base radius.
                    // Height 0.5 gives 0.5^2.3 ≈ 0.203, times 0.3162 ≈ 0.064, so the point sits
                    // 6.4% above the radius.
                    float rad = radius * (1f + Mathf.Pow(height, 2.3f) * MtnHeight * DispFactor);
                    Vector3 p = n * rad;
                    // A uniform scale between the species limits, then shrunk by FloraScale
                    // (0.22).
                    float s = (sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale)) * FloraScale;
                    if (takeAccent && sp.IsTree) s *= SaplingScale;          // accent sapling shaping
                    // OutwardBasis aligns local Y with the surface normal; the extra rotation
                    // about that Y gives each instance a random heading.
                    var basis = OutwardBasis(n) * new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2));
                    var tb = new Transform3D(basis.Scaled(Vector3.One * s), p);
                    // The colour is computed once per point and shared by the body and leaf
                    // instances.
                    Color col = VarColor(tempT, height, rng);
                    if (sp.BodyMesh != null)
                    {
                        Add(byMesh, si, tb);
                        AddC(byCol, si, col);
                    }
                    if (sp.LeafMesh != null)
                    {
                        Add(byLeaf, si, tb);
                        AddC(byLeafCol, si, col);
                    }
                    if (sp.IsTree) Add(_treeXf, si, tb);
                }
                int nodes = 0;
                foreach (var kv in byMesh)
                {
                    // Each species becomes one MultiMesh group, and the body uses AltMat when the
                    // species has one.
                    EnableMeshFade(_lib.Species[kv.Key].BodyMat);
                    AddGroup(_lib.Species[kv.Key].BodyMesh, _lib.Species[kv.Key].AltMat ?? _lib.Species[kv.Key].BodyMat, kv.Value, byCol.GetValueOrDefault(kv.Key));
                    // Only body instances count toward the Status total.
                    nodes += kv.Value.Count;
                }
                foreach (var kv in byLeaf)
                {
                    EnableMeshFade(_lib.Species[kv.Key].LeafMat);
                    AddGroup(_lib.Species[kv.Key].LeafMesh, _lib.Species[kv.Key].LeafMat, kv.Value, byLeafCol.GetValueOrDefault(kv.Key));
                }
                // LayCanopy places nothing; it only finds the densest forest location.
                LayCanopy(cfg, radius);
                // These three hero passes have to run in this order because the first clears
                // _treeXf and the other two append to it.
                LayHeroTrees(cfg, radius);
                LaySnowProps(cfg, radius);
                LayRiparianHero(cfg, radius);
                // One impostor bake per species, one step per Pump().
                foreach (var kv in _treeXf) _bakeQueue.Enqueue(kv.Key);
                // The clump card is always queued last, after every species.
                _bakeQueue.Enqueue(ClumpJob);                    // + the shared grass-clump impostor
                _treeCardGroups = 0; _grassClumpCard = null;
                ImpostorStatus = $"baking {_bakeQueue.Count}…";

                Status = $"{_nodes.Count} groups, {nodes} instances";
                WorldMap.Log("globe flora: " + Status);
            }
            catch (Exception e) { Status = "err: " + e.Message; WorldMap.Log("globe flora err: " + e); }
        }

        /// <summary>
        /// Advances the bake queue by one step per call. With no baker running, it dequeues a job,
        /// creates the baker, starts it and returns. Later calls pump that baker until it reports
        /// Done or Failed, then place its card and go idle. An exception abandons only the current
        /// job, and the rest of the queue continues.
        /// </summary>
        public static void Pump()
        {
            if (_sv == null) return;
            try
            {
                if (_baker == null)
                {
                    if (_bakeQueue.Count == 0)
                    {
                        // The summary replaces the baking text once, after the queue empties;
                        // later calls leave it unchanged.
                        if (ImpostorStatus.StartsWith("baking"))
                            ImpostorStatus = $"{_treeCardGroups} tree cards" + (_grassClumpCard != null ? " + grass clump" : "");
                        return;
                    }
                    _bakingSpecies = _bakeQueue.Dequeue();
                    // Each job gets a fresh baker, and _baker stays non-null for as long as that
                    // job runs.
                    _baker = new ImpostorBaker(8, 96);
                    if (_bakingSpecies == ClumpJob)
                    {
                        var parts = BuildClumpParts();
                        // Without any grass mesh there is nothing to bake, so the job ends here
                        // and _grassClumpCard stays null.
                        if (parts.Count == 0) { _baker = null; _bakingSpecies = -2; return; }
                        _baker.Begin(parts, _sv);
                    }
                    else
                    {
                        var name = _lib.Species[_bakingSpecies].Name;
                        // The baker gets the shipped atlas path as read-only and the user cache
                        // path as writable; both are keyed by species name and ImpVer.
                        _baker.ReadOnlyCachePath = ShippedAtlasPath(name);
                        _baker.CachePath = ImpostorCachePath(name);
                        _baker.Begin(_lib.Species[_bakingSpecies].ImpostorParts(), _sv);
                    }
                    return;
                }
                _baker.Pump();
                // With neither flag set the bake is still running, so the step ends until the next
                // call.
                if (!_baker.Done && !_baker.Failed) return;
                if (!_baker.Failed && _baker.Card != null)
                {
                    // Card fade off; the hero cards get their own near band below.
                    var cardMat = _baker.Card.GetSurfaceCount() > 0 ? _baker.Card.SurfaceGetMaterial(0) as ShaderMaterial : null;
                    // Sets a zero fade range on the card's material before the card is used for
                    // trees or grass.
                    if (cardMat != null) { cardMat.SetShaderParameter("fade_near", 0f); cardMat.SetShaderParameter("fade_far", 0f); }
                    // Resetting _grassActive makes the next settled GrassUpdate rebuild the patch,
                    // so the clumps appear in it.
                    if (_bakingSpecies == ClumpJob) { _grassClumpCard = _baker.Card; _grassActive = false; }
                    else if (_treeXf.TryGetValue(_bakingSpecies, out var xs))
                    {
                        if (cardMat != null)
                        {
                            cardMat.SetShaderParameter("hero_fade_near", HeroFadeNear);
                            cardMat.SetShaderParameter("hero_fade_far", HeroFadeFar);
                        }
                        int n0 = _heroNodes.Count;
                        // bigAabb gives the group a fixed 320-unit cube as its bounds instead of
                        // the card mesh's own.
                        AddGroup(_baker.Card, null, xs, bigAabb: true, into: _heroNodes);
                        for (int k = n0; k < _heroNodes.Count; k++)
                            if (Godot.GodotObject.IsInstanceValid(_heroNodes[k])) _heroNodes[k].Visible = _heroVis && _floraOn;
                        _treeCardGroups++;
                    }
                }
                // -2 marks the slot idle, and the next call starts the next queued job.
                _baker = null; _bakingSpecies = -2;
            }
            catch (Exception e) { WorldMap.Log("globe flora bake err: " + e.Message); _baker = null; _bakingSpecies = -2; }
        }

        // Settle-gated switch: hide the patch when zoomed out or when moving again.
        static void GrassHide()
        {
            foreach (var n in _grassNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = false;
            // _grassHidden lets GrassUpdate show the same nodes again, without a rebuild, when the
            // camera settles near the anchor.
            _grassHidden = true;
        }

        // Detail-only hide: the base flora layer goes, the hero impostors stay.
        private static bool _detailVis = true;
        private static bool _heroVis = true;

        /// <summary>
        /// Returns the label for the ground under a camera position, testing in the same order as
        /// Build: ocean, snow cap, water and high rock, then the climate biome. It returns a dash
        /// before the control map has loaded, and a zero position falls back to straight up.
        /// </summary>
        public static string BiomeUnder(Vector3 camPos)
        {
            if (_ctl == null) return "—";
            Vector3 dir = camPos.LengthSquared() > 1e-6f ? camPos.Normalized() : Vector3.Up;
            Sample(dir, out _, out float moist, out float temp, out bool land);
            if (!land) return "ocean";
            if (Polar(dir) > _snowLine) return "snow cap";
            if (WaterAt(dir, out _) > WaterCoreCut) return "water";
            if (SampleElev(dir) > 0.6f) return "rock / mountain";
            var cfg = new TerrainConfig();
            return BiomeTable.Name(BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), Mathf.Clamp(moist + _moistShift, 0f, 1f), cfg));
        }

        /// <summary>
        /// The early return on an unchanged value keeps repeated calls from touching every node.
        /// </summary>
        public static void SetDetailVisible(bool vis)
        {
            if (vis == _detailVis) return;
            _detailVis = vis;
            // While all flora is hidden, only the flag is recorded; SetVisible later applies it
            // together with its own value to _nodes.
            if (!_floraOn) return;                            // full hide owns the real layer
            foreach (var n in _nodes)
                if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = vis;
        }

        // Localized grass: a 120 m diameter tangent patch under the camera, rebuilt once the camera
        // has settled away from the last anchor, hidden while it moves and switched off when zoomed out.
        public static void GrassUpdate(Vector3 camPos)
        {
            // Does nothing until Build has set a viewport and loaded the library and control map.
            if (_sv == null || _lib == null || !_lib.Loaded || _ctl == null) return;
            if (!_floraOn) return;                              // globe flora hidden: lawn off too
            try
            {
                // The grass species list is built once and reused until Clear resets it.
                if (_grassSpecies == null)
                { var gl = new List<int>();
                  for (int gi = 0; gi < _lib.Species.Count; gi++) if (_lib.Species[gi].IsGrass) gl.Add(gi);
                  _grassSpecies = gl.ToArray(); }
                if (_grassSpecies.Length == 0) return;
                float alt = camPos.Length();
                Vector3 nadir = alt > 0.001f ? camPos / alt : Vector3.Up;
                // How far the tangent centre slid this frame (metres).
                float panM = (nadir - _lastNadir).Length() * _radius;
                _lastNadir = nadir;
                // Above radius + 50 m the patch is hidden but kept, so zooming back in near the
                // same anchor shows it without a rebuild.
                if (alt > _radius + GrassHideHeight)                                   // zoomed out: off
                { if (_grassActive && !_grassHidden) { GrassHide(); GrassStatus = "off (zoom in to see)"; } return; }
                // Within 20 m of the anchor the existing patch is reused and, if hidden, shown
                // again.
                if (_grassActive && (nadir - _grassAnchor).Length() * _radius < GrassReanchor)
                { if (_grassHidden) { foreach (var n in _grassNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = true; _grassHidden = false; } return; }
                // More than 3 m of travel in one call counts as moving. An existing patch is
                // hidden, and nothing is built until a call with less travel.
                if (panM > GrassSettle)
                { if (!_grassHidden && _grassActive) { GrassHide(); GrassStatus = "settling…"; } return; }  // moving again: hide, wait for settled
                // Reached only when the camera has settled and either no patch exists or the
                // anchor is 20 m or more away; the patch is then rebuilt around the current nadir.
                ScatterGrass(nadir);
            }
            catch (Exception e) { WorldMap.Log("globe grass err: " + e.Message); }
        }

        /// <summary>
        /// Frees the old patch, then lays either atlas lawn tiles or per-species tufts. Once the
        /// clump bake has finished it also adds grass-clump cards, and every group goes into
        /// _grassNodes. The anchor must be a unit direction, and it becomes the new patch anchor.
        /// </summary>
        private static void ScatterGrass(Vector3 anchor)
        {
            foreach (var n in _grassNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree();
            _grassNodes.Clear();
            var cfg = new TerrainConfig();
            // The seed comes from the anchor direction, so rebuilding at the same anchor gives the
            // same patch.
            var rng = new System.Random((int)(anchor.X * 9173f + anchor.Y * 2749f + anchor.Z * 6311f) ^ 1301);
            Basis frame = OutwardBasis(anchor);
            // Tangent axes of the anchor frame; offsets along them are measured in metres before
            // being projected back onto the sphere.
            Vector3 tx = frame.X, tz = frame.Z;
            int placed = _lib.Atlas != null && _lib.Atlas.Loaded
                ? LayGrassLawn(anchor, tx, tz, cfg, rng, _lib.Atlas)
                : LayGrassTufts(anchor, tx, tz, cfg, rng);
            int clumps = 0;
            if (_grassClumpCard != null)
            {
                var xs = new List<Transform3D>();
                for (int m = 0; m < ClumpCount; m++)
                {
                    double ang = rng.NextDouble() * Math.PI * 2;
                    // Taking the square root of a uniform value spreads points evenly over the
                    // disc area instead of bunching them at the centre.
                    double dist = Math.Sqrt(rng.NextDouble()) * GrassPatchRadius;
                    Vector3 off = tx * (float)(Math.Cos(ang) * dist) + tz * (float)(Math.Sin(ang) * dist);
                    // The metre offset is added at radius scale and then normalized, giving the
                    // direction under that point.
                    Vector3 dir = (anchor * _radius + off).Normalized();
                    Sample(dir, out _, out float moist, out float temp, out bool land);
                    if (!land || Polar(dir) > _snowLine) continue;
                    float h = SampleElev(dir);
                    // Grass skips ground above 0.55 elevation and open water.
                    if (h > 0.55f || WaterAt(dir, out _) > WaterCoreCut) continue;
                    Biome b = BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), Mathf.Clamp(moist + _moistShift, 0f, 1f), cfg);
                    if (rng.NextDouble() > GrassDensity(b)) continue;
                    // Grass height uses a linear lift of h × 0.3162 of the radius.
                    Vector3 pos = dir * (_radius * (1f + h * MtnHeight * DispFactor));
                    float s = (0.85f + (float)rng.NextDouble() * 0.4f) * ClumpScale;
                    var basis = OutwardBasis(dir) * new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2));
                    xs.Add(new Transform3D(basis.Scaled(Vector3.One * s), pos));
                }
                // No colour list is passed, so the clump instances carry no per-instance colour.
                AddGrass(_grassClumpCard, null, xs, null);
                clumps = xs.Count;
            }
            _grassAnchor = anchor;
            _grassActive = true;
            _grassHidden = false;
            bool lawn = _lib.Atlas != null && _lib.Atlas.Loaded;
            GrassStatus = $"{placed} {(lawn ? "lawn tiles" : "tufts")} + {clumps} clumps, {_grassNodes.Count} groups";
            WorldMap.Log($"globe grass patch: {placed} {(lawn ? "tiles" : "tufts")} in {_grassNodes.Count} groups");
        }

        /// <summary>
        /// Throws GrassPerSpecies darts per grass species into the patch disc, so 3 species give
        /// 12000 tries. Darts are rejected by terrain and by biome grass density. Survivors are
        /// grouped per species with one colour each, and the method returns how many were placed.
        /// </summary>
        private static int LayGrassTufts(Vector3 anchor, Vector3 tx, Vector3 tz, TerrainConfig cfg, System.Random rng)
        {
            var byMesh = new Dictionary<int, List<Transform3D>>();
            var byCol = new Dictionary<int, List<Color>>();
            int total = GrassPerSpecies * _grassSpecies.Length;
            for (int k = 0; k < total; k++)
            {
                double ang = rng.NextDouble() * Math.PI * 2;
                double dist = Math.Sqrt(rng.NextDouble()) * GrassPatchRadius;
                Vector3 off = tx * (float)(Math.Cos(ang) * dist) + tz * (float)(Math.Sin(ang) * dist);
                Vector3 dir = (anchor * _radius + off).Normalized();
                Sample(dir, out _, out float moist, out float temp, out bool land);
                if (!land || Polar(dir) > _snowLine) continue;
                float h = SampleElev(dir);
                if (h > 0.55f || WaterAt(dir, out _) > WaterCoreCut) continue;
                Biome b = BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), Mathf.Clamp(moist + _moistShift, 0f, 1f), cfg);
                if (rng.NextDouble() > GrassDensity(b)) continue;
                // The species is chosen uniformly among the grass species, whatever the biome.
                int si = _grassSpecies[rng.Next(_grassSpecies.Length)];
                var sp = _lib.Species[si];
                Vector3 pos = dir * (_radius * (1f + h * MtnHeight * DispFactor));
                float s = (sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale)) * GrassScale;
                var basis = OutwardBasis(dir) * new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2));
                Add(byMesh, si, new Transform3D(basis.Scaled(Vector3.One * s), pos));
                AddC(byCol, si, VarColor(temp + _tempShift, h, rng));
            }
            int placed = 0;
            foreach (var kv in byMesh)
            {
                var sp = _lib.Species[kv.Key];
                // These parameters are set on the species' shared material, so they apply to every
                // user of that material.
                if (sp.BodyMat != null)
                {
                    sp.BodyMat.SetShaderParameter("fade_start", GrassFadeStart);
                    sp.BodyMat.SetShaderParameter("fade_end", GrassFadeEnd);
                    sp.BodyMat.SetShaderParameter("brightness", GrassBrightness);
                }
                AddGrass(sp.BodyMesh, sp.BodyMat, kv.Value, byCol.GetValueOrDefault(kv.Key));
                placed += kv.Value.Count;
            }
            return placed;
        }

        /// <summary>
        /// Lays a square grid of 1 m cells over the patch disc and marks each cell grassy or not.
        /// For each grassy cell it then picks an atlas tile and a turn from its four neighbours, so
        /// that tiles join at their edges. Returns the number of tiles placed.
        /// </summary>
        private static int LayGrassLawn(Vector3 anchor, Vector3 tx, Vector3 tz, TerrainConfig cfg, System.Random rng, GrassAtlas atlas)
        {
            float tileSize = 1f;
            Mesh any = atlas.AnyMesh();
            if (any != null)
            {
                Vector3 size = any.GetAabb().Size;
                // The tile size is the larger horizontal extent of an atlas mesh, never below 0.1.
                tileSize = Mathf.Max(0.1f, Mathf.Max(size.X, size.Z));
            }
            // Scales tiles to the cell size and then by 2.10 so they overlap; a 2 m tile gives 1 /
            // 2 × 2.10 = 1.05.
            float xzScale = GrassCell / tileSize * GrassOverlap;
            // half = 60 for the 60 m radius and 1 m cell, giving a 121 × 121 grid; the clamp keeps
            // the grid between 9 and 261 cells across.
            int half = Mathf.Clamp((int)(GrassPatchRadius / GrassCell), 4, 130);
            int W = 2 * half + 1;
            float r2 = GrassPatchRadius * GrassPatchRadius;
            bool[] grassy = new bool[W * W];
            // Neighbours outside the grid count as not grassy, so edge cells get border tiles.
            bool G(int i, int j) =>
                i >= -half && i <= half && j >= -half && j <= half && grassy[(j + half) * W + (i + half)];
            float[] heights = new float[W * W];
            for (int gj = -half; gj <= half; gj++)
            {
                for (int gi = -half; gi <= half; gi++)
                {
                    float lx = gi * GrassCell, lz = gj * GrassCell;
                    if (lx * lx + lz * lz > r2) continue;
                    Vector3 dir = (anchor * _radius + tx * lx + tz * lz).Normalized();
                    Sample(dir, out _, out float moist, out float temp, out bool land);
                    if (!land || Polar(dir) > _snowLine) continue;
                    float h = SampleElev(dir);
                    // The height is stored before the height and water tests, and only grassy
                    // cells read it later.
                    heights[(gj + half) * W + (gi + half)] = h;
                    if (h > 0.55f || WaterAt(dir, out _) > WaterCoreCut) continue;
                    float lawn = GrassDensity(BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), Mathf.Clamp(moist + _moistShift, 0f, 1f), cfg))
                                 * ClusterMask(dir, 6.75f, 11.3f);
                    if (lawn > GrassLawnCut) grassy[(gj + half) * W + (gi + half)] = true;
                }
            }
            var byMesh = new Dictionary<Mesh, List<Transform3D>>();
            var byCol = new Dictionary<Mesh, List<Color>>();
            int placed = 0;
            for (int gj = -half; gj <= half; gj++)
            {
                for (int gi = -half; gi <= half; gi++)
                {
                    if (!G(gi, gj)) continue;
                    AdjacencyMesh(atlas, G(gi + 1, gj), G(gi - 1, gj), G(gi, gj + 1), G(gi, gj - 1), out Mesh[] meshes, out float rot);
                    if (meshes == null || meshes.Length == 0) continue;
                    int hash = gi * 73856093 ^ gj * 19349663;
                    // The shift binds tighter than &, so this is (hash >> 1) masked to a
                    // non-negative value, which keeps the modulo index in range.
                    hash = hash >> 1 & int.MaxValue;
                    // The variant depends only on the grid position, so a given cell offset picks
                    // the same variant in every patch.
                    Mesh mesh = meshes[hash % meshes.Length];
                    float h = heights[(gj + half) * W + (gi + half)];
                    Vector3 dir = (anchor * _radius + tx * (gi * GrassCell) + tz * (gj * GrassCell)).Normalized();
                    Vector3 pos = dir * (_radius * (1f + h * MtnHeight * DispFactor));
                    Basis basis = OutwardBasis(dir) * new Basis(Vector3.Up, Mathf.DegToRad(rot)) * Basis.FromScale(new Vector3(xzScale, GrassHeight, xzScale));
                    if (!byMesh.TryGetValue(mesh, out var list))
                    {
                        list = new List<Transform3D>();
                        byMesh[mesh] = list;
                        byCol[mesh] = new List<Color>();
                    }
                    list.Add(new Transform3D(basis, pos));
                    // A fixed temperature of 0.5 leaves out the cold frost term, so only height
                    // and the random shade vary the lawn colour.
                    byCol[mesh].Add(VarColor(0.5f, h, rng));
                    placed++;
                }
            }
            // Lawn fade and brightness are set on the atlas material once, after all tiles are
            // chosen.
            if (atlas.Mat != null)
            {
                atlas.Mat.SetShaderParameter("fade_start", GrassFadeStart);
                atlas.Mat.SetShaderParameter("fade_end", GrassFadeEnd);
                atlas.Mat.SetShaderParameter("brightness", GrassBrightness);
            }
            foreach (var kv in byMesh)
                AddGrass(kv.Key, atlas.Mat, kv.Value, byCol[kv.Key]);
            return placed;
        }

        // Lawn adjacency: neighbour pattern -> mesh set + Y turn (degrees).
        private static void AdjacencyMesh(GrassAtlas a, bool e, bool w, bool n, bool s, out Mesh[] meshes, out float rot)
        {
            switch ((e ? 1 : 0) | (w ? 2 : 0) | (s ? 4 : 0) | (n ? 8 : 0))
            {
                case 0: meshes = a.No; rot = 0f; break;
                case 8: meshes = a.One; rot = 0f; break;
                case 4: meshes = a.One; rot = 180f; break;
                case 2: meshes = a.One; rot = 90f; break;
                case 1: meshes = a.One; rot = 270f; break;
                case 3: meshes = a.TwoStraight; rot = 0f; break;
                case 12: meshes = a.TwoStraight; rot = 270f; break;
                case 9: meshes = a.TwoCorner; rot = 270f; break;
                case 5: meshes = a.TwoCorner; rot = 180f; break;
                case 10: meshes = a.TwoCorner; rot = 0f; break;
                case 6: meshes = a.TwoCorner; rot = 90f; break;
                case 11: meshes = a.Three; rot = 0f; break;
                case 7: meshes = a.Three; rot = 180f; break;
                case 13: meshes = a.Three; rot = 270f; break;
                case 14: meshes = a.Three; rot = 90f; break;
                default: meshes = a.Four; rot = 0f; break;
            }
            // A missing variant set falls back to Four, then to No.
            if (meshes == null || meshes.Length == 0)
                meshes = a.Four != null && a.Four.Length != 0 ? a.Four : a.No;
        }

        /// <summary>
        /// Builds the part list for the clump bake: 14 grass tufts drawn from a fixed seed inside a
        /// 2.2 m disc. Each tuft gets its own scale and heading, in local space with Y up.
        /// </summary>
        private static List<(Mesh, Material, Transform3D)> BuildClumpParts()
        {
            var parts = new List<(Mesh, Material, Transform3D)>();
            if (_grassSpecies == null)
            {
                var gl = new List<int>();
                for (int gi = 0; gi < _lib.Species.Count; gi++) if (_lib.Species[gi].IsGrass) gl.Add(gi);
                _grassSpecies = gl.ToArray();
            }
            if (_grassSpecies.Length == 0) return parts;
            var rng = new System.Random(4242);
            for (int t = 0; t < ClumpTufts; t++)
            {
                var sp = _lib.Species[_grassSpecies[rng.Next(_grassSpecies.Length)]];
                if (sp.BodyMesh == null) continue;
                // Brightness is set here on the shared material before the bake.
                sp.BodyMat?.SetShaderParameter("brightness", GrassBrightness);
                double ang = rng.NextDouble() * Math.PI * 2;
                double dist = Math.Sqrt(rng.NextDouble()) * ClumpBuildRadius;
                Vector3 off = new Vector3((float)(Math.Cos(ang) * dist), 0f, (float)(Math.Sin(ang) * dist));
                float s = sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale);
                Basis basis = new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2)).Scaled(Vector3.One * s);
                parts.Add((sp.BodyMesh, sp.BodyMat, new Transform3D(basis, off)));
            }
            return parts;
        }

        /// <summary>
        /// Probability that a grass dart survives in each biome; biomes not listed get 0.
        /// </summary>
        private static float GrassDensity(Biome b)
        {
            switch (b)
            {
                case Biome.Grassland: return 0.95f;
                case Biome.Savanna: return 0.8f;
                case Biome.Steppe: return 0.55f;
                case Biome.TemperateForest: return 0.5f;
                case Biome.Tropical: return 0.5f;
                case Biome.Taiga: return 0.38f;
                case Biome.SnowForest: return 0.28f;
                case Biome.Tundra: return 0.14f;
                case Biome.Desert: return 0.05f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Works like AddGroup, but always registers the node in _grassNodes and keeps the default
        /// bounds.
        /// </summary>
        private static void AddGrass(Mesh mesh, Material mat, List<Transform3D> inst, List<Color> cols)
        {
            if (mesh == null || inst == null || inst.Count == 0) return;
            // Colours are used only when there is exactly one per instance; otherwise the group
            // has none.
            bool useCols = cols != null && cols.Count == inst.Count;
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = useCols };
            mm.Mesh = mesh;
            mm.InstanceCount = inst.Count;
            for (int i = 0; i < inst.Count; i++)
            {
                mm.SetInstanceTransform(i, inst[i]);
                if (useCols) mm.SetInstanceColor(i, cols[i]);
            }
            var mmi = new MultiMeshInstance3D { Multimesh = mm };
            if (mat != null) mmi.MaterialOverride = mat;
            _sv.AddChild(mmi);
            _grassNodes.Add(mmi);
        }

        /// <summary>
        /// Deletes imp_*.png files in the user cache whose names lack the current ImpVer prefix. A
        /// file that cannot be deleted is skipped silently, and other errors are logged.
        /// </summary>
        private static void PruneOldCaches()
        {
            try
            {
                string dir = ProjectSettings.GlobalizePath("user://ashworldmap_impostors");
                if (!Directory.Exists(dir)) return;
                string keep = $"imp_{ImpVer}_";
                int pruned = 0;
                foreach (string file in Directory.GetFiles(dir, "imp_*.png"))
                {
                    if (Path.GetFileName(file).StartsWith(keep)) continue;
                    try { File.Delete(file); pruned++; }
                    catch { }
                }
                if (pruned > 0) WorldMap.Log($"globe flora: pruned {pruned} stale impostor cache(s)");
            }
            catch (Exception e) { WorldMap.Log("globe flora cache prune err: " + e.Message); }
        }

        /// <summary>
        /// Frees every node, empties the queues and transform tables, resets the visibility flags
        /// and bake state, and drops the viewport. The flora library, the loaded maps and the
        /// settings stay loaded.
        /// </summary>
        public static void Clear()
        {
            foreach (var n in _nodes) if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree();
            foreach (var n in _heroNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree();
            foreach (var n in _grassNodes) if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree();
            _nodes.Clear();
            _heroNodes.Clear();
            _grassNodes.Clear();
            _treeXf.Clear();
            _bakeQueue.Clear();
            _heroVis = true;
            _detailVis = true;
            _grassSpecies = null;
            _grassActive = false;
            _grassHidden = false;
            _floraOn = true;
            _lastNadir = Vector3.Zero;
            _grassClumpCard = null;
            _treeCardGroups = 0;
            ImpostorStatus = "baking…";
            _baker = null;
            _bakingSpecies = -2;
            // With _sv null, Pump and GrassUpdate return at once until the next Build.
            _sv = null;
            HasForest = false;
            CanopyStatus = "off";
        }

        /// <summary>
        /// Appends to a per-species list, creating the list on first use.
        /// </summary>
        private static void Add(Dictionary<int, List<Transform3D>> d, int si, Transform3D xf)
        {
            if (!d.TryGetValue(si, out var list)) { list = new List<Transform3D>(); d[si] = list; }
            list.Add(xf);
        }

        private static void AddC(Dictionary<int, List<Color>> d, int si, Color c)
        {
            if (!d.TryGetValue(si, out var list)) { list = new List<Color>(); d[si] = list; }
            list.Add(c);
        }

        /// <summary>
        /// The shade is a random grey between 0.86 and 1. Frost adds up to 0.5 for elevation from
        /// 0.62 to 0.82 and up to 0.35 for temperature below 0.3, capped at 0.6. Elevation 0.72 and
        /// temperature 0.15 give 0.25 + 0.175 = 0.425 of the way toward pale blue-white.
        /// </summary>
        private static Color VarColor(float temp, float elev, System.Random rng)
        {
            float shade = 1f - 0.14f * (float)rng.NextDouble();
            float frost = Mathf.Clamp((elev - 0.62f) / 0.2f, 0f, 1f) * 0.5f + Mathf.Clamp((0.3f - temp) / 0.3f, 0f, 1f) * 0.35f;
            return new Color(shade, shade, shade, 1f).Lerp(new Color(0.86f, 0.89f, 0.96f, 1f), Mathf.Min(frost, 0.6f));
        }

        /// <summary>
        /// Weighted pick among species with a positive AccentWeight. The biome weight is floored at
        /// 0.12, so an accent species still appears in biomes where its weight is 0.
        /// </summary>
        private static int PickAccent(Biome b, System.Random rng)
        {
            float total = 0f;
            for (int i = 0; i < _lib.Species.Count; i++)
            {
                var sp = _lib.Species[i];
                if (sp.AccentWeight <= 0f) continue;
                total += sp.AccentWeight * Mathf.Max(sp.WeightFor(b), 0.12f);
            }
            // Makes two passes over the same weights: the first sums them, the second subtracts
            // from a random point in that sum until it reaches zero. Weights 0.2, 0.5 and 0.3 with
            // r = 0.6 give 0.4, then -0.1, so index 1 is picked.
            if (total <= 0f) return -1;
            float r = (float)rng.NextDouble() * total;
            for (int i = 0; i < _lib.Species.Count; i++)
            {
                var sp = _lib.Species[i];
                if (sp.AccentWeight <= 0f) continue;
                r -= sp.AccentWeight * Mathf.Max(sp.WeightFor(b), 0.12f);
                if (r <= 0f) return i;
            }
            // Reached only if rounding leaves r just above zero after the last species.
            return -1;
        }

        /// <summary>
        /// Builds one MultiMesh node from a transform list, with optional per-instance colours and
        /// a material override. It adds the node under the viewport and records it in into, or in
        /// _nodes by default. Null or empty input adds nothing.
        /// </summary>
        private static void AddGroup(Mesh mesh, Material mat, List<Transform3D> inst, List<Color> cols = null, bool bigAabb = false, List<MultiMeshInstance3D> into = null)
        {
            if (mesh == null || inst == null || inst.Count == 0) return;
            bool useCols = cols != null && cols.Count == inst.Count;
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = useCols };
            mm.Mesh = mesh;
            mm.InstanceCount = inst.Count;
            // Fixed bounds of 320 units per side, centred on the globe origin.
            if (bigAabb) mm.CustomAabb = new Aabb(new Vector3(-160f, -160f, -160f), new Vector3(320f, 320f, 320f));
            for (int i = 0; i < inst.Count; i++)
            {
                mm.SetInstanceTransform(i, inst[i]);
                if (useCols) mm.SetInstanceColor(i, cols[i]);
            }
            var mmi = new MultiMeshInstance3D { Multimesh = mm };
            if (mat != null) mmi.MaterialOverride = mat;
            _sv.AddChild(mmi);
            (into ?? _nodes).Add(mmi);
        }

        /// <summary>
        /// Works like SetDetailVisible, but for the hero groups.
        /// </summary>
        public static void SetHeroVisible(bool vis)
        {
            if (vis == _heroVis) return;
            _heroVis = vis;
            // While flora is hidden only the flag changes; SetVisible applies it to the nodes.
            if (!_floraOn) return;
            foreach (var n in _heroNodes)
                if (Godot.GodotObject.IsInstanceValid(n)) n.Visible = vis;
        }

        /// <summary>
        /// Null materials are ignored.
        /// </summary>
        private static void EnableMeshFade(ShaderMaterial m)
        {
            if (m == null) return;
            m.SetShaderParameter("mesh_fade_near", TreeFadeNear);
            m.SetShaderParameter("mesh_fade_far", TreeFadeFar);
        }

        /// <summary>
        /// Samples 160000 points with the canopy rules and bins the accepted ones on the sphere,
        /// only to find the densest forest cell; it adds no nodes.
        /// </summary>
        private static void LayCanopy(TerrainConfig cfg, float radius)
        {
            if (_lib == null) return;
            var rng = new System.Random(4242);
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int pi = 0; pi < CanopyPoints; pi++)
            {
                double f = 1.0 - (pi + 0.5) / CanopyPoints * 2.0;
                double rr = Math.Sqrt(Math.Max(0, 1 - f * f)), th = golden * pi;
                Vector3 n = new Vector3((float)(Math.Cos(th) * rr), (float)f, (float)(Math.Sin(th) * rr));
                Sample(n, out _, out float moist, out float temp, out bool land);
                if (!land || Polar(n) > _snowLine || SampleElev(n) > 0.6f || WaterAt(n, out _) > WaterCoreCut) continue;
                float moistT = Mathf.Clamp(moist + _moistShift, 0f, 1f);
                Biome b = BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), moistT, cfg);
                // CanopyFor chooses the canopy species, and that species' biome weight scales
                // acceptance.
                int si = _lib.CanopyFor(b, rng);
                if (si < 0) continue;
                float p = CanopyDensity * _lib.Species[si].WeightFor(b) * CanopyMask(n, CanopyClumpScale, 9.3f);
                if (p <= 0f || rng.NextDouble() > p) continue;
                // Each axis is scaled by 12 and rounded: direction (0.5, 0.7, 0.51) lands in cell
                // (6, 8, 6).
                var key = ((int)Math.Round(n.X * 12f), (int)Math.Round(n.Y * 12f), (int)Math.Round(n.Z * 12f));
                if (!_canopyBins.TryGetValue(key, out var bin)) bin = (0, Vector3.Zero);
                _canopyBins[key] = (bin.n + 1, bin.sum + n);
            }
            int densest = 0, total = 0;
            foreach (var kv in _canopyBins)
            {
                total += kv.Value.n;
                // Strict greater-than keeps the first bin met during enumeration when two bins
                // have the same count.
                if (kv.Value.n > densest)
                {
                    densest = kv.Value.n;
                    // The normalized sum of the bin's directions is its mean direction on the
                    // sphere.
                    ForestSample = kv.Value.sum.Normalized();
                    HasForest = true;
                }
            }
            _canopyBins.Clear();
            CanopyStatus = "terrain-blended";
            WorldMapRenderLog.Log($"flora LayCanopy(sample-only): {total} forest pts, densest={densest}, forest={(HasForest ? ForestSample.ToString("0.00") : "NONE")}");
        }

        /// <summary>
        /// Places tall species on flat, low, dry land with seed 9137. Baked species collect in
        /// _treeXf and become impostor cards in Pump. Other hero props become real-mesh groups
        /// right away, hidden at first.
        /// </summary>
        private static void LayHeroTrees(TerrainConfig cfg, float radius)
        {
            if (_lib == null) return;
            var rng = new System.Random(9137);
            // From here on _treeXf holds only hero transforms; the snow and riparian passes that
            // follow append to it.
            _treeXf.Clear();
            var props = new Dictionary<int, List<Transform3D>>();
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int pi = 0; pi < HeroPoints; pi++)
            {
                double f = 1.0 - (pi + 0.5) / HeroPoints * 2.0;
                double rr = Math.Sqrt(Math.Max(0, 1 - f * f)), th = golden * pi;
                Vector3 n = new Vector3((float)(Math.Cos(th) * rr), (float)f, (float)(Math.Sin(th) * rr));
                Sample(n, out _, out float moist, out float temp, out bool land);
                if (!land || Polar(n) > _snowLine) continue;
                float height = SampleElev(n);
                // Height 0.48 and slope 0.05 are stricter limits than the base loop uses, which
                // keeps hero trees off hills.
                if (height > 0.48f || SlopeAt(n) > 0.05f || WaterAt(n, out _) > WaterCoreCut) continue;
                float moistT = Mathf.Clamp(moist + _moistShift, 0f, 1f);
                Biome b = BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), moistT, cfg);
                int si = HeroFor(b, rng);
                if (si < 0) continue;
                float p = HeroDensity * _lib.Species[si].WeightFor(b) * CanopyMask(n, HeroClumpScale, 9.3f);
                if (p <= 0f || rng.NextDouble() > p) continue;
                var sp = _lib.Species[si];
                float rad = radius * (1f + Mathf.Pow(height, 2.3f) * MtnHeight * DispFactor);
                float s = sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale);
                // SinkFrac × scale moves the base below the surface along the normal.
                Vector3 pos = n * (rad - sp.SinkFrac * s);
                var basis = OutwardBasis(n) * new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2));
                var xf = new Transform3D(basis.Scaled(Vector3.One * s), pos);
                if (sp.Baked) Add(_treeXf, si, xf);
                else Add(props, si, xf);
            }
            foreach (var kv in props)
            {
                var sp = _lib.Species[kv.Key];
                int n0 = _heroNodes.Count;
                AddGroup(sp.BodyMesh, sp.AltMat ?? sp.BodyMat, kv.Value, null, true, _heroNodes);
                for (int k = n0; k < _heroNodes.Count; k++)
                    if (Godot.GodotObject.IsInstanceValid(_heroNodes[k])) _heroNodes[k].Visible = false;
            }
            int trees = 0;
            foreach (var kv in _treeXf) trees += kv.Value.Count;
            int propCount = 0;
            foreach (var kv in props) propCount += kv.Value.Count;
            // Hero groups start hidden; SetHeroVisible(true) shows them, including cards that Pump
            // adds later.
            _heroVis = false;
            HeroStatus = $"{trees} hero trees + {propCount} props";
            WorldMapRenderLog.Log($"flora LayHeroTrees: {trees} trees queued for impostor bake, {propCount} props placed as real meshes");
        }

        /// <summary>
        /// Adds a polar ramp over 0.13 above the snow line to a height ramp from 0.6 to 0.9, so the
        /// result ranges from 0 to 2. With the default snow line of 0.8, polar 0.865 alone gives
        /// 0.5, the threshold LaySnowProps uses.
        /// </summary>
        private static float SnowCover(Vector3 dir)
        {
            float polar = Mathf.SmoothStep(_snowLine, _snowLine + 0.13f, Polar(dir));
            float high = Mathf.SmoothStep(0.6f, 0.9f, SampleElev(dir));
            return polar + high;
        }

        /// <summary>
        /// Scatters species flagged as snow props over white ground and appends them to _treeXf, so
        /// they get impostor cards too.
        /// </summary>
        private static void LaySnowProps(TerrainConfig cfg, float radius)
        {
            if (_lib == null) return;
            var snow = new List<int>();
            for (int i = 0; i < _lib.Species.Count; i++)
                if (_lib.Species[i].SnowProp) snow.Add(i);
            if (snow.Count == 0) return;
            var rng = new System.Random(24680);
            var bySpecies = new Dictionary<int, List<Transform3D>>();
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            int placed = 0;
            for (int pi = 0; pi < HeroPoints; pi++)
            {
                double f = 1.0 - (pi + 0.5) / HeroPoints * 2.0;
                double rr = Math.Sqrt(Math.Max(0, 1 - f * f)), th = golden * pi;
                Vector3 n = new Vector3((float)(Math.Cos(th) * rr), (float)f, (float)(Math.Sin(th) * rr));
                Sample(n, out _, out float moist, out float temp, out bool land);
                if (!land || Polar(n) > 0.95f || SnowCover(n) < 0.5f || WaterAt(n, out _) > WaterCoreCut || SlopeAt(n) > 0.14f) continue;
                float height = SampleElev(n);
                if (height > 0.86f) continue;
                Biome b = BiomeTable.Climate(Mathf.Clamp(temp + _tempShift, 0f, 1f), Mathf.Clamp(moist + _moistShift, 0f, 1f), cfg);
                float total = 0f;
                foreach (int si in snow) total += _lib.Species[si].WeightFor(b);
                // Acceptance is 60% of the summed snow weights, so a weight total above about 1.67
                // always accepts.
                if (total <= 0f || rng.NextDouble() > total * 0.6f) continue;
                float r = (float)rng.NextDouble() * total;
                int pick = -1;
                foreach (int si in snow)
                {
                    r -= _lib.Species[si].WeightFor(b);
                    if (r <= 0f) { pick = si; break; }
                }
                if (pick < 0) continue;
                var sp = _lib.Species[pick];
                float rad = radius * (1f + Mathf.Pow(height, 2.3f) * MtnHeight * DispFactor);
                float s = sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale);
                Vector3 pos = n * (rad - sp.SinkFrac * s);
                var basis = OutwardBasis(n) * new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2));
                Add(bySpecies, pick, new Transform3D(basis.Scaled(Vector3.One * s), pos));
                placed++;
            }
            foreach (var kv in bySpecies)
                foreach (var xf in kv.Value) Add(_treeXf, kv.Key, xf);
            WorldMapRenderLog.Log($"flora LaySnowProps: {placed} snow props on white terrain ({snow.Count} species)");
        }

        /// <summary>
        /// Places bank shrubs and some birches near water with seed 31313, looking species up by
        /// fixed names. It stops early when no water map was loaded or when neither of the two main
        /// bush names exists.
        /// </summary>
        private static void LayRiparianHero(TerrainConfig cfg, float radius)
        {
            int Sp(string name)
            {
                for (int i = 0; i < _lib.Species.Count; i++)
                    if (_lib.Species[i].Name == name) return i;
                return -1;
            }
            if (_lib == null || _water == null) return;
            int bushForest = Sp("bush_forest");
            int shrubMeadow = Sp("shrub_meadow");
            int bushDry = Sp("bush_dry");
            int deadbush = Sp("deadbush_desert");
            int birch = Sp("tree_birch");
            if (bushForest < 0 && shrubMeadow < 0) return;
            var rng = new System.Random(31313);
            var bySpecies = new Dictionary<int, List<Transform3D>>();
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            int placed = 0;
            for (int pi = 0; pi < HeroPoints; pi++)
            {
                double f = 1.0 - (pi + 0.5) / HeroPoints * 2.0;
                double rr = Math.Sqrt(Math.Max(0, 1 - f * f)), th = golden * pi;
                Vector3 n = new Vector3((float)(Math.Cos(th) * rr), (float)f, (float)(Math.Sin(th) * rr));
                Sample(n, out _, out float moist, out float temp, out bool land);
                if (!land || Polar(n) > _snowLine || WaterAt(n, out float wet) > WaterCoreCut || wet < RiparianWet) continue;
                float height = SampleElev(n);
                if (height > 0.55f || SlopeAt(n) > 0.06f) continue;
                // Maps wetness 0.25..0.62 onto bank 0..1; wet 0.435 gives 0.5.
                float bank = Mathf.Clamp((wet - RiparianWet) / 0.37f, 0f, 1f);
                float mask = CanopyMask(n, 9f, 51.3f);
                // Acceptance runs from 0.3 × mask at the outer edge of the bank to the full mask
                // at the waterline.
                if (rng.NextDouble() > (0.3f + 0.7f * bank) * mask) continue;
                float tempT = Mathf.Clamp(temp + _tempShift, 0f, 1f);
                float moistT = Mathf.Clamp(moist + _moistShift, 0f, 1f);
                Biome b = BiomeTable.Climate(tempT, moistT, cfg);
                bool dry = b == Biome.Desert || b == Biome.Savanna || b == Biome.Steppe;
                double roll = rng.NextDouble();
                int si;
                // Dry biomes use dry bushes away from the water. Elsewhere about 16% of points get
                // birch and the rest split evenly between bush_forest and shrub_meadow, each
                // falling back to another name when missing.
                if (dry && bank < 0.55f)
                    si = roll < 0.5 && bushDry >= 0 ? bushDry : deadbush >= 0 ? deadbush : bushForest;
                else if (!dry && roll < 0.16f && birch >= 0)
                    si = birch;
                else
                    si = roll < 0.5 && bushForest >= 0 ? bushForest : shrubMeadow >= 0 ? shrubMeadow : bushForest;
                if (si < 0) continue;
                var sp = _lib.Species[si];
                float rad = radius * (1f + Mathf.Pow(height, 2.3f) * MtnHeight * DispFactor);
                float s = sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale);
                Vector3 pos = n * rad;
                var basis = OutwardBasis(n) * new Basis(Vector3.Up, (float)(rng.NextDouble() * Math.PI * 2));
                Add(bySpecies, si, new Transform3D(basis.Scaled(Vector3.One * s), pos));
                placed++;
            }
            foreach (var kv in bySpecies)
                foreach (var xf in kv.Value) Add(_treeXf, kv.Key, xf);
            WorldMapRenderLog.Log($"flora LayRiparianHero: {placed} bank plants");
        }

        /// <summary>
        /// Takes a finite difference over a 0.014 unit step along the two tangent axes; the result
        /// is in elevation-map units, not per metre.
        /// </summary>
        private static float SlopeAt(Vector3 dir)
        {
            Basis frame = OutwardBasis(dir);
            float h0 = SampleElev(dir);
            float hx = SampleElev((dir + frame.X * 0.014f).Normalized());
            float hz = SampleElev((dir + frame.Z * 0.014f).Normalized());
            return Mathf.Sqrt((hx - h0) * (hx - h0) + (hz - h0) * (hz - h0));
        }

        /// <summary>
        /// Hero species are those that are baked or marked as hero props, and never snow props.
        /// </summary>
        private static bool HeroEligible(FloraSpecies sp)
        {
            return (sp.Baked || sp.HeroProp) && !sp.SnowProp;
        }

        private static int HeroFor(Biome b, System.Random rng)
        {
            float total = 0f;
            for (int i = 0; i < _lib.Species.Count; i++)
                if (HeroEligible(_lib.Species[i])) total += _lib.Species[i].WeightFor(b);
            if (total <= 0f) return -1;
            float r = (float)rng.NextDouble() * total;
            for (int i = 0; i < _lib.Species.Count; i++)
            {
                if (!HeroEligible(_lib.Species[i])) continue;
                r -= _lib.Species[i].WeightFor(b);
                if (r <= 0f) return i;
            }
            return -1;
        }

        /// <summary>
        /// Base-loop plants exclude rocks, grass, accent-only species, canopy patches, trees and
        /// any name starting with "dead".
        /// </summary>
        private static bool PlantEligible(FloraSpecies sp)
        {
            return !sp.IsRock && !sp.IsGrass && !sp.AccentOnly && !sp.IsCanopyPatch && !sp.Name.StartsWith("dead") && !sp.IsTree;
        }

        private static int PickPlant(Biome b, System.Random rng)
        {
            float total = 0f;
            for (int i = 0; i < _lib.Species.Count; i++)
                if (PlantEligible(_lib.Species[i])) total += _lib.Species[i].WeightFor(b);
            if (total <= 0f) return -1;
            float r = (float)rng.NextDouble() * total;
            for (int i = 0; i < _lib.Species.Count; i++)
            {
                if (!PlantEligible(_lib.Species[i])) continue;
                r -= _lib.Species[i].WeightFor(b);
                if (r <= 0f) return i;
            }
            return -1;
        }

        /// <summary>
        /// Uniform choice among the rock species; the list is rebuilt on every call.
        /// </summary>
        private static int PickRock(System.Random rng)
        {
            var rocks = new List<int>();
            for (int i = 0; i < _lib.Species.Count; i++)
                if (_lib.Species[i].IsRock) rocks.Add(i);
            if (rocks.Count != 0) return rocks[rng.Next(rocks.Count)];
            return -1;
        }

        /// <summary>
        /// Weighted by RiparianWeight alone, over all species, with no biome factor.
        /// </summary>
        private static int PickRiparian(System.Random rng)
        {
            float total = 0f;
            for (int i = 0; i < _lib.Species.Count; i++) total += _lib.Species[i].RiparianWeight;
            if (total <= 0f) return -1;
            float r = (float)rng.NextDouble() * total;
            for (int i = 0; i < _lib.Species.Count; i++)
            {
                r -= _lib.Species[i].RiparianWeight;
                if (r <= 0f) return i;
            }
            return -1;
        }

        /// <summary>
        /// Base-loop plant acceptance per biome; 0 means only accents appear there.
        /// </summary>
        private static float Accept(Biome b)
        {
            switch (b)
            {
                case Biome.Tropical: return 0.95f;
                case Biome.TemperateForest: return 0.9f;
                case Biome.Taiga: return 0.82f;
                case Biome.SnowForest: return 0.62f;
                case Biome.Grassland: return 0.06f;
                case Biome.Savanna: return 0.12f;
                case Biome.Steppe: return 0f;
                case Biome.Desert: return 0f;
                case Biome.Tundra: return 0.02f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Returns a frame with Y along up and X and Z tangent. Near the poles (|up.Y| &gt; 0.99)
        /// the reference axis switches to Right, because the cross product with Up would vanish
        /// there.
        /// </summary>
        private static Basis OutwardBasis(Vector3 up)
        {
            up = up.Normalized();
            Vector3 refAxis = Mathf.Abs(up.Y) > 0.99f ? Vector3.Right : Vector3.Up;
            Vector3 x = refAxis.Cross(up).Normalized();
            Vector3 z = x.Cross(up).Normalized();
            return new Basis(x, up, z);
        }

        /// <summary>
        /// Loads control.png, elevation.png and water.png from the folder above the assembly into
        /// flat arrays, and any missing file leaves its array null. Errors are logged, and because
        /// _mapsTried is set first, loading is never retried.
        /// </summary>
        private static void EnsureMaps()
        {
            if (_mapsTried) return;
            _mapsTried = true;
            try
            {
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string ctlPath = Path.GetFullPath(Path.Combine(dir, "..", "control.png"));
                string elevPath = Path.GetFullPath(Path.Combine(dir, "..", "elevation.png"));
                if (File.Exists(ctlPath))
                {
                    Image img = Image.LoadFromFile(ctlPath);
                    _cw = img.GetWidth(); _ch = img.GetHeight();
                    _ctl = new Color[_cw * _ch];
                    for (int y = 0; y < _ch; y++)
                        for (int x = 0; x < _cw; x++)
                            _ctl[y * _cw + x] = img.GetPixel(x, y);
                }
                if (File.Exists(elevPath))
                {
                    Image img = Image.LoadFromFile(elevPath);
                    _ew = img.GetWidth(); _eh = img.GetHeight();
                    _elev = new float[_ew * _eh];
                    for (int y = 0; y < _eh; y++)
                        for (int x = 0; x < _ew; x++)
                            _elev[y * _ew + x] = img.GetPixel(x, y).R;
                }
                string waterPath = Path.GetFullPath(Path.Combine(dir, "..", "water.png"));
                if (File.Exists(waterPath))
                {
                    Image img = Image.LoadFromFile(waterPath);
                    _ww = img.GetWidth(); _wh = img.GetHeight();
                    _water = new Color[_ww * _wh];
                    for (int y = 0; y < _wh; y++)
                        for (int x = 0; x < _ww; x++)
                            _water[y * _ww + x] = img.GetPixel(x, y);
                    // Requires _water to be filled first.
                    BuildWaterProx();
                }
                else WorldMap.Log("globe flora: no water.png (no riverbank flora this build)");
            }
            catch (Exception e) { WorldMap.Log("globe flora maps err: " + e.Message); }
        }

        // Water proximity: max-filter of the water mask, wrapping in longitude, clamped in latitude.
        private static void BuildWaterProx()
        {
            // Runs two separable passes of a 9-tap max (±4 pixels): rows wrap around and columns
            // clamp at the poles. For x = 1 and d = -4 the index is ((−3 % W) + W) % W = W − 3.
            int count = _ww * _wh;
            float[] wm = new float[count];
            // Water strength is the larger of the red and green channels.
            for (int i = 0; i < count; i++) wm[i] = Mathf.Max(_water[i].R, _water[i].G);
            float[] horiz = new float[count];
            for (int y = 0; y < _wh; y++)
                for (int x = 0; x < _ww; x++)
                {
                    float m = 0f;
                    for (int d = -WaterProxR; d <= WaterProxR; d++)
                    {
                        int xx = ((x + d) % _ww + _ww) % _ww;
                        m = Mathf.Max(m, wm[y * _ww + xx]);
                    }
                    horiz[y * _ww + x] = m;
                }
            _wprox = new float[count];
            for (int y = 0; y < _wh; y++)
                for (int x = 0; x < _ww; x++)
                {
                    float m = 0f;
                    for (int d = -WaterProxR; d <= WaterProxR; d++)
                    {
                        int yy = Mathf.Clamp(y + d, 0, _wh - 1);
                        m = Mathf.Max(m, horiz[yy * _ww + x]);
                    }
                    _wprox[y * _ww + x] = m;
                }
        }

        /// <summary>
        /// Reads optional climate shifts and orientation values from globe_settings.json beside the
        /// maps. A missing file, bad JSON or a root that is not an object keeps every default.
        /// </summary>
        private static void EnsureSettings()
        {
            if (_settingsTried) return;
            _settingsTried = true;
            try
            {
                string path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "..", "globe_settings.json"));
                if (!File.Exists(path))
                {
                    WorldMap.Log("globe flora: no globe_settings.json (0 climate shifts)");
                    return;
                }
                var json = new Json();
                if (json.Parse(File.ReadAllText(path)) != Error.Ok || json.Data.VariantType != Variant.Type.Dictionary) return;
                Godot.Collections.Dictionary d = json.Data.AsGodotDictionary();
                _moistShift = GetF(d, "moist_shift", 0f);
                _tempShift = GetF(d, "temp_shift", 0f);
                _lonSign = GetF(d, "lon_sign", 1f);
                _latSign = GetF(d, "lat_sign", 1f);
                _swapXz = GetF(d, "swap_xz", 0f);
                _lonOff = GetF(d, "lon_off", -0.02f);
                _landBias = GetF(d, "land_bias", 0f);
                _snowLine = GetF(d, "snow_line", 0.8f);
                WorldMap.Log($"globe flora: moist {_moistShift:0.00} temp {_tempShift:0.00} lon_off {_lonOff:0.00} snow {_snowLine:0.00}");
            }
            catch (Exception e) { WorldMap.Log("globe flora settings err: " + e.Message); }
        }

        /// <summary>
        /// A missing key gives the default; values are read as numbers.
        /// </summary>
        private static float GetF(Godot.Collections.Dictionary d, string k, float def)
        {
            if (!d.ContainsKey(k)) return def;
            return (float)d[k].AsDouble();
        }

        /// <summary>
        /// Returns open-water strength at the direction's pixel and sets wet from the proximity
        /// map, which can be higher near water. Without a water map both are 0, so no point counts
        /// as water or bank.
        /// </summary>
        private static float WaterAt(Vector3 dir, out float wet)
        {
            wet = 0f;
            if (_water == null) return 0f;
            Uv(dir, out float u, out float v);
            int x = Mathf.Clamp((int)(u * _ww), 0, _ww - 1);
            int y = Mathf.Clamp((int)(v * _wh), 0, _wh - 1);
            Color c = _water[y * _ww + x];
            wet = _wprox != null ? _wprox[y * _ww + x] : Mathf.Max(c.R, c.G);
            return Mathf.Max(c.R, c.G);
        }

        /// <summary>
        /// Value noise remapped so the result stays in 0.15..1; the phase shifts the noise pattern
        /// so different masks don't line up.
        /// </summary>
        private static float ClusterMask(Vector3 dir, float scale, float phase)
        {
            float v = Noise3(dir * scale + new Vector3(phase, phase * 0.7f, phase * 1.3f));
            return 0.15f + 0.85f * Mathf.SmoothStep(0.4f, 0.75f, v);
        }

        /// <summary>
        /// The result is zero where the base noise is below 0.4 and rises to full above 0.6. A
        /// finer noise octave then scales it to between 0.65 and 1 of that value.
        /// </summary>
        private static float CanopyMask(Vector3 dir, float scale, float phase)
        {
            float v = Noise3(dir * scale + new Vector3(phase, phase * 0.7f, phase * 1.3f));
            float detail = Noise3(dir * (scale * 2.3f) + new Vector3(phase * 1.7f, phase, phase * 0.5f));
            return Mathf.SmoothStep(0.4f, 0.6f, v) * (0.65f + 0.35f * detail);
        }

        /// <summary>
        /// Trilinear value noise: random values at the 8 lattice corners are blended with
        /// smoothstep weights 3t² − 2t³, giving a result in 0..1.
        /// </summary>
        private static float Noise3(Vector3 p)
        {
            int x0 = (int)Mathf.Floor(p.X);
            int y0 = (int)Mathf.Floor(p.Y);
            int z0 = (int)Mathf.Floor(p.Z);
            float fx = p.X - x0, fy = p.Y - y0, fz = p.Z - z0;
            float sx = fx * fx * (3f - 2f * fx);
            float sy = fy * fy * (3f - 2f * fy);
            float sz = fz * fz * (3f - 2f * fz);
            float c000 = Hash(x0, y0, z0);
            float c100 = Hash(x0 + 1, y0, z0);
            float c010 = Hash(x0, y0 + 1, z0);
            float c110 = Hash(x0 + 1, y0 + 1, z0);
            float c001 = Hash(x0, y0, z0 + 1);
            float c101 = Hash(x0 + 1, y0, z0 + 1);
            float c011 = Hash(x0, y0 + 1, z0 + 1);
            float c111 = Hash(x0 + 1, y0 + 1, z0 + 1);
            float a0 = Mathf.Lerp(c000, c100, sx);
            float a1 = Mathf.Lerp(c010, c110, sx);
            float b0 = Mathf.Lerp(c001, c101, sx);
            float b1 = Mathf.Lerp(c011, c111, sx);
            return Mathf.Lerp(Mathf.Lerp(a0, a1, sy), Mathf.Lerp(b0, b1, sy), sz);
        }

        /// <summary>
        /// Integer hash with wrapping multiplication, masked to a non-negative value and divided by
        /// int.MaxValue to give 0..1.
        /// </summary>
        private static float Hash(int x, int y, int z)
        {
            int h = x * 374761393 + y * 668265263 + z * 1274126177;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & int.MaxValue) / (float)int.MaxValue;
        }

        /// <summary>
        /// Converts a direction to equirectangular map coordinates. With default settings,
        /// direction (1, 0, 0) gives lon = −0.02π, so u = −0.01 + 0.5 = 0.49 and v = 0.5. u wraps
        /// into 0..1, and v is clamped below 1 so the row index stays inside the map.
        /// </summary>
        private static void Uv(Vector3 dir, out float u, out float v)
        {
            dir = dir.Normalized();
            float lat = Mathf.Asin(Mathf.Clamp(dir.Y, -1f, 1f));
            float lon = (_swapXz < 0.5f ? Mathf.Atan2(-dir.Z, dir.X) : Mathf.Atan2(dir.X, dir.Z)) * _lonSign + _lonOff * Mathf.Pi;
            u = lon / Mathf.Tau + 0.5f;
            u = u - Mathf.Floor(u);
            v = 0.5f - lat * _latSign / Mathf.Pi;
            v = Mathf.Clamp(v, 0f, 0.999f);
        }

        /// <summary>
        /// 0 at the equator and 1 at either pole; y = 0.951 gives about 0.8, the default snow line.
        /// </summary>
        private static float Polar(Vector3 dir)
        {
            return Mathf.Abs(Mathf.Asin(Mathf.Clamp(dir.Y, -1f, 1f))) / (Mathf.Pi / 2f);
        }

        /// <summary>
        /// Nearest-pixel read of the control map: R is elevation, G moisture, B temperature, and
        /// alpha above 0.5 marks land. Requires _ctl to be loaded.
        /// </summary>
        private static void Sample(Vector3 dir, out float elev, out float moist, out float temp, out bool land)
        {
            Uv(dir, out float u, out float v);
            Color c = _ctl[Mathf.Clamp((int)(v * _ch), 0, _ch - 1) * _cw + Mathf.Clamp((int)(u * _cw), 0, _cw - 1)];
            elev = c.R;
            moist = c.G;
            temp = c.B;
            land = c.A > 0.5f;
        }

        private static float SampleElev(Vector3 dir)
        {
            // Without an elevation map every point reads as height 0.
            if (_elev == null) return 0f;
            Uv(dir, out float u, out float v);
            return _elev[Mathf.Clamp((int)(v * _eh), 0, _eh - 1) * _ew + Mathf.Clamp((int)(u * _ew), 0, _ew - 1)];
        }
    }
}
