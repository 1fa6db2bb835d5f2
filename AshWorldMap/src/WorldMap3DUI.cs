/*
 * Builds and runs an in-game 3D globe map inside its own SubViewport. Open creates a canvas layer
 * and a viewport with its own 3D world, then fills it with a starfield, the splat-shaded planet,
 * an atmosphere shell, one oriented marker root per discovered location, a home settlement, a
 * caravan token and the flora scatter, and finally the overlay panels. All state lives in static
 * fields, so only one globe can exist at a time; Close frees the canvas and nulls those fields,
 * while the splat material and cached textures survive for the next Open. Each Tick eases the
 * camera's smoothed yaw, pitch, distance and pan toward the desired values that input writes, then
 * updates the caravan, scatter, bake and diagnostic readouts. A left click picks the nearest
 * front-facing marker along the camera ray, and Travel closes the globe, opens the game's
 * expedition menu and preselects the destination on a deferred call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;

namespace AshWorldMap
{
    /// <summary>
    /// 3D rotatable globe world map. Shows every location you've discovered on a sphere
    /// you can spin/zoom on. Click a marker for its name + a Travel button that launches the game's own
    /// expedition flow.
    ///
    /// Coordinates: 2D x[0,1] wraps horizontally, y[0,1] maps to latitude. On the sphere centred at the
    /// origin (Radius 95): lat = (y − 0.5)·π (+north), lon = x·2π; nodes that carry a State use their own
    /// Lat/Lon instead. Picking casts a camera ray and takes the nearest marker it passes close to.
    /// </summary>
    internal static partial class WorldMap3DUI
    {
        // ---------------- state ----------------
        private static CanvasLayer _canvas;
        /// <summary>
        /// Render target for the whole globe scene. Every 3D node built in this class is added
        /// under it, and it sits under the container and canvas, so freeing the canvas frees the
        /// scene as well.
        /// </summary>
        private static SubViewport _sv;              // owns the 3D world (OwnWorld3D = true)
        /// <summary>
        /// Full-rect container that stretches _sv to its own size and receives mouse input through
        /// GuiInput. Pick reads the mouse position in this container's local space.
        /// </summary>
        private static SubViewportContainer _svc;
        private static Camera3D _cam;
        /// <summary>
        /// One entry per visible location: the node data, its world position on the sphere surface
        /// (direction times Radius) and the ring mesh that Select recolours. Pick and DestDirForDec
        /// scan this list linearly, and it is rebuilt whole, never patched.
        /// </summary>
        private static readonly List<(MapNode n, Vector3 pos, MeshInstance3D m)> _markers = new List<(MapNode, Vector3, MeshInstance3D)>();
        private static readonly List<Node3D> _markerRoots = new List<Node3D>();   // runtime roots whose children carry _markers meshes (so we can free them)
        /// <summary>
        /// Filled by Select; the title starts as a hint that depends on whether any markers exist.
        /// </summary>
        private static Label _infoTitle, _infoStatus, _infoDesc;
        private static Button _travelBtn;
        /// <summary>
        /// _selected and _selectedMesh are set together by Select and cleared together; Select uses
        /// the old pair to give the previous ring back its faction colour.
        /// </summary>
        private static MapNode _selected;
        private static MeshInstance3D _selectedMesh;
        /// <summary>
        /// Set by BuildBarePlanet. ToggleBake and CycleDiag do nothing while it is null, and Close
        /// clears it.
        /// </summary>
        private static MeshInstance3D _planetMesh;
        /// <summary>
        /// The dev and diagnostic panels are created only in a dev session. Code that touches them
        /// checks IsInstanceValid, because they are freed along with the canvas.
        /// </summary>
        private static Panel _devPanel;
        private static Label _devLabel;
        private static Panel _diagPanel;
        private static Label _diagLabel;

        // Globe/camera movement: RMB orbit, MMB pan, wheel dolly, Shift+wheel FOV, WASD orbit, F focus.
        private const float Radius = 95f;
        /// <summary>
        /// With Radius 95, Mk is about 2.26. Every marker size and offset, the caravan token and
        /// the pick radius are multiplied by it, so changing Radius rescales all of them together.
        /// </summary>
        private const float Mk = Radius / 42f;       // scales all marker geometry so the globe isn't dwarfed by markers
        /// <summary>
        /// Largest perpendicular distance, in world units, allowed between the click ray and a
        /// marker's head point for a hit: 3.4 × 2.26 ≈ 7.7.
        /// </summary>
        private const float PickRadius = 3.4f * Mk;
        /// <summary>
        /// Orbiting turns 0.01 radian per pixel of mouse motion. Panning moves PanSens × the
        /// current smoothed distance per pixel, so at distance 161.5 one pixel pans about 0.26
        /// units.
        /// </summary>
        private const float OrbitSens = 0.01f, PanSens = 0.0016f;
        /// <summary>
        /// Smoothing is the rate of Tick's exponential ease. Each frame closes 1 − e^(−12·dt) of
        /// the gap, about 18% at 60 fps. The pitch limits of ±1.4 rad are roughly ±80°.
        /// </summary>
        private const float Smoothing = 12f, MinPitch = -1.4f, MaxPitch = 1.4f;    // near-full vertical orbit; horizontal yaw unlimited
        // Zoomed out the camera looks straight down; as you zoom in it eases into an oblique CamObliqueDeg view.
        private const float CamObliqueDeg = 28f;
        /// <summary>
        /// Camera distance from the globe centre is held between 121 and 190, which is 26 to 95
        /// units above the surface. ApplyCamera maps this range onto a 0..1 zoom factor.
        /// </summary>
        private const float MinDist = 121f, MaxDist = 190f;
        private const float MinFov = 15f, MaxFov = 100f;               // telephoto (max zoom-in) .. very wide

        /// <summary>
        /// Desired (D) and smoothed pan offsets added to the camera focus point. Both are reset to
        /// zero on open and when F is pressed.
        /// </summary>
        private static Vector3 _targetD, _target;
        /// <summary>
        /// True while the right or middle button is held. They are set from button press and
        /// release events and cleared on Close, so a release that happens while the map is closed
        /// cannot leave a drag stuck on.
        /// </summary>
        private static bool _orbiting, _panning;
        /// <summary>
        /// Timestamp of the previous Tick in milliseconds, used to derive dt.
        /// </summary>
        private static ulong _lastMs;
        /// <summary>
        /// Desired camera values, written by input, by Open and by the F key. _fov has no smoothed
        /// twin: it is applied to the camera directly.
        /// </summary>
        private static float _yawD = 0.7f, _pitchD = 0.45f, _distD = 161.5f, _fov = 55f;
        /// <summary>
        /// Smoothed values that ApplyCamera actually uses. Tick eases them toward the desired ones,
        /// and Snap copies the desired ones across in one step.
        /// </summary>
        private static float _yaw = 0.7f, _pitch = 0.45f, _dist = 161.5f;

        // colony camera position, restored on close
        private static bool _camSaved;
        /// <summary>
        /// Captured from the game's camera target on Open. Close restores it only when _camSaved
        /// shows that the capture succeeded.
        /// </summary>
        private static Vector3 _colonyCamPos;

        // ---------------- planet textures / materials ----------------
        private static Texture2D _planetTexCache;
        /// <summary>
        /// Star texture built once and reused on every later open.
        /// </summary>
        private static Texture2D _starTexCache;
        /// <summary>
        /// Loaded lazily by SampleLayer and dropped on Close, so a changed file is read again on
        /// the next open.
        /// </summary>
        private static Image _ctlImg, _elevImg;   // diag dump samples of control.png / elevation.png
        private const bool TextureDevMode = true;
        /// <summary>
        /// Lambert shader compiled once and shared by every non-planet surface of globe.glb.
        /// </summary>
        private static Godot.Shader _globeShader;
        /// <summary>
        /// The single splat material. It is built on the first GetSplatMat call and is not cleared
        /// by Close, so the biome array and data textures load once and later opens reuse them. The
        /// debug, bake and camera code reach the shader through this field.
        /// </summary>
        private static ShaderMaterial _splatMat;
        /// <summary>
        /// 256-entry sRGB-to-linear table, built on first use by ComputeLayerAvg.
        /// </summary>
        private static float[] _srgbLut;
        /// <summary>
        /// Set before the file is read, so LoadGlobeSettings runs its body at most once even when
        /// the file fails to load.
        /// </summary>
        private static bool _globeSettingsLoaded;
        /// <summary>
        /// The JSON keys are used directly as shader uniform names by GetSplatMat.
        /// </summary>
        private static readonly Dictionary<string, float> _globeSettings = new Dictionary<string, float>();   // shader overrides from globe_settings.json
        /// <summary>
        /// Fixed light direction passed to every shader here; each shader normalises light_dir
        /// again before using it.
        /// </summary>
        private static readonly Vector3 SunDir = new Vector3(0.5f, 0.45f, 0.6f).Normalized();
        /// <summary>
        /// The 2:1 size of the procedural fallback planet, so one pixel covers the same angle in
        /// longitude and latitude.
        /// </summary>
        private const int PlanetW = 2048, PlanetH = 1024;
        /// <summary>
        /// Written by a background task in PregenAsync and read on the main thread by
        /// MakePlanetTexture. It is volatile so the reference published by the worker is seen; a
        /// null just means the main thread computes the pixels itself.
        /// </summary>
        private static volatile byte[] _planetPixels;

        /// <summary>
        /// Biome texture layers in array order. The splat shader addresses them by index: grass
        /// 0–2, sand 3–5, dunes 6–8, forest 9, savanna 10, plains 11–13, dirt 14, rock 15–17, scree
        /// 18, moss 19, tundra 20, snow 21–23, swamp 24, bog 25, marsh 26, mud 27, beach 28, ice
        /// 29, dirt 30. Reordering these names, or a file missing at load time, shifts every later
        /// slot the shader relies on.
        /// </summary>
        private static readonly string[] BiomeLayers =
        {
            "grass_wild_01", "grass_wild_02", "grass_wild_03", "sand_desert_01", "sand_desert_02", "sand_desert_03",
            "dunes_sand_01", "dunes_sand_02", "dunes_sand_03", "forest_floor_01", "savanna_01", "plains_dry_01",
            "plains_dry_02", "plains_dry_03", "dirt_bare_03", "rock_mountain_01", "rock_mountain_02", "rock_mountain_03",
            "scree_01", "moss_rock_01", "tundra_01", "snow_fresh_01", "snow_packed_01", "snow_icy_01", "swamp_01",
            "bog_01", "marsh_01", "mud_01", "beach_01", "ice_01", "dirt_bare_01"
        };
        /// <summary>
        /// Starts as 32 mid-grey (0.5) entries. ComputeLayerAvg overwrites entry i with the linear
        /// average colour of the i-th layer that actually loaded.
        /// </summary>
        internal static readonly Vector3[] BiomeAvg = BuildAvgSeed();   // linear-space average colour per biome layer

        private static readonly Color HomeColor = new Color(0.3f, 0.72f, 0.45f, 1f);
        /// <summary>
        /// Palette for the procedural fallback planet. ComputePlanetPixels picks or blends these
        /// colours by elevation, temperature and moisture.
        /// </summary>
        private static readonly Color DeepSea = new Color(0.03f, 0.11f, 0.28f, 1f);
        private static readonly Color Sea = new Color(0.08f, 0.31f, 0.55f, 1f);
        private static readonly Color Shallow = new Color(0.19f, 0.54f, 0.65f, 1f);
        private static readonly Color Beach = new Color(0.84f, 0.78f, 0.55f, 1f);
        private static readonly Color Desert = new Color(0.81f, 0.72f, 0.45f, 1f);
        private static readonly Color Savanna = new Color(0.67f, 0.66f, 0.37f, 1f);
        private static readonly Color Grass = new Color(0.36f, 0.55f, 0.27f, 1f);
        private static readonly Color Forest = new Color(0.17f, 0.41f, 0.19f, 1f);
        private static readonly Color Jungle = new Color(0.1f, 0.33f, 0.13f, 1f);
        private static readonly Color Tundra = new Color(0.55f, 0.57f, 0.47f, 1f);
        private static readonly Color Rock = new Color(0.46f, 0.4f, 0.33f, 1f);
        private static readonly Color Snow = new Color(0.95f, 0.96f, 0.98f, 1f);

        // ---------------- travel ----------------
        private const float TravelDaysMin = 0.5f;
        /// <summary>
        /// DistanceTravelDays maps the angle from home to destination linearly onto this range: the
        /// same spot gives 0.5 days and the antipode gives 12, before TravelSpeedMult divides the
        /// result.
        /// </summary>
        private const float TravelDaysMax = 12f;
        /// <summary>
        /// Divisor for that travel time. Values below 0.01 are treated as 0.01, so zero or negative
        /// speeds cannot divide by zero.
        /// </summary>
        public static float TravelSpeedMult = 1f;

        // ---------------- visual toggles (the debug lever) ----------------
        public static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);

        /// <summary>
        /// Open and Close both check IsOpen themselves, so calling Toggle repeatedly alternates
        /// cleanly between the two.
        /// </summary>
        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        /// <summary>
        /// Steps the splat shader's debug view 0 → 1 → 2 → 3 → 0. The value is kept as a float
        /// because the shader uniform is a float, and GetSplatMat builds the material first if it
        /// does not exist yet.
        /// </summary>
        public static void CycleDebug()
        {
            if (!IsOpen) return;
            _debugMode = (_debugMode + 1f) % 4f;
            GetSplatMat()?.SetShaderParameter("debug_mode", _debugMode);
        }

        /// <summary>
        /// Hides or shows the whole scatter layer. BuildOverlay resets the flag to visible on every
        /// open.
        /// </summary>
        public static void ToggleFlora()
        {
            if (!IsOpen) return;
            _floraVisible = !_floraVisible;
            GlobeScatter.SetVisible(_floraVisible);
        }

        /// <summary>The developer HUD — hidden by default so the globe is an unobstructed view.</summary>
        public static void ToggleDevHud()
        {
            // Does nothing outside a dev session, because the panel is only created there.
            // BuildOverlay sets the flag back to hidden on each open.
            if (_devPanel != null && GodotObject.IsInstanceValid(_devPanel)) { _devHud = !_devHud; _devPanel.Visible = _devHud; }
        }

        /// <summary>Dev action: flip the planet between the live splat-shader planet and a baked texture.</summary>
        public static void ToggleBake()
        {
            // Hands the live splat material, the planet mesh and the shader source to GlobeBake,
            // which switches the planet between the two looks.
            if (!IsOpen || _planetMesh == null) return;
            GlobeBake.Toggle(_sv, GetSplatMat(), _planetMesh, TriplanarSplatShaderCode);
        }

        // ---------------- diagnostic pages ----------------
        // 0 = off. 1 = overview. 2..10 = a render/texture channel drawn on the globe (GlobeDiag). 11 cities,
        // 12 caravans, 13 flora/meshes. [Z] cycles.
        private static int _diagView;

        /// <summary>
        /// Advances through 14 pages, numbered 0..13, and wraps back to 0. Pages 2–10 drive a
        /// GlobeDiag channel drawn on the globe; every other page switches the channel off, so
        /// moving from page 10 to page 11 restores normal planet shading while the text pages are
        /// shown.
        /// </summary>
        public static void CycleDiag()
        {
            if (!IsOpen || _planetMesh == null) return;
            _diagView = (_diagView + 1) % 14;
            // Channel is the page minus one: page 2 gives channel 1, page 10 gives channel 9, and
            // pages 0, 1 and 11–13 give 0.
            int channel = _diagView >= 2 && _diagView <= 10 ? _diagView - 1 : 0;
            if (channel > 0) GlobeDiag.Show(channel, _sv, GetSplatMat(), _planetMesh, TriplanarSplatShaderCode);
            else GlobeDiag.Off(_planetMesh);
            // The panel is visible on every page except 0.
            if (_diagPanel != null && GodotObject.IsInstanceValid(_diagPanel)) _diagPanel.Visible = _diagView != 0;
            RefreshDiag();
        }

        /// <summary>
        /// Rebuilds the diagnostic text. Tick calls it every frame so the pages show live values;
        /// the early return keeps it cheap on page 0 or when no panel exists, as in non-dev
        /// sessions.
        /// </summary>
        private static void RefreshDiag()
        {
            if (_diagView == 0 || _diagLabel == null || !GodotObject.IsInstanceValid(_diagLabel)) return;
            string body;
            if (_diagView == 1) body = DiagOverview();
            else if (_diagView <= 10) body = "RENDER / TEXTURE\n" + GlobeDiag.Status + "\n\n" + GlobeDiag.Legend(_diagView - 1) + "\n\n(the channel is drawn ON the globe — read it there)";
            else if (_diagView == 11) body = DiagCities();
            else if (_diagView == 12) body = DiagCaravans();
            else body = DiagFlora();
            // Header plus the body chosen above, written into the label on every refresh.
            _diagLabel.Text =
                $"WORLDMAP DIAGNOSTICS    page {_diagView}/13    [Z] next   [.] dump png+txt\n" +
                "------------------------------------------------------\n" + body;
        }

        /// <summary>Writes a PNG of the current view plus a text readout (camera, reticle uv, centre colour and the
        /// data layers sampled under the reticle) to the temp folder.</summary>
        public static void DumpDiag()
        {
            if (!IsOpen) return;
            try
            {
                // A PNG and a TXT share one numbered base name in the system temp folder.
                string tmp = Path.GetTempPath();
                // On the first call, scans the temp folder for earlier shots and starts one past
                // the highest number found; for example, files _003 and _007 make the next dump 8.
                // File names whose suffix doesn't parse as an integer are ignored.
                if (_dumpN < 0)  // resume numbering across dumps AND game restarts
                { _dumpN = 0; foreach (string f in Directory.GetFiles(tmp, "ashworldmap_shot_*.png"))
                    if (int.TryParse(Path.GetFileNameWithoutExtension(f).Replace("ashworldmap_shot_", ""), out int n) && n >= _dumpN) _dumpN = n + 1; }
                // Numbers are zero-padded to three digits. Past 999 they simply get longer, and
                // the scan above still parses them.
                string baseName = Path.Combine(tmp, $"ashworldmap_shot_{_dumpN:000}");
                _dumpN++;
                string pngPath = baseName + ".png";
                string txtPath = baseName + ".txt";

                // Reads back the SubViewport's last rendered frame. If the viewport or its texture
                // is gone, shot stays null: no PNG is written, the centre colour stays black and
                // the size reads 0x0.
                Image shot = _sv?.GetTexture()?.GetImage();
                Color centre = new Color(0f, 0f, 0f, 1f);
                int w = 0, h = 0;
                if (shot != null)
                {
                    w = shot.GetWidth();
                    h = shot.GetHeight();
                    // Converted to RGBA8 so that GetPixel and SavePng work on a known layout.
                    if (shot.GetFormat() != Image.Format.Rgba8) shot.Convert(Image.Format.Rgba8);
                    shot.SavePng(pngPath);
                    // Averages the 3×3 block around the screen centre, clamped to the image edge,
                    // so the reticle colour is less sensitive to a single noisy pixel.
                    int cx = w / 2, cy = h / 2;
                    float r = 0f, g = 0f, b = 0f;
                    int count = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            Color px = shot.GetPixel(Mathf.Clamp(cx + dx, 0, w - 1), Mathf.Clamp(cy + dy, 0, h - 1));
                            r += px.R; g += px.G; b += px.B; count++;
                        }
                    centre = new Color(r / count, g / count, b / count, 1f);
                }

                // Direction from the globe centre to the camera. It falls back to straight up if
                // the camera is missing or sits at the origin.
                Vector3 dir = _cam != null && _cam.GlobalPosition.LengthSquared() > 1e-6f ? _cam.GlobalPosition.Normalized() : Vector3.Up;
                float lat = Mathf.Asin(Mathf.Clamp(dir.Y, -1f, 1f));
                // Longitude uses atan2(−z, x), the same convention as the splat shader's
                // control-map lookup with swap_xz 0, lon_sign 1 and lon_off 0. u moves it half a
                // turn into 0..1 (lon 0 gives u 0.5), and v runs from 0 at the north pole to 1 at
                // the south pole.
                float lon = Mathf.Atan2(-dir.Z, dir.X);
                float u = Mathf.PosMod(lon / Mathf.Tau + 0.5f, 1f);
                float v = Mathf.Clamp(0.5f - lat / Mathf.Pi, 0f, 1f);
                // Height of the camera above the surface sphere of radius 95.
                float alt = _cam == null ? 0f : _cam.GlobalPosition.Length() - Radius;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("ASHWORLDMAP DIAGNOSTIC DUMP");
                sb.AppendLine($"channel         {GlobeDiag.Status}");
                sb.AppendLine($"planet shading  {GlobeBake.Status}");
                sb.AppendLine($"camera          alt {alt,4:0}u   lat {Mathf.RadToDeg(lat):0.0}   lon {Mathf.RadToDeg(lon):0.0}");
                sb.AppendLine($"reticle uv      ({u:0.0000}, {v:0.0000})  [equirect, default convention — approx if globe tuning offsets are non-zero]");
                sb.AppendLine($"centre RGB      ({centre.R:0.000}, {centre.G:0.000}, {centre.B:0.000})   <- meaning depends on the ACTIVE channel (see GlobeDiag legend)");
                // Samples the raw control and elevation images under the reticle uv, so the
                // numbers can be compared with what the active channel draws there.
                sb.AppendLine($"control @retcl  elev/moist/temp/land = {SampleLayer(ref _ctlImg, "control.png", u, v)}");
                sb.AppendLine($"elevation @rtcl r = {SampleLayer(ref _elevImg, "elevation.png", u, v)}");
                sb.AppendLine($"viewport        {w}x{h}");
                sb.AppendLine($"biome @ camera  {GlobeScatter.BiomeUnder(_cam != null ? _cam.GlobalPosition : Vector3.Up * Radius)}");
                // The whole readout is written in one call, replacing any file with the same name.
                File.WriteAllText(txtPath, sb.ToString());
                WorldMap.Log("diag dump -> " + pngPath + " + " + txtPath);
            }
            catch (Exception e) { WorldMap.Log("diag dump FAILED: " + e.Message); }
        }

        /// <summary>Sample one mod data image (loaded lazily into <paramref name="cache"/>) at an equirect uv.</summary>
        private static string SampleLayer(ref Image cache, string file, float u, float v)
        {
            // The image is loaded once per cache slot. A missing file returns "(missing)" without
            // caching anything, so it is checked again on the next dump. Any exception becomes
            // "(err)" rather than aborting the dump.
            try
            {
                if (cache == null)
                {
                    string path = ModFilePath(file);
                    if (!File.Exists(path)) return "(missing)";
                    cache = Image.LoadFromFile(path);
                }
                // LoadFromFile can yield null, so the cache is checked again after the load.
                if (cache == null) return "(load fail)";
                // uv is scaled to pixel indices and clamped: u 0.5 on a 2048-wide image reads
                // column 1024, and u 1.0 is pulled back to the last column.
                int x = Mathf.Clamp((int)(u * cache.GetWidth()), 0, cache.GetWidth() - 1);
                int y = Mathf.Clamp((int)(v * cache.GetHeight()), 0, cache.GetHeight() - 1);
                Color c = cache.GetPixel(x, y);
                return $"({c.R:0.000}, {c.G:0.000}, {c.B:0.000}, {c.A:0.000})";
            }
            catch { return "(err)"; }
        }

        // ---------------- diag API panels (on-disk data + live scene API snapshots) ----------------
        private static string DiagOverview()
        {
            // Draw and primitive counts come from the SubViewport's own counters for its visible
            // pass, so they cover only the globe scene. VRAM is the engine-wide monitor, converted
            // from bytes to MB.
            int draws = (int)VpInfo(RenderingServer.ViewportRenderInfo.DrawCallsInFrame);
            double tris = VpInfo(RenderingServer.ViewportRenderInfo.PrimitivesInFrame) / 1e6;
            double vram = Mon(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
            Vector3 camPos = _cam != null ? _cam.GlobalPosition : Vector3.Up * Radius;
            // Reports only whether each data file exists on disk, not whether it loaded correctly.
            bool control = File.Exists(ModFilePath("control.png")), elev = File.Exists(ModFilePath("elevation.png")), wt = File.Exists(ModFilePath("water.png"));
            // Any exception from the game's world or expedition manager leaves the flag false
            // instead of breaking the page.
            bool caravan = false; try { caravan = Ascent.Worlds.World.Active?.ExpeditionManager?.Current != null; } catch { }
            return
                "OVERVIEW\n" +
                $"perf     {_fpsEma,3:0} fps   {draws} draws   {tris:0.0}M tris   {vram:0} MB vram\n" +
                $"camera   alt {camPos.Length() - Radius:0}u\n" +
                $"shading  {GlobeBake.Status}\n" +
                $"data     control:{(control ? "ok" : "MISSING")}  elevation:{(elev ? "ok" : "MISSING")}  water:{(wt ? "ok" : "MISSING")}  biomes:{BiomeAvg.Length}\n" +
                $"cities   {WorldMap.AllNodes.Count} discovered\n" +
                $"flora    {GlobeScatter.Status}\n" +
                $"caravan  {(caravan ? "active expedition" : "none")}\n" +
                "\nPAGES:  1 overview · 2-10 render/texture channels · 11 cities · 12 caravans · 13 flora/meshes";

        }

        /// <summary>
        /// Summarises every discovered node by faction and size, then lists the first rows with
        /// their coordinates, state and discovery day.
        /// </summary>
        private static string DiagCities()
        {
            var nodes = WorldMap.AllNodes;
            // With no nodes, a short hint is returned and no table is built.
            if (nodes.Count == 0) return "CITIES\n(none discovered yet — discover sites in-game, or via the dev console, to populate)";
            // Sorted, so factions are listed alphabetically. An empty or null style is counted
            // under "?".
            var byStyle = new SortedDictionary<string, int>();
            int small = 0, med = 0, large = 0;
            foreach (var n in nodes)
            {
                string s = string.IsNullOrEmpty(n.Style) ? "?" : n.Style;
                byStyle[s] = byStyle.TryGetValue(s, out int c) ? c + 1 : 1;
                // Any size other than "large" or "medium", including null, counts as small.
                if (n.Size == "large") large++; else if (n.Size == "medium") med++; else small++;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append($"CITIES   {nodes.Count} total   (small {small} / med {med} / large {large})\nby faction: ");
            foreach (var kv in byStyle) sb.Append($"{kv.Key}:{kv.Value}  ");
            sb.Append("\n\nlat    lon     faction     size    state   day\n");
            int shown = 0;
            foreach (var n in nodes)
            {
                // At most 14 rows are shown. On the 15th node the remaining count is printed and
                // the loop stops; for example, 20 nodes show 14 rows and "... +6 more".
                if (shown++ >= 14) { sb.Append($"... +{nodes.Count - 14} more\n"); break; }
                sb.Append($"{n.Lat,5:0.0} {n.Lon,6:0.0}   {(n.Style ?? "?").PadRight(10)} {(n.Size ?? "?").PadRight(7)} {(n.State ?? "-").PadRight(6)} {n.DiscoveredDay}\n");
            }
            return sb.ToString();
        }

        private static string DiagCaravans()
        {
            Ascent.Maps.Expedition e = null;
            try { e = Ascent.Worlds.World.Active?.ExpeditionManager?.Current; } catch { }
            if (e == null)
                return "CARAVANS / EXPEDITIONS\nno active expedition.\n\nThe globe renders ONE active expedition (the game's ExpeditionManager.Current) as a token sliding the great-circle home<->destination. Start an expedition in-game to see it move.";
            // Duration in seconds is TravelDistance in days times 86400, with a floor of 1 second
            // so a zero distance can't divide by zero. Progress is 1 − remaining/duration,
            // clamped; for example, 2 days (172800 s) with 43200 s left gives 75%.
            double dur = Math.Max(1.0, e.Destination.TravelDistance * 86400.0);
            double frac = Mathf.Clamp(1.0 - Math.Max(0.0, e.RemainingTime) / dur, 0.0, 1.0);
            return "CARAVANS / EXPEDITIONS\n" + $"state          {e.State}\n" + $"travel dist    {e.Destination.TravelDistance:0.00} days\n" +
                   $"remaining      {e.RemainingTime:0} s\n" + $"progress       {frac * 100:0}%\n" + "token visible  " + (_caravan != null && GodotObject.IsInstanceValid(_caravan) && _caravan.Visible ? "yes" : "no");
        }

        /// <summary>
        /// Reports scatter, grass and impostor status from GlobeScatter and the biome under the
        /// camera, falling back to a point straight above the north pole when there is no camera.
        /// </summary>
        private static string DiagFlora()
        {
            Vector3 cam = _cam != null ? _cam.GlobalPosition : Vector3.Up * Radius;
            return
                "FLORA / MESHES\n" +
                $"scatter      {GlobeScatter.Status}\n" +
                $"grass        {GlobeScatter.GrassStatus}\n" +
                $"impostors    {GlobeScatter.ImpostorStatus}\n" +
                $"biome @ cam  {GlobeScatter.BiomeUnder(cam)}\n" +
                "\nA WHITE/untextured mesh = a material/texture-load failure on a generated asset (FloraLibrary.LoadGenerated). Check the log for 'flora' / 'load' lines.";
        }

        private static int _dumpN = -1;   // next dump number (scans temp on first use so restarts append instead of overwriting)
        private static float _minFps = 9999f;   // worst-case fps over the current perf window (reset each log)

        /// <summary>
        /// Labels indexed by _debugMode, in the same order as the shader's debug_mode values.
        /// </summary>
        private static readonly string[] _dbgNames = { "off (planet)", "elevation", "flow chart", "water" };
        private static bool _devHud = false;   // hidden by default
        private static bool _floraVisible = true;   // hides the whole flora layer when off

        private static float _debugMode;        // 0 planet · 1 elevation · 2 flow chart · 3 water — the shader's debug viz
        private static float _fpsEma;            // smoothed fps for the readout
        /// <summary>
        /// Start of the current one-second PerfTick window.
        /// </summary>
        private static ulong _lastPerfLogMs;
        // perf peaks over the current 1s logging window (both used only under the dev console)
        private static int _peakDraws; private static int _peakObjs;
        private static double _peakTrisM; private static double _peakVram;

        /// <summary>
        /// Root of the caravan token. It stays hidden until UpdateCaravans finds an active
        /// expedition.
        /// </summary>
        private static Node3D _caravan;

        // ---------------- open / scene ----------------
        public static void Open()
        {
            // All setup runs inside one try. If anything throws, Close tears down whatever was
            // already built, so a half-built globe is never left on screen.
            try
            {
                // Returns early when already open, so a second Open never builds a second scene on
                // top of the first.
                if (IsOpen) return;
                DevView.ShowOnly(DevView.V.Map);
                Node root = Ascent.Engine.GameRoot.MainNode;
                // Nothing has been created yet at this point, so returning without calling Close
                // leaves no state behind.
                if (root == null) { WorldMap.Log("3D map: GameRoot.MainNode is null"); return; }
                // Saves the colony camera target so Close can return the main camera to it. If the
                // game's camera manager throws here, Close restores nothing.
                try { _colonyCamPos = Ascent.Maps.CameraManager.Target.Position; _camSaved = true; }
                catch { _camSaved = false; }

                // A canvas layer numbered 128 draws above canvas layers with lower numbers.
                // Freeing it later frees the whole map UI and 3D scene together.
                _canvas = new CanvasLayer { Layer = 128, Name = "AshWorldMap3DCanvas" };
                root.AddChild(_canvas);
                // The visible size in pixels is read once and used both for the SubViewport size
                // and for the overlay layout.
                Vector2 vp = root.GetViewport().GetVisibleRect().Size;

                // With MouseFilter Stop, the container keeps the mouse events it receives instead
                // of passing them up to parent controls.
                _svc = new SubViewportContainer { Stretch = true, MouseFilter = Control.MouseFilterEnum.Stop };
                _svc.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                _svc.GuiInput += OnViewportInput;
                _canvas.AddChild(_svc);

                // OwnWorld3D keeps the globe in a 3D world separate from the game's scene.
                // UpdateMode Always redraws it every frame, so the animated shaders and the camera
                // easing stay visible.
                _sv = new SubViewport
                {
                    Size = (Vector2I)vp,
                    OwnWorld3D = true,
                    RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                    TransparentBg = false,
                    Msaa3D = Viewport.Msaa.Msaa4X
                };
                _svc.AddChild(_sv);

                // BuildScene has to run before BuildOverlay, because the overlay's initial title
                // depends on _markers.Count.
                BuildScene();
                BuildOverlay(vp);
                _selected = null;
                _selectedMesh = null;
                // Resetting the clock keeps the first Tick's dt from spanning the whole time the
                // map was closed.
                _lastMs = Time.GetTicksMsec();

                // Aims at home. Pitch is the latitude of the home direction and yaw is atan2(x,
                // z), which inverts ApplyCamera's dir = (cos p·sin y, sin p, cos p·cos y).
                Vector3 home = HomeDir();
                _pitchD = Mathf.Asin(Mathf.Clamp(home.Y, -1f, 1f));
                _yawD = Mathf.Atan2(home.X, home.Z);
                // 161.5 is 66.5 units above the surface, giving a zoom factor t ≈ 0.59 in
                // ApplyCamera's 121..190 range.
                _distD = 161.5f;
                _targetD = Vector3.Zero;
                ClampDesired();
                // Snap copies the desired values into the smoothed ones, so the globe opens at the
                // target view instead of easing in from wherever the last session stopped.
                // ApplyCamera then places the camera before the first frame is drawn.
                Snap();
                ApplyCamera();
                WorldMap.Log($"3D globe opened ({_markers.Count} marker(s)).");
            }
            catch (Exception e)
            {
                WorldMap.Log("3D map open error: " + e);
                Close();
            }
        }

        private static void BuildScene()
        {
            // Near-black background with a mild soft-light glow. Colour adjustment is off here;
            // the splat shader applies its own grade at the end of its fragment stage.
            var env = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.02f, 0.02f, 0.02f, 1f),
                AdjustmentEnabled = false,
                GlowEnabled = true,
                GlowIntensity = 0.35f,
                GlowStrength = 0.9f,
                GlowBloom = 0.05f,
                GlowHdrThreshold = 0.92f,
                GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Softlight
            };
            // The scene is built in this order: environment, starfield, planet, camera, markers,
            // home, caravan and then flora.
            _sv.AddChild(new WorldEnvironment { Environment = env });
            BuildStarfield();
            BuildBarePlanet();
            // A far plane of 4000 reaches past the starfield sphere of radius 1500 centred on the
            // origin.
            _cam = new Camera3D { Current = true, Fov = _fov, Far = 4000f };
            _sv.AddChild(_cam);
            BuildMarkers();
            BuildHome();
            BuildCaravanLayer();
            GlobeScatter.Build(_sv, Radius);
            // Zeroes the pan so a freshly built scene starts centred on the globe.
            _target = _targetD = Vector3.Zero;
        }

        private static void BuildBarePlanet()
        {
            // The unit SphereMesh is scaled by Radius on its parent. The splat shader therefore
            // works on a unit sphere in model space, where its displacement and lat/lon maths
            // assume radius 1, while in the world the globe has radius 95.
            var globe = new Node3D { Name = "GlobeMesh", Scale = Vector3.One * Radius };
            // 256×128 segments give the vertex stage enough vertices to show the displaced
            // mountains.
            _planetMesh = new MeshInstance3D
            {
                Name = "Planet",
                Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 256, Rings = 128 },
                MaterialOverride = GetSplatMat()
            };
            // The Node3D wrapper carries the scale, so _planetMesh itself stays at identity and
            // its surface can be handed to GlobeBake and GlobeDiag.
            globe.AddChild(_planetMesh);
            _sv.AddChild(globe);
            BuildAtmosphere();
            WorldMap.Log("texture-dev: bare planet sphere + splat shader");
        }

        /// <summary>
        /// A failure here only loses the background; it is logged and the rest of the scene is
        /// still built.
        /// </summary>
        private static void BuildStarfield()
        {
            try
            {
                // Unshaded with culling disabled, so the inside of the 1500-radius sphere shows
                // the star texture to a camera inside it.
                var mat = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoTexture = MakeStarTexture(),
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    TextureFilter = BaseMaterial3D.TextureFilterEnum.Linear
                };
                _sv.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 1500f, Height = 3000f, RadialSegments = 32, Rings = 16 },
                    MaterialOverride = mat
                });
            }
            catch (Exception e) { WorldMap.Log("starfield skipped: " + e.Message); }
        }

        /// <summary>Textured-planet path: globe.glb if present, otherwise a shaded procedural sphere.</summary>
        private static void BuildGlobe()
        {
            // Tries globe.glb first. Only if that fails does it build a procedural sphere with the
            // planet shader, or an unshaded textured sphere if building that shader throws. The
            // atmosphere is added on every path.
            if (!TryLoadGlobeMesh())
            {
                Material mat;
                try
                {
                    var sm = new ShaderMaterial { Shader = new Godot.Shader { Code = PlanetShaderCode } };
                    sm.SetShaderParameter("planet_tex", MakePlanetTexture());
                    sm.SetShaderParameter("light_dir", SunDir);
                    sm.SetShaderParameter("ambient", 0.16f);
                    // The normal map is optional; without it the shader uses the sphere's own
                    // normal.
                    Texture2D normal = TryLoadModTexture("planet_normal.png");
                    if (normal != null)
                    {
                        sm.SetShaderParameter("normal_tex", normal);
                        sm.SetShaderParameter("use_normal", true);
                    }
                    mat = sm;
                }
                catch (Exception e)
                {
                    WorldMap.Log("planet shader failed, using flat fallback: " + e.Message);
                    mat = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        AlbedoTexture = MakePlanetTexture(),
                        TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
                    };
                }
                // This sphere is sized in world units directly (Radius 95) rather than scaled from
                // a unit sphere.
                _sv.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = Radius, Height = Radius * 2f, RadialSegments = 96, Rings = 48 },
                    MaterialOverride = mat
                });
            }
            BuildAtmosphere();
        }

        private static bool TryLoadGlobeMesh()
        {
            try
            {
                string path = ModFilePath("globe.glb");
                if (!File.Exists(path)) { WorldMap.Log("globe.glb not found -> procedural sphere"); return false; }
                // GltfDocument and GltfState load the file at runtime. The generated scene goes
                // under a holder scaled by Radius, so a model of radius 1 ends up with radius 95.
                var doc = new GltfDocument();
                var state = new GltfState();
                Error err = doc.AppendFromFile(path, state);
                if (err != Error.Ok) { WorldMap.Log("globe.glb load error: " + err); return false; }
                Node scene = doc.GenerateScene(state);
                if (scene == null) { WorldMap.Log("globe.glb: empty scene"); return false; }
                var holder = new Node3D { Name = "GlobeMesh", Scale = Vector3.One * Radius };
                holder.AddChild(scene);
                _sv.AddChild(holder);
                // Shading is applied after the scene is parented; it walks the whole generated
                // tree.
                ApplyGlobeShading(scene);
                WorldMap.Log("globe.glb loaded — real 3D globe");
                return true;
            }
            catch (Exception e)
            {
                WorldMap.Log("globe.glb load exception: " + e.Message);
                return false;
            }
        }

        /// <summary>Planet surfaces get the splat material; every other surface gets the Lambert shader with its own albedo.</summary>
        private static void ApplyGlobeShading(Node n)
        {
            // Recurses depth-first through the loaded scene. A mesh counts as planet if its
            // lower-cased node name contains "planet" or its mesh resource name contains
            // "icosphere". Planet surfaces get the shared splat material. Every other surface gets
            // its own Lambert material that keeps the original albedo texture and colour, or grey
            // 0.6 when the surface has no BaseMaterial3D.
            if (_globeShader == null) _globeShader = new Godot.Shader { Code = GlobeLambertShaderCode };
            if (n is MeshInstance3D mi && mi.Mesh != null)
            {
                string nodeName = mi.Name.ToString().ToLower();
                string meshName = (mi.Mesh.ResourceName ?? "").ToLower();
                WorldMap.Log($"globe surface: node='{mi.Name}' mesh='{mi.Mesh.ResourceName}'");
                bool isPlanet = nodeName.Contains("planet") || meshName.Contains("icosphere");
                for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                {
                    if (isPlanet)
                    {
                        mi.SetSurfaceOverrideMaterial(s, GetSplatMat());
                        continue;
                    }
                    Texture2D tex = null;
                    Color flat = new Color(0.6f, 0.6f, 0.6f, 1f);
                    if (mi.Mesh.SurfaceGetMaterial(s) is BaseMaterial3D bm)
                    {
                        tex = bm.AlbedoTexture;
                        flat = bm.AlbedoColor;
                    }
                    var sm = new ShaderMaterial { Shader = _globeShader };
                    // has_tex selects the texture path in the shader, which also discards texels
                    // with alpha below 0.5.
                    sm.SetShaderParameter("has_tex", tex != null);
                    if (tex != null) sm.SetShaderParameter("albedo_tex", tex);
                    sm.SetShaderParameter("flat_color", flat);
                    sm.SetShaderParameter("light_dir", SunDir);
                    sm.SetShaderParameter("ambient", 0.32f);
                    mi.SetSurfaceOverrideMaterial(s, sm);
                }
            }
            foreach (Node child in n.GetChildren())
                ApplyGlobeShading(child);
        }

        private static Vector3[] BuildAvgSeed()
        {
            // 32 slots, each a mid-grey placeholder until a loaded layer replaces it.
            var avg = new Vector3[32];
            for (int i = 0; i < avg.Length; i++) avg[i] = new Vector3(0.5f, 0.5f, 0.5f);
            return avg;
        }

        private static Texture2DArray BuildBiomeArray()
        {
            // Loads each layer PNG from the mod's biome folder, forces it to 1024×1024 RGB8 with
            // mipmaps, records its average colour and packs all of them into one Texture2DArray.
            // CreateFromImages needs every image to share size and format, which the resize and
            // convert guarantee.
            var images = new Godot.Collections.Array<Image>();
            foreach (string layer in BiomeLayers)
            {
                string path = ModFilePath("biome/" + layer + ".png");
                // A missing file is skipped, which moves every later layer down one array slot.
                if (!File.Exists(path)) { WorldMap.Log("biome layer MISSING: " + layer); continue; }
                Image img = Image.LoadFromFile(path);
                if (img == null) continue;
                // The Lanczos resize runs only when the image is not already 1024 square.
                if (img.GetWidth() != 1024 || img.GetHeight() != 1024) img.Resize(1024, 1024, Image.Interpolation.Lanczos);
                img.Convert(Image.Format.Rgb8);
                // The index passed is the number of images loaded so far, which is this image's
                // slot in the array.
                ComputeLayerAvg(img, images.Count);
                img.GenerateMipmaps();
                images.Add(img);
            }
            var arr = new Texture2DArray();
            // The error code is logged and the array is returned either way.
            Error err = arr.CreateFromImages(images);
            WorldMap.Log($"biome array: {images.Count} layers, err={err}");
            return arr;
        }

        /// <summary>Linear-space average colour of an RGB8 biome layer into BiomeAvg[layer].</summary>
        private static void ComputeLayerAvg(Image im, int layer)
        {
            // Layers outside BiomeAvg's range are ignored.
            if (layer < 0 || layer >= BiomeAvg.Length) return;
            if (_srgbLut == null)
            {
                _srgbLut = new float[256];
                for (int i = 0; i < 256; i++)
                {
                    float c = i / 255f;
                    // Inverse sRGB transfer: values up to 0.04045 are divided by 12.92, and larger
                    // ones become ((c + 0.055)/1.055)^2.4. For example, byte 128 → 0.502 → about
                    // 0.216.
                    _srgbLut[i] = c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
                }
            }
            byte[] data = im.GetData();
            long px = (long)im.GetWidth() * im.GetHeight();
            // Stops if the buffer holds fewer than three bytes per pixel, which happens if the
            // image is not RGB8.
            if (px <= 0 || data.Length < px * 3) return;
            double r = 0, g = 0, b = 0;
            // Sums about a million samples per 1024² layer in double to avoid float drift, then
            // divides by the pixel count.
            for (long i = 0; i + 2 < px * 3; i += 3)
            {
                r += _srgbLut[data[i]];
                g += _srgbLut[data[i + 1]];
                b += _srgbLut[data[i + 2]];
            }
            BiomeAvg[layer] = new Vector3((float)(r / px), (float)(g / px), (float)(b / px));
        }

        private static ShaderMaterial GetSplatMat()
        {
            // Built once and then reused. Every caller, including the bake and diagnostic toggles,
            // gets the same instance.
            if (_splatMat != null) return _splatMat;
            var mat = new ShaderMaterial { Shader = new Godot.Shader { Code = TriplanarSplatShaderCode } };
            mat.SetShaderParameter("control_tex", TryLoadModTexture("control.png"));
            mat.SetShaderParameter("water_tex", TryLoadModTexture("water.png"));
            mat.SetShaderParameter("water_normal_tex", TryLoadModTexture("flora/water_normal.png"));
            mat.SetShaderParameter("elevation_tex", TryLoadModTexture("elevation.png"));
            mat.SetShaderParameter("biome_arr", BuildBiomeArray());
            mat.SetShaderParameter("light_dir", SunDir);
            mat.SetShaderParameter("ambient", 0.36f);
            // Settings are applied after the defaults above, so a JSON key that names the same
            // uniform (for example "ambient") overrides the value set here.
            LoadGlobeSettings();
            foreach (KeyValuePair<string, float> kv in _globeSettings)
                mat.SetShaderParameter(kv.Key, kv.Value);
            _splatMat = mat;
            WorldMap.Log("planet: triplanar biome-splat (texture array) built");
            return mat;
        }

        private static void LoadGlobeSettings()
        {
            if (_globeSettingsLoaded) return;
            _globeSettingsLoaded = true;
            try
            {
                string path = ModFilePath("globe_settings.json");
                if (File.Exists(path))
                {
                    // Every JSON value must be a number. Any other value type fails the whole file
                    // and leaves _globeSettings empty.
                    var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float>>(File.ReadAllText(path));
                    if (values != null)
                        foreach (KeyValuePair<string, float> kv in values) _globeSettings[kv.Key] = kv.Value;
                    WorldMap.Log($"globe settings loaded: {_globeSettings.Count} values");
                }
            }
            catch (Exception e) { WorldMap.Log("globe settings load fail: " + e.Message); }
        }

        private static void BuildAtmosphere()
        {
            try
            {
                // A larger shell of radius 115.9 around the globe's 95, drawn additively with no
                // depth writes, so it only brightens a faint rim at the edge.
                var mat = new ShaderMaterial { Shader = new Godot.Shader { Code = AtmosphereShaderCode } };
                mat.SetShaderParameter("atmo_color", new Color(0.1f, 0.15f, 0.26f, 1f));
                _sv.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 115.9f, Height = 231.8f, RadialSegments = 64, Rings = 32 },
                    MaterialOverride = mat
                });
            }
            catch (Exception e) { WorldMap.Log("atmosphere skipped: " + e.Message); }
        }

        /// <summary>A file in the mod folder (one level above the assembly).</summary>
        private static string ModFilePath(string fileName) =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", fileName));

        // ---------------- settlement markers ----------------
        // Each discovered location is a procedurally-built little settlement — a cluster of low boxes on the globe,
        // a marching-ants ring and a billboard name — coloured by its style (faction).
        private static SurfaceTool _markerST;
        /// <summary>
        /// One unshaded vertex-colour material shared by every settlement mesh and created on first
        /// use. Its disabled culling makes both faces of each box triangle visible.
        /// </summary>
        private static StandardMaterial3D _markerMat;
        /// <summary>
        /// Base unit of settlement geometry. Box multiplies all of its inputs by BStruct × Mk,
        /// about 0.9 world units.
        /// </summary>
        private const float BStruct = 0.4f;
        /// <summary>
        /// Compiled once by DashRingMat; each ring still gets its own material instance.
        /// </summary>
        private static Godot.Shader _dashRingShader;     // the marching-ants ring shader (shared by every settlement badge)

        private static void BuildMarkers()
        {
            // Rebuilds from scratch. It clears both lists, asks WorldMap to validate placements,
            // then creates one root per non-depleted node at its surface point, oriented so local
            // +Y points away from the centre and the buildings stand upright.
            _markers.Clear();
            _markerRoots.Clear();
            WorldMap.ValidatePlacements();
            foreach (MapNode node in WorldMap.NodesSnapshot())
            {
                if (node.Status == NodeStatus.Depleted) continue;
                Vector3 dir = NodeDir(node);
                Vector3 pos = dir * Radius;
                var root = new Node3D { Transform = new Transform3D(OutwardBasis(dir), pos) };
                _sv.AddChild(root);
                _markerRoots.Add(root);
                MeshInstance3D ring = BuildSettlement(root, node.Kind, node.Size, node.Style, node.State, node.Label ?? "");
                // The stored position is the surface point, not the ring or label height; Pick
                // raises it by 1.8 × Mk along the normal.
                _markers.Add((node, pos, ring));
            }
        }

        /// <summary>Rebuild every marker (cities grew) while keeping the current selection.</summary>
        public static void RefreshMarkersIfOpen()
        {
            if (!IsOpen || _sv == null) return;
            try
            {
                // Remembers the selection by Id (−1 when there is none), because the node objects
                // and meshes are all rebuilt.
                int selId = _selected?.Id ?? -1;
                foreach (Node3D root in _markerRoots)
                    if (GodotObject.IsInstanceValid(root)) root.QueueFree();
                _markerRoots.Clear();
                _markers.Clear();
                _selected = null;
                _selectedMesh = null;
                BuildMarkers();
                if (selId >= 0)
                {
                    // FirstOrDefault on a tuple list returns a default tuple with a null mesh when
                    // the Id is gone, and the null check catches that case.
                    var hit = _markers.FirstOrDefault(m => m.n.Id == selId);
                    if (hit.m != null) Select(hit.n, hit.m);
                }
                WorldMap.Log("markers refreshed (city growth)");
            }
            catch (Exception e) { WorldMap.Log("marker refresh error: " + e.Message); }
        }

        private static void BuildHome()
        {
            try
            {
                // Home sits at fixed map coordinates x 0.5, y 0.56 through NodeDir's non-State
                // branch: longitude π and latitude 0.06·π ≈ 10.8°, giving direction (0, 0.187,
                // −0.982). HomeDir uses the same point. Home is not added to _markers, so it
                // cannot be picked.
                Vector3 dir = NodeDir(new MapNode { X = 0.5f, Y = 0.56f });
                var root = new Node3D { Transform = new Transform3D(OutwardBasis(dir), dir * Radius) };
                _sv.AddChild(root);
                string tier = HomeTier();
                BuildSettlement(root, "camp", tier, "home", "living", "Home (" + tier + " camp)");
            }
            catch (Exception e) { WorldMap.Log("home build skipped: " + e.Message); }
        }

        /// <summary>
        /// Always "small" here, which SizeScale turns into 0.55 and BuildCamp into two tents.
        /// </summary>
        private static string HomeTier() => "small";

        /// <summary>Build the settlement geometry, its ring and its label under <paramref name="root"/>; returns the ring.</summary>
        private static MeshInstance3D BuildSettlement(Node3D root, string kind, string size, string style, string state, string label)
        {
            // Starts a fresh shared SurfaceTool that the Build* helpers append boxes to through
            // Box. The first matching rule picks the shape: ruin (by state or kind), shop,
            // resource, military styles, mechanoid styles, raider or camp, and otherwise a
            // village. All boxes end up in one ArrayMesh per settlement.
            float s = SizeScale(size);
            Color accent = FactionColor(style, state);
            _markerST = new SurfaceTool();
            _markerST.Begin(Mesh.PrimitiveType.Triangles);
            if (state == "ruin" || kind == "ruin") BuildRuin(root, s);
            else if (kind == "shop") BuildShop(root, s, accent);
            else if (kind == "resource") BuildResource(root, s);
            else if (style == "remnant" || style == "soldier") BuildMilitary(root, s, accent);
            else if (style == "mechanoid" || style == "robot") BuildMechBase(root, s, accent);
            else if (style == "raider" || kind == "camp") BuildCamp(root, s, accent);
            else BuildVillage(root, s, accent);
            ArrayMesh mesh = _markerST.Commit();
            // Nulled after the commit so any Box call outside a build does nothing.
            _markerST = null;
            // A shape that added no boxes produces a mesh with no surface, which is skipped.
            if (mesh.GetSurfaceCount() > 0)
            {
                if (_markerMat == null)
                    _markerMat = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        VertexColorUseAsAlbedo = true,
                        CullMode = BaseMaterial3D.CullModeEnum.Disabled
                    };
                root.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = _markerMat });
            }

            // The ring radius is 28% beyond the farthest building edge, with a floor of 0.5 × Mk.
            // FootprintRadius only sees the combined mesh at the root origin, so its result is
            // half the larger horizontal side of that mesh's bounds.
            float ringR = Mathf.Max(0.5f * Mk, FootprintRadius(root) * 1.28f);
            // PlaneMesh faces +Y by default, so the ring lies flat in the root's tangent plane. It
            // is raised 0.05 × Mk so it draws above the surface.
            var ring = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(ringR * 2f, ringR * 2f) },
                Position = new Vector3(0f, 0.05f * Mk, 0f),
                MaterialOverride = DashRingMat(accent)
            };
            root.AddChild(ring);
            // The label height grows with size: small (s 0.55) gives (3 + 0.88) × Mk ≈ 8.8 units
            // above the surface point. PixelSize is scaled by Mk so the text scales along with the
            // markers.
            root.AddChild(new Label3D
            {
                Text = label,
                Position = new Vector3(0f, (3f + s * 1.6f) * Mk, 0f),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 48,
                PixelSize = 0.016f * Mk,
                Modulate = Colors.White,
                OutlineSize = 10
            });
            // The ring is returned, not the buildings, because it is the part Select and Recolor
            // change.
            return ring;
        }

        private static float FootprintRadius(Node3D root)
        {
            // Only direct MeshInstance3D children are measured; the Label3D is ignored.
            float max = 0f;
            foreach (Node child in root.GetChildren())
            {
                if (child is MeshInstance3D mi && mi.Mesh != null)
                {
                    Aabb box = mi.Mesh.GetAabb();
                    float r = new Vector2(mi.Position.X, mi.Position.Z).Length() + 0.5f * Mathf.Max(box.Size.X, box.Size.Z);
                    if (r > max) max = r;
                }
            }
            return max;
        }

        private static Color FactionColor(string style, string state)
        {
            // Ruin state takes precedence over every style, so a ruined faction site is always
            // drawn brown-grey.
            if (state == "ruin") return new Color(0.5f, 0.42f, 0.38f, 1f);
            switch (style)
            {
                case "home": return new Color(0.3f, 0.85f, 0.5f, 1f);
                case "player": return new Color(0.34f, 0.7f, 0.46f, 1f);
                case "settler": return new Color(0.55f, 0.74f, 0.4f, 1f);
                case "scavenger": return new Color(0.8f, 0.52f, 0.22f, 1f);
                case "raider": return new Color(0.8f, 0.28f, 0.24f, 1f);
                case "soldier":
                case "remnant": return new Color(0.42f, 0.55f, 0.72f, 1f);
                case "mechanoid":
                case "robot": return new Color(0.32f, 0.76f, 0.82f, 1f);
                case "cultist": return new Color(0.62f, 0.34f, 0.78f, 1f);
                default: return new Color(0.85f, 0.8f, 0.45f, 1f);
            }
        }

        // SIZE is shape/extent ONLY — how wide & tall the build is. Color comes entirely from FactionColor.
        private static float SizeScale(string size) => size == "large" ? 1.25f : size == "medium" ? 0.85f : 0.55f;

        /// <summary>Add a box to the shared settlement surface-tool.</summary>
        private static void Box(Node3D parent, float cx, float cy, float cz, float w, float h, float d, Color col)
        {
            // Coordinates are in structure units: a centre (cx, cy, cz) and a size (w, h, d),
            // scaled by BStruct × Mk. cy is the box's centre height, so the helpers pass h/2 to
            // set a box on the ground.
            if (_markerST == null) return;
            float k = BStruct * Mk;
            AddBoxTris(_markerST, new Vector3(cx * k, cy * k, cz * k), new Vector3(w * k, h * k, d * k), col);
        }

        private static void AddBoxTris(SurfaceTool st, Vector3 c, Vector3 sz, Color col)
        {
            // Emits 12 triangles from 8 corners, with 0–3 on the bottom and 4–7 on top. Every
            // vertex gets the same colour and an up normal; the marker material is unshaded and
            // does not cull, so neither the normals nor the winding order change what is drawn.
            Vector3 h = sz * 0.5f;
            Vector3[] v =
            {
                c + new Vector3(-h.X, -h.Y, -h.Z), c + new Vector3(h.X, -h.Y, -h.Z), c + new Vector3(h.X, -h.Y, h.Z), c + new Vector3(-h.X, -h.Y, h.Z),
                c + new Vector3(-h.X, h.Y, -h.Z), c + new Vector3(h.X, h.Y, -h.Z), c + new Vector3(h.X, h.Y, h.Z), c + new Vector3(-h.X, h.Y, h.Z)
            };
            void Tri(int i0, int i1, int i2)
            {
                st.SetColor(col); st.SetNormal(Vector3.Up); st.AddVertex(v[i0]);
                st.SetColor(col); st.SetNormal(Vector3.Up); st.AddVertex(v[i1]);
                st.SetColor(col); st.SetNormal(Vector3.Up); st.AddVertex(v[i2]);
            }
            void Quad(int i0, int i1, int i2, int i3) { Tri(i0, i1, i2); Tri(i0, i2, i3); }
            Quad(0, 1, 2, 3);
            Quad(4, 5, 6, 7);
            Quad(0, 1, 5, 4);
            Quad(2, 3, 7, 6);
            Quad(1, 2, 6, 5);
            Quad(3, 0, 4, 7);
        }

        private static void Building(Node3D p, float cx, float cz, float w, float h, float d, Color wall, Color roof)
        {
            // A wall box standing on the ground plus a 0.22-thick roof slab that overhangs by
            // 0.075 on each side, centred at h + 0.11 so it sits on the wall top.
            Box(p, cx, h * 0.5f, cz, w, h, d, wall);
            Box(p, cx, h + 0.11f, cz, w + 0.15f, 0.22f, d + 0.15f, roof);
        }

        private static void BuildVillage(Node3D root, float s, Color accent)
        {
            Color wall = new Color(0.62f, 0.58f, 0.5f, 1f);
            Color roof = accent.Darkened(0.25f);
            // The thresholds split the SizeScale values above (0.55, 0.85, 1.25): 0.7 between small and
            // medium, 1 between medium and large.
            int count = s < 0.7f ? 4 : s < 1f ? 5 : 7;
            // Seeded by the house count, so every village of the same size tier gets an identical
            // layout; small villages always use seed 524.
            var rng = new System.Random(count * 131);
            for (int i = 0; i < count; i++)
            {
                float ang = i * Mathf.Tau / count;
                // Houses are evenly spaced around a circle, each at a random radius of (0.8–1.7) ×
                // s with random height, width and depth.
                float r = (0.8f + (float)rng.NextDouble() * 0.9f) * s;
                float h = (1f + (float)rng.NextDouble() * 1.2f) * (0.8f + s * 0.25f);
                float w = 0.8f + (float)rng.NextDouble() * 0.5f;
                float d = 0.8f + (float)rng.NextDouble() * 0.5f;
                Building(root, Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, w, h, d, wall, roof);
            }
            // Large only (s 1.25): a central hall and a ring of 16 posts at radius (1.6 + 1.25) ×
            // 0.95 ≈ 2.71 units.
            if (s >= 1f)
            {
                Building(root, 0f, 0f, 1.5f, 3.2f, 1.5f, new Color(0.5f, 0.48f, 0.46f, 1f), accent.Darkened(0.35f));
                int posts = 16;
                float wallR = (1.6f + s) * 0.95f;
                for (int i = 0; i < posts; i++)
                {
                    float ang = i * Mathf.Tau / posts;
                    Box(root, Mathf.Cos(ang) * wallR, 0.45f, Mathf.Sin(ang) * wallR, 0.55f, 0.9f, 0.55f, new Color(0.45f, 0.43f, 0.4f, 1f));
                }
            }
        }

        private static void BuildCamp(Node3D root, float s, Color accent)
        {
            Color tent = accent.Lightened(0.12f);
            // 2 tents for small and 3 otherwise, on a circle of radius 0.42 × s rotated by 0.4
            // rad, with a small orange box at the centre.
            int tents = s < 0.7f ? 2 : 3;
            for (int i = 0; i < tents; i++)
            {
                float ang = i * Mathf.Tau / tents + 0.4f;
                float r = 0.42f * s;
                Box(root, Mathf.Cos(ang) * r, 0.2f, Mathf.Sin(ang) * r, 0.5f, 0.4f, 0.58f, tent);
            }
            Box(root, 0f, 0.05f, 0f, 0.1f, 0.1f, 0.1f, new Color(0.92f, 0.45f, 0.15f, 1f));
        }

        private static void BuildShop(Node3D root, float s, Color accent)
        {
            Color wall = new Color(0.6f, 0.57f, 0.5f, 1f);
            // A single building with a post and an accent-coloured sign on its +x side.
            Building(root, 0f, 0f, 1.1f, 0.95f, 1.3f, wall, accent.Darkened(0.2f));
            Box(root, 0.85f, 0.55f, 0f, 0.1f, 1.1f, 0.1f, accent.Darkened(0.3f));
            Box(root, 0.85f, 1f, 0f, 0.14f, 0.4f, 0.5f, accent);
        }

        private static void BuildRuin(Node3D root, float s)
        {
            Color light = new Color(0.42f, 0.42f, 0.44f, 1f);
            Color dark = new Color(0.27f, 0.26f, 0.27f, 1f);
            // 3 wall stubs below s 1 and 4 for large, alternating light and dark, plus 4 rubble
            // slabs at angles 0, 1.9, 3.8 and 5.7 rad. The fixed seed makes every ruin of one tier
            // look the same.
            int count = s < 1f ? 3 : 4;
            var rng = new System.Random(7);
            for (int i = 0; i < count; i++)
            {
                float ang = i * Mathf.Tau / count;
                float r = 0.8f * s;
                float h = 0.5f + (float)rng.NextDouble() * 0.9f;
                Box(root, Mathf.Cos(ang) * r, h * 0.5f, Mathf.Sin(ang) * r, 0.8f, h, 0.7f, i % 2 == 0 ? light : dark);
            }
            for (int i = 0; i < 4; i++)
            {
                float ang = i * 1.9f;
                Box(root, Mathf.Cos(ang) * 0.5f * s, 0.08f, Mathf.Sin(ang) * 0.5f * s, 0.4f, 0.15f, 0.4f, dark);
            }
        }

        private static void BuildResource(Node3D root, float s)
        {
            Color frame = new Color(0.45f, 0.42f, 0.38f, 1f);
            Color ore = new Color(0.55f, 0.4f, 0.22f, 1f);
            // A frame post of height 1.6 × s, with four ore blocks on a circle of radius s.
            float h = 1.6f * s;
            Box(root, 0f, h * 0.5f, 0f, 0.4f, h, 0.4f, frame);
            for (int i = 0; i < 4; i++)
            {
                float ang = i * Mathf.Tau / 4f + 0.3f;
                float r = 1f * s;
                Box(root, Mathf.Cos(ang) * r, 0.3f, Mathf.Sin(ang) * r, 0.6f, 0.6f, 0.6f, ore);
            }
        }

        private static void BuildMilitary(Node3D root, float s, Color accent)
        {
            Color wall = new Color(0.4f, 0.43f, 0.4f, 1f);
            Color roof = accent.Darkened(0.2f);
            Building(root, 0f, 0f, 1.6f, 1.6f * (0.8f + s * 0.3f), 1.6f, wall, roof);
            // 2, 3 or 4 barracks by size tier around a central keep, an 18-post palisade at radius
            // 1.7 + s, and four accent towers on the palisade at 0.78 rad offsets.
            int barracks = s < 0.7f ? 2 : s < 1f ? 3 : 4;
            for (int i = 0; i < barracks; i++)
            {
                float ang = i * Mathf.Tau / barracks + 0.5f;
                float r = 1.3f * s;
                Building(root, Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, 1.4f, 0.9f, 0.9f, wall, roof);
            }
            int posts = 18;
            float wallR = 1.7f + s;
            for (int i = 0; i < posts; i++)
            {
                float ang = i * Mathf.Tau / posts;
                Box(root, Mathf.Cos(ang) * wallR, 0.5f, Mathf.Sin(ang) * wallR, 0.5f, 1f, 0.5f, wall.Darkened(0.1f));
            }
            for (int i = 0; i < 4; i++)
            {
                float ang = i * Mathf.Tau / 4f + 0.78f;
                Box(root, Mathf.Cos(ang) * wallR, 0.9f, Mathf.Sin(ang) * wallR, 0.7f, 1.8f, 0.7f, accent);
            }
        }

        private static void BuildMechBase(Node3D root, float s, Color accent)
        {
            Color metal = new Color(0.34f, 0.38f, 0.42f, 1f);
            // A central accent spire of height 2.8 × s on a metal plinth.
            Box(root, 0f, 1.4f * s, 0f, 0.9f, 2.8f * s, 0.9f, accent);
            Box(root, 0f, 0.4f, 0f, 1.6f, 0.8f, 1.6f, metal);
            // 4, 6 or 8 pylons by tier, alternating between heights 1.2 and 2.0 and between metal
            // and darkened accent.
            int pylons = s < 0.7f ? 4 : s < 1f ? 6 : 8;
            for (int i = 0; i < pylons; i++)
            {
                float ang = i * Mathf.Tau / pylons;
                float r = 1.2f * s;
                float h = 1.2f + i % 2 * 0.8f;
                Box(root, Mathf.Cos(ang) * r, h * 0.5f, Mathf.Sin(ang) * r, 0.45f, h, 0.45f, i % 2 == 0 ? metal : accent.Darkened(0.2f));
            }
        }

        /// <summary>
        /// Returns a new unshaded material on each call; the caravan token's two parts each use
        /// one.
        /// </summary>
        private static StandardMaterial3D Glow(Color c) =>
            new StandardMaterial3D { AlbedoColor = c, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };

        private static ShaderMaterial DashRingMat(Color c)
        {
            // The shader is compiled once and shared. Each ring gets its own material, so Recolor
            // can change one ring without touching the others.
            if (_dashRingShader == null) _dashRingShader = new Godot.Shader { Code = DashRingShaderCode };
            var mat = new ShaderMaterial { Shader = _dashRingShader };
            mat.SetShaderParameter("ring_color", new Vector3(c.R, c.G, c.B));
            return mat;
        }

        // ---------------- caravans (the game's one active expedition) ----------------
        private static void BuildCaravanLayer()
        {
            try
            {
                // A box body and a cone top, both scaled by Mk, under one hidden root that
                // UpdateCaravans moves and shows.
                _caravan = new Node3D { Name = "Caravan", Visible = false };
                _sv.AddChild(_caravan);
                _caravan.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.7f * Mk, 0.4f * Mk, 0.7f * Mk) },
                    Position = new Vector3(0f, 0.2f * Mk, 0f),
                    MaterialOverride = Glow(new Color(1f, 0.85f, 0.3f, 1f))
                });
                _caravan.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { Height = 0.8f * Mk, TopRadius = 0f, BottomRadius = 0.34f * Mk },
                    Position = new Vector3(0f, 0.8f * Mk, 0f),
                    MaterialOverride = Glow(new Color(1f, 0.95f, 0.6f, 1f))
                });
            }
            catch (Exception e) { WorldMap.Log("caravan layer skipped: " + e.Message); }
        }

        /// <summary>Slide the caravan token along the great circle home↔destination by the expedition's progress.</summary>
        private static void UpdateCaravans()
        {
            if (_caravan == null) return;
            try
            {
                Ascent.Maps.Expedition e = Ascent.Worlds.World.Active?.ExpeditionManager?.Current;
                // Hidden when there is no expedition or its destination has no Dec.
                if (e?.Destination?.Dec == null) { _caravan.Visible = false; return; }
                Vector3 home = HomeDir();
                // The destination position comes from the marker whose DecName matches. If none
                // matches, dest equals home and the token stays at home.
                Vector3 dest = DestDirForDec(e.Destination.Dec.DecName) ?? home;
                double dur = Math.Max(1.0, e.Destination.TravelDistance * 86400.0);
                // Progress is computed the same way as on the caravan page; with half the time
                // left, the token sits halfway along the arc.
                float frac = (float)Mathf.Clamp(1.0 - Math.Max(0.0, e.RemainingTime) / dur, 0.0, 1.0);
                bool show = true;
                Vector3 at;
                // Outbound slides from home toward dest. AtDestination and Exploring hold the
                // token on the destination. Returning slides from dest back toward home with the
                // same fraction. Any other state hides the token.
                switch (e.State)
                {
                    case Ascent.Maps.Expedition.ExpeditionState.Outbound:
                        at = Slerp(home, dest, frac);
                        break;
                    case Ascent.Maps.Expedition.ExpeditionState.AtDestination:
                    case Ascent.Maps.Expedition.ExpeditionState.Exploring:
                        at = dest;
                        break;
                    case Ascent.Maps.Expedition.ExpeditionState.Returning:
                        at = Slerp(dest, home, frac);
                        break;
                    default:
                        show = false;
                        at = home;
                        break;
                }
                _caravan.Visible = show;
                if (show)
                {
                    at = at.Normalized();
                    // Oriented outward and lifted 0.15 × Mk above the surface.
                    _caravan.Transform = new Transform3D(OutwardBasis(at), at * (Radius + 0.15f * Mk));
                }
            }
            catch
            {
                // Any exception from the game's expedition data hides the token instead of
                // propagating out of Tick.
                if (_caravan != null) _caravan.Visible = false;
            }
        }

        private static Vector3? DestDirForDec(string decName)
        {
            // Returns null for an empty name and for a name no marker carries; callers supply
            // their own fallback.
            if (string.IsNullOrEmpty(decName)) return null;
            foreach (var (n, pos, _) in _markers)
                if (n.DecName == decName) return pos.Normalized();
            return null;
        }

        private static Vector3 HomeDir() => NodeDir(new MapNode { X = 0.5f, Y = 0.56f });

        private static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            // Spherical interpolation between unit vectors at angle θ, with weights
            // sin((1−t)θ)/sin θ and sin(tθ)/sin θ. Below 0.0001 rad it falls back to a normalised
            // lerp to avoid dividing by a near-zero sine. For example, t 0.5 between two vectors
            // 90° apart gives the vector at 45°.
            float ang = Mathf.Acos(Mathf.Clamp(a.Dot(b), -1f, 1f));
            if (ang < 0.0001f) return a.Lerp(b, t).Normalized();
            float sin = Mathf.Sin(ang);
            return (a * (Mathf.Sin((1f - t) * ang) / sin) + b * (Mathf.Sin(t * ang) / sin)).Normalized();
        }

        // ---------------- overlay UI ----------------
        private static void BuildOverlay(Vector2 vp)
        {
            // Resets the per-open toggles and perf counters first. The debug view returns to 0 on
            // the splat material, which survives across opens; flora is shown and the dev HUD is
            // hidden.
            _debugMode = 0f;
            _splatMat?.SetShaderParameter("debug_mode", _debugMode);
            _floraVisible = true;
            _devHud = false;
            _fpsEma = 0f;
            _minFps = 9999f;
            _peakDraws = 0;
            _peakObjs = 0;
            _peakTrisM = 0;
            _peakVram = 0;
            _lastPerfLogMs = Time.GetTicksMsec();

            // The layout scales with MapUiScale.Value. The info panel is 360 × scale wide but
            // never more than 34% of the screen width.
            float ui = MapUiScale.Value;
            float margin = 24f * ui;
            float panelW = Mathf.Min(360f * ui, vp.X * 0.34f);

            var title = new Label { Text = "World Map", Position = new Vector2(margin, 14f * ui) };
            title.AddThemeFontSizeOverride("font_size", 26);
            _canvas.AddChild(title);

            // The extra key hints and both dev panels exist only in a dev session.
            bool dev = AshForge.NativeKit.Shared.DevSession;
            string hint = dev
                ? "RMB orbit · MMB pan · wheel dolly · Shift+wheel zoom · WASD/QE move · F focus  |  V debug view · U flora · I data"
                : "RMB orbit · MMB pan · wheel dolly · Shift+wheel zoom · WASD/QE move · F focus";
            var help = new Label { Text = hint, Position = new Vector2(margin, 46f * ui) };
            help.AddThemeFontSizeOverride("font_size", 12);
            help.Modulate = new Color(1f, 1f, 1f, 0.5f);
            _canvas.AddChild(help);

            if (dev)
            {
                // Bottom-left corner; it starts hidden because _devHud was just set to false.
                _devPanel = new Panel { Position = new Vector2(margin, vp.Y - 300f - margin), Size = new Vector2(380f, 300f), Visible = _devHud };
                _devPanel.Modulate = new Color(1f, 1f, 1f, 0.92f);
                _canvas.AddChild(_devPanel);
                _devLabel = new Label { Position = new Vector2(12f, 10f), Size = new Vector2(356f, 280f), AutowrapMode = TextServer.AutowrapMode.WordSmart };
                _devLabel.AddThemeFontSizeOverride("font_size", 13);
                _devPanel.AddChild(_devLabel);

                // The diagnostic page resets to 0 (off) on every open, and its panel starts
                // hidden.
                _diagView = 0;
                _diagPanel = new Panel { Position = new Vector2(margin, 64f), Size = new Vector2(560f, 520f), Visible = false };
                _diagPanel.Modulate = new Color(1f, 1f, 1f, 0.95f);
                _canvas.AddChild(_diagPanel);
                _diagLabel = new Label { Position = new Vector2(14f, 12f), Size = new Vector2(532f, 496f), AutowrapMode = TextServer.AutowrapMode.WordSmart };
                _diagLabel.AddThemeFontSizeOverride("font_size", 13);
                _diagPanel.AddChild(_diagLabel);
            }

            float btnW = 120f * ui, btnH = 34f * ui, top = 64f * ui, pad = 14f * ui;
            var closeBtn = new Button { Text = "Close (M)", Size = new Vector2(btnW, btnH), Position = new Vector2(vp.X - btnW - margin, 12f * ui) };
            // The button calls Close directly, which also restores the colony camera.
            closeBtn.Pressed += Close;
            _canvas.AddChild(closeBtn);

            // Right-hand info panel running from the top offset to the bottom margin. Its children
            // are laid out against its height, with the description filling the space left above a
            // 70 × scale strip kept for the button.
            var info = new Panel { Position = new Vector2(vp.X - panelW - margin, top), Size = new Vector2(panelW, vp.Y - top - margin) };
            _canvas.AddChild(info);
            float innerW = panelW - 28f * ui;

            _infoTitle = new Label
            {
                Text = _markers.Count == 0 ? "No locations discovered yet" : "Click a marker",
                Position = new Vector2(pad, pad),
                Size = new Vector2(innerW, 30f * ui)
            };
            _infoTitle.AddThemeFontSizeOverride("font_size", 20);
            info.AddChild(_infoTitle);

            _infoStatus = new Label { Position = new Vector2(pad, 50f * ui), Size = new Vector2(innerW, 22f * ui) };
            info.AddChild(_infoStatus);

            float descTop = 80f * ui;
            float bottomSpace = 70f * ui;
            _infoDesc = new Label
            {
                Position = new Vector2(pad, descTop),
                Size = new Vector2(innerW, Mathf.Max(40f, info.Size.Y - descTop - bottomSpace)),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            info.AddChild(_infoDesc);

            _travelBtn = new Button
            {
                Text = "Travel here",
                Position = new Vector2(pad, info.Size.Y - 52f * ui),
                Size = new Vector2(innerW, 38f * ui),
                Disabled = true
            };
            _travelBtn.Pressed += TravelSelected;
            info.AddChild(_travelBtn);
        }

        // ---------------- input ----------------
        private static void OnViewportInput(InputEvent ev)
        {
            // Button events: RMB and MMB set drag flags on press and clear them on release, LMB
            // picks on press only, and the wheel changes the desired distance by 10%, or the FOV
            // by 3° while Shift is held. For example, distance 161.5 becomes 145.35 after one
            // wheel-up, and repeated steps stop at 121.
            if (ev is InputEventMouseButton mb)
            {
                bool shift = Input.IsPhysicalKeyPressed(Key.Shift);
                switch (mb.ButtonIndex)
                {
                    case MouseButton.Right:
                        _orbiting = mb.Pressed;
                        break;
                    case MouseButton.Middle:
                        _panning = mb.Pressed;
                        break;
                    case MouseButton.Left:
                        // The container's local mouse position serves as the screen point. With
                        // Stretch on, the SubViewport matches the container, so it maps straight
                        // to camera pixels.
                        if (mb.Pressed) Pick(_svc.GetLocalMousePosition());
                        break;
                    case MouseButton.WheelUp:
                        if (shift) _fov = Mathf.Clamp(_fov - 3f, MinFov, MaxFov);
                        else { _distD *= 0.9f; ClampDesired(); }
                        break;
                    case MouseButton.WheelDown:
                        if (shift) _fov = Mathf.Clamp(_fov + 3f, MinFov, MaxFov);
                        else { _distD *= 1.1f; ClampDesired(); }
                        break;
                }
                // Button events never fall through to the motion handling below.
                return;
            }
            if (ev is InputEventMouseMotion mm)
            {
                if (_orbiting)
                {
                    // Dragging right lowers yaw and dragging down raises pitch, by 0.01 rad per
                    // pixel.
                    _yawD -= mm.Relative.X * OrbitSens;
                    _pitchD += mm.Relative.Y * OrbitSens;
                    ClampDesired();
                }
                else if (_panning && _cam != null)
                {
                    // Pan moves the target along the camera's right and up axes, against the
                    // horizontal drag, so the globe follows the cursor. It is scaled by the
                    // smoothed distance, so panning feels similar at every zoom.
                    Basis basis = _cam.GlobalTransform.Basis;
                    _targetD += (-basis.X * mm.Relative.X + basis.Y * mm.Relative.Y) * _dist * PanSens;
                }
            }
        }

        // ---------------- per-frame ----------------
        public static void Tick()
        {
            // Does nothing while closed or before the camera exists, so it is safe to call every
            // frame.
            if (!IsOpen || _cam == null) return;
            ulong now = Time.GetTicksMsec();
            // dt is clamped to at most 0.1 s, so a hitch or a long gap between calls doesn't make
            // the ease or the key orbit jump.
            float dt = Mathf.Clamp((now - _lastMs) / 1000f, 0f, 0.1f);
            _lastMs = now;

            // W/S change pitch and A/D change yaw. The turn rate is 0.6 rad/s, scaled from 22%
            // fully zoomed in to 100% fully out so close-up motion is finer; at distance 121 the
            // rate is 0.6 × 0.22 ≈ 0.13 rad/s.
            float fwd = (Input.IsPhysicalKeyPressed(Key.W) ? 1 : 0) - (Input.IsPhysicalKeyPressed(Key.S) ? 1 : 0);
            float side = (Input.IsPhysicalKeyPressed(Key.A) ? 1 : 0) - (Input.IsPhysicalKeyPressed(Key.D) ? 1 : 0);
            if (fwd != 0f || side != 0f)
            {
                float step = 0.6f * dt * Mathf.Lerp(0.22f, 1f, Mathf.Clamp((_distD - MinDist) / (MaxDist - MinDist), 0f, 1f));
                _pitchD += fwd * step;
                _yawD -= side * step;
                ClampDesired();
            }
            // While F is held, the view re-aims at the selected marker or, with nothing selected,
            // at GlobeScatter's forest sample when one exists. A selection zooms to at most 130;
            // the forest case asks for 111, which ClampDesired lifts to 121.
            if (Input.IsPhysicalKeyPressed(Key.F) && (_selected != null || GlobeScatter.HasForest))
            {
                Vector3 focus = _selected != null ? NodeDir(_selected) : GlobeScatter.ForestSample;
                _pitchD = Mathf.Asin(Mathf.Clamp(focus.Y, -1f, 1f));
                _yawD = Mathf.Atan2(focus.X, focus.Z);
                _targetD = Vector3.Zero;
                _distD = _selected != null ? Mathf.Min(_distD, 130f) : 111f;
                ClampDesired();
            }

            // Frame-rate-independent exponential smoothing: k = 1 − e^(−12·dt), about 0.18 at 60
            // fps and 0.33 at 30 fps. Yaw uses LerpAngle so it takes the short way round instead
            // of unwinding full turns.
            float k = 1f - Mathf.Exp(-dt * Smoothing);
            _yaw = Mathf.LerpAngle(_yaw, _yawD, k);
            _pitch = Mathf.Lerp(_pitch, _pitchD, k);
            _dist = Mathf.Lerp(_dist, _distD, k);
            _target = _target.Lerp(_targetD, k);
            ApplyCamera();

            // These updates run after the camera has moved, so grass and visibility decisions use
            // this frame's camera.
            UpdateCaravans();
            GlobeScatter.Pump();
            GlobeScatter.GrassUpdate(_cam.GlobalPosition);
            // Detail flora shows below 12 units of altitude (distance under 107) and hero flora
            // below 78 (distance under 173), both measured on the smoothed distance.
            GlobeScatter.SetDetailVisible(_dist - Radius < 12f);
            GlobeScatter.SetHeroVisible(_dist - Radius < 78f);
            GlobeBake.Pump();
            // Perf logging and the dev HUD run only in a dev session.
            if (AshForge.NativeKit.Shared.DevSession)
            {
                PerfTick();
                RefreshDevHud();
            }
            RefreshDiag();
        }

        // ---------------- render stats ----------------
        private static double VpInfo(RenderingServer.ViewportRenderInfo info)
        {
            // Returns 0 when the viewport is gone or the query throws, so a readout can never
            // break the frame.
            try { if (_sv != null && GodotObject.IsInstanceValid(_sv))
                return RenderingServer.ViewportGetRenderInfo(_sv.GetViewportRid(), RenderingServer.ViewportRenderInfoType.Visible, info); } catch { }
            return 0.0;
        }
        /// <summary>
        /// Returns 0 if the monitor query throws.
        /// </summary>
        private static double Mon(Performance.Monitor m) { try { return Performance.GetMonitor(m); } catch { return 0.0; } }

        /// <summary>Dev perf trend. Samples once per frame, but only logs the worst-case (minimum) fps and the
        /// scene's peak draw/tri/object counts + VRAM over each 1s window. Gated by the dev console.</summary>
        private static void PerfTick()
        {
            // Keeps the lowest positive fps and the highest value of each counter since the last
            // log. Once at least 1000 ms have passed, it writes one log line and starts a new
            // window.
            float fpsNow = (float)Engine.GetFramesPerSecond();
            if (fpsNow > 0f && fpsNow < _minFps) _minFps = fpsNow;
            int draws = (int)VpInfo(RenderingServer.ViewportRenderInfo.DrawCallsInFrame);
            if (draws > _peakDraws) _peakDraws = draws;
            int objs = (int)VpInfo(RenderingServer.ViewportRenderInfo.ObjectsInFrame);
            if (objs > _peakObjs) _peakObjs = objs;
            double tris = VpInfo(RenderingServer.ViewportRenderInfo.PrimitivesInFrame) / 1e6;
            if (tris > _peakTrisM) _peakTrisM = tris;
            double vram = Mon(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
            if (vram > _peakVram) _peakVram = vram;
            ulong now = Time.GetTicksMsec();
            if (now - _lastPerfLogMs < 1000) return;
            _lastPerfLogMs = now;
            float alt = _cam != null ? _cam.GlobalPosition.Length() - Radius : 0f;
            WorldMap.Log("PERF  minfps " + $"{_minFps,4:0}" + "  peak: draws " + $"{_peakDraws,5}" + "  tris " + $"{_peakTrisM,5:0.00}" + "M" +
                  "  objs " + $"{_peakObjs,5}" + "  vram " + $"{_peakVram,6:0.0}" + "MB  | alt " + $"{alt,4:0}" + "u" +
                  "  flora[" + GlobeScatter.Status + "]  canopy[" + GlobeScatter.CanopyStatus + "]  grass[" + GlobeScatter.GrassStatus + "]");
            // Resets the window; the 9999 start value lets the first real fps reading become the
            // new minimum.
            _minFps = 9999f; _peakDraws = 0; _peakObjs = 0; _peakTrisM = 0; _peakVram = 0;
        }

        /// <summary>Dev-only developer HUD — fps + the live render summary (draw calls, tris, VRAM) and the globe's
        /// state, updated each frame.</summary>
        private static void RefreshDevHud()
        {
            // Returns early when the HUD is hidden, so the text building and render queries cost
            // nothing then.
            if (!_devHud || _devLabel == null || !GodotObject.IsInstanceValid(_devLabel) || _cam == null) return;
            // smoothed fps + frame time
            float fpsNow = (float)Engine.GetFramesPerSecond();
            // Exponential moving average with weight 0.1 on the new sample, seeded by the first
            // reading; an average of 60 followed by a 30-fps frame gives 57.
            _fpsEma = _fpsEma <= 0f ? fpsNow : Mathf.Lerp(_fpsEma, fpsNow, 0.1f);
            float frameMs = _fpsEma > 0.01f ? 1000f / _fpsEma : 0f;
            // live scene stats
            int draws = (int)VpInfo(RenderingServer.ViewportRenderInfo.DrawCallsInFrame);
            double tris = VpInfo(RenderingServer.ViewportRenderInfo.PrimitivesInFrame) / 1e6;
            int objs = (int)VpInfo(RenderingServer.ViewportRenderInfo.ObjectsInFrame);
            double vram = Mon(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
            double staticMem = Mon(Performance.Monitor.MemoryStatic) / 1048576.0;
            // camera
            Vector3 camPos = _cam.GlobalPosition;
            float alt = camPos.Length() - Radius;
            Vector3 dir = camPos.LengthSquared() > 1e-6f ? camPos.Normalized() : Vector3.Up;
            float lat = Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(dir.Y, -1f, 1f)));
            // Same latitude and longitude convention as DumpDiag's readout.
            float lon = Mathf.RadToDeg(Mathf.Atan2(-dir.Z, dir.X));

            _devLabel.Text =
                "GLOBE — RENDER SCAFFOLD\n" +
                $"fps {_fpsEma,4:0}   frame {frameMs,5:0.0} ms   draw calls {draws,5}\n" +
                $"tris {tris,5:0.00}M   objects {objs,5}\n" +
                $"vram {vram,6:0.0} MB   static mem {staticMem,6:0.0} MB\n" +
                $"camera  alt {alt,4:0}u   lat {lat,4:0}°  lon {lon,4:0}°   fov {_fov:0}\n" +
                "flora   " + GlobeScatter.Status + "\n" + "grass   " + GlobeScatter.GrassStatus + "\n" + "impostors  " + GlobeScatter.ImpostorStatus + "\n" + "biome @ camera  " + GlobeScatter.BiomeUnder(camPos) + "\n" +
                $"debug view  {_dbgNames[Mathf.Clamp((int)_debugMode, 0, 3)]}    flora {(_floraVisible ? "on" : "off")}    markers {_markers.Count}\n" +
                "planet shading  " + GlobeBake.Status + "\n" +
                "[V] debug  [U] flora  [I] data  [O] bake live<->texture  [Z] DIAGNOSTICS";
        }

        // ---------------- camera ----------------
        private static void ApplyCamera()
        {
            if (_cam == null) return;
            // dir is the unit surface direction under the camera, built from yaw and pitch; yaw 0
            // with pitch 0 gives +Z.
            float cp = Mathf.Cos(_pitch), sp = Mathf.Sin(_pitch);
            float sy = Mathf.Sin(_yaw), cy = Mathf.Cos(_yaw);
            Vector3 dir = new Vector3(cp * sy, sp, cp * cy);
            Vector3 surface = dir * Radius;
            // t is 0 fully zoomed in (distance 121) and 1 fully out (190). ease = 1 − √(1 − t²)
            // stays near 0 for most of the range and rises steeply near 1: t 0.5 gives 0.13 and t
            // 0.9 gives 0.56.
            float t = Mathf.Clamp((_dist - MinDist) / (MaxDist - MinDist), 0f, 1f);
            float ease = 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
            // Tilt above the local horizon goes from 28° when zoomed in to 90°, looking straight
            // down, when zoomed out.
            float tilt = Mathf.DegToRad(Mathf.Lerp(CamObliqueDeg, 90f, ease));
            float alt = _dist - Radius;
            // Local east/north frame at the surface point. Near the poles Up × dir vanishes, so
            // Right is used as the reference instead.
            Vector3 east = Vector3.Up.Cross(dir);
            if (east.LengthSquared() < 1e-5f) east = Vector3.Right.Cross(dir);
            east = east.Normalized();
            Vector3 north = dir.Cross(east).Normalized();
            // back points from the focus toward the eye. It lies along dir at 90° of tilt and
            // leans south as the tilt drops, so the oblique view looks north.
            Vector3 back = (dir * Mathf.Sin(tilt) - north * Mathf.Cos(tilt)).Normalized();
            // zoomed in: focus on the surface point; zoomed out: focus on the globe centre; MMB pan offsets it
            Vector3 focus = Vector3.Zero.Lerp(surface, 1f - ease) + _target;
            // Zoomed in, the eye sits alt away from the surface point; zoomed out, it sits _dist
            // away from the centre, which puts it straight above dir at the chosen distance.
            float reach = Mathf.Lerp(alt, _dist, ease);
            Vector3 eye = focus + back * reach;
            // Using north as the up vector keeps the north pole toward the top of the screen.
            _cam.LookAtFromPosition(eye, focus, north);
            _cam.Fov = _fov;
            // zoom_amp runs from 1 at distance 121 to 0 at 190 through smoothstep. The splat
            // shader uses it to scale the mountain displacement, and it is only sent once the
            // material exists.
            float zoomAmp = 1f - Mathf.SmoothStep(MinDist, MaxDist, _dist);
            _splatMat?.SetShaderParameter("zoom_amp", zoomAmp);
        }

        private static void ClampDesired()
        {
            // Only pitch and distance are bounded; yaw winds freely and the pan target has no
            // limit.
            _pitchD = Mathf.Clamp(_pitchD, MinPitch, MaxPitch);
            _distD = Mathf.Clamp(_distD, MinDist, MaxDist);
        }

        private static void Snap()
        {
            // Used after Open sets the desired values, so the first frame shows the target view
            // with no easing.
            _yaw = _yawD;
            _pitch = _pitchD;
            _dist = _distD;
            _target = _targetD;
        }

        // ---------------- selection / travel ----------------
        private static void Pick(Vector2 screenPos)
        {
            // Tests each marker against the click ray. Markers whose tangent plane has the camera
            // below it are on the far side and skipped. The head point 1.8 × Mk above each
            // remaining marker is projected onto the ray; if it lies ahead of the camera and
            // within PickRadius of the ray, the marker nearest along the ray wins.
            if (_cam == null) return;
            Vector3 origin = _cam.ProjectRayOrigin(screenPos);
            Vector3 ray = _cam.ProjectRayNormal(screenPos).Normalized();
            MapNode best = null;
            MeshInstance3D bestMesh = null;
            float bestAlong = float.MaxValue;
            foreach (var (node, pos, mesh) in _markers)
            {
                Vector3 up = pos.Normalized();
                if ((pos - origin).Dot(up) > 0f) continue;   // marker is on the far side
                Vector3 head = pos + up * 1.8f * Mk;
                float along = (head - origin).Dot(ray);
                if (along < 0f) continue;
                if ((origin + ray * along).DistanceTo(head) <= PickRadius && along < bestAlong)
                {
                    best = node;
                    bestMesh = mesh;
                    bestAlong = along;
                }
            }
            // A click that hits nothing keeps the current selection.
            if (best != null) Select(best, bestMesh);
        }

        private static void Select(MapNode n, MeshInstance3D mesh)
        {
            // Gives the previous ring its faction colour back before the new one turns white.
            // Selecting the same ring again restores and re-whitens it.
            if (_selectedMesh != null && GodotObject.IsInstanceValid(_selectedMesh) && _selected != null)
                Recolor(_selectedMesh, FactionColor(_selected.Style, _selected.State));
            _selected = n;
            _selectedMesh = mesh;
            Recolor(mesh, Colors.White);
            if (_infoTitle != null) _infoTitle.Text = n.Label ?? "(unknown)";
            if (_infoStatus != null) _infoStatus.Text = $"Status: {n.Status}";
            if (_infoDesc != null) _infoDesc.Text = n.Description ?? "";
            // Travel becomes possible once anything is selected.
            if (_travelBtn != null) _travelBtn.Disabled = false;
        }

        private static void TravelSelected()
        {
            // The selection is captured first, because Close clears _selected.
            MapNode n = _selected;
            Close();
            try
            {
                // Opens the game's expedition menu, then defers preselection to the end of the
                // frame so the menu is in the scene tree before it is searched for.
                Ascent.UI.ExpeditionMenu.Open();
                if (n?.DecName != null)
                    Callable.From(() => PreselectDestination(n.DecName)).CallDeferred();
                WorldMap.Log("3D map: travel — opened expedition menu (picked '" + n?.Label + "').");
            }
            catch (Exception e) { WorldMap.Log("3D map travel error: " + e); }
        }

        /// <summary>Set the open expedition menu's destination to the picked location.</summary>
        private static void PreselectDestination(string decName)
        {
            try
            {
                // Finds the menu by searching the scene tree from the main node, and the
                // destination by matching Dec.DecName among the available destinations. If either
                // is missing, it logs and stops without changing the menu.
                Ascent.UI.ExpeditionMenu menu = FindExpeditionMenu(Ascent.Engine.GameRoot.MainNode);
                Ascent.Maps.Destination dest = Ascent.Worlds.World.Active?.ExpeditionManager?.AvailableDestinations?
                    .FirstOrDefault(d => d?.Dec != null && d.Dec.DecName == decName);
                if (menu == null || dest == null)
                {
                    WorldMap.Log("preselect: menu/dest not found for '" + decName + "'");
                    return;
                }
                // ChangeDestination is a non-public instance method reached by reflection; if it
                // is not found, the null-conditional skips the call without throwing.
                typeof(Ascent.UI.ExpeditionMenu).GetMethod("ChangeDestination", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(menu, new object[] { dest });
                WorldMap.Log($"preselect: '{decName}' set, travel {dest.TravelDistance:0.00} days.");
            }
            catch (Exception e) { WorldMap.Log("preselect error: " + e); }
        }

        /// <summary>Travel time in days from the great-circle angle home→destination, scaled by TravelSpeedMult.</summary>
        private static double DistanceTravelDays(string decName)
        {
            // frac is the angle from home to the destination divided by π: 0 for the same point
            // and 1 for the antipode. It stays 0.5 when the destination has no marker. A 90°
            // separation gives 0.5 + 0.5 × 11.5 = 6.25 days at speed 1, or 3.125 at speed 2.
            float frac = 0.5f;
            try
            {
                Vector3 home = HomeDir();
                Vector3? dest = DestDirForDec(decName);
                if (dest.HasValue)
                    frac = Mathf.Acos(Mathf.Clamp(home.Normalized().Dot(dest.Value.Normalized()), -1f, 1f)) / Mathf.Pi;
            }
            catch { }
            float days = TravelDaysMin + frac * (TravelDaysMax - TravelDaysMin);
            // The result never drops below 0.05 days.
            return Math.Max(0.05, days / Mathf.Max(TravelSpeedMult, 0.01f));
        }

        private static Ascent.UI.ExpeditionMenu FindExpeditionMenu(Node root)
        {
            // Depth-first search that returns the first ExpeditionMenu found, including root
            // itself; a null root gives null.
            if (root == null) return null;
            if (root is Ascent.UI.ExpeditionMenu menu) return menu;
            foreach (Node child in root.GetChildren())
            {
                Ascent.UI.ExpeditionMenu found = FindExpeditionMenu(child);
                if (found != null) return found;
            }
            return null;
        }

        public static void Close()
        {
            // Each step is guarded, so Close can run after a failed Open or twice in a row.
            // Queueing the canvas frees the SubViewport, the 3D scene and the overlay together at
            // the end of the frame.
            try { if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree(); } catch { }
            try
            {
                // Puts the colony camera back at the position saved by Open.
                if (_camSaved) Ascent.Maps.CameraManager.OverridePositionAndRotation(_colonyCamPos, null, null, false);
            }
            catch { }
            _camSaved = false;
            // Drag flags are cleared, so a button held while closing cannot resume a drag on the
            // next open.
            _orbiting = _panning = false;
            _canvas = null;
            _sv = null;
            _svc = null;
            _cam = null;
            _planetMesh = null;
            _diagPanel = null;
            _diagLabel = null;
            _diagView = 0;
            _ctlImg = null;
            _elevImg = null;
            // Resets the companion modules. The splat material, cached textures and loaded
            // settings are not touched here, so the next Open reuses them.
            GlobeScatter.Clear();
            GlobeBake.Reset();
            GlobeDiag.Reset();
            _markers.Clear();
            _markerRoots.Clear();
            _caravan = null;
            _selected = null;
            _selectedMesh = null;
            _infoDesc = null;
            _infoStatus = null;
            _infoTitle = null;
            _travelBtn = null;
        }

        // ======================================= helpers =======================================

        private static Vector3 NodeDir(MapNode n)
        {
            // Two conventions. Nodes with a State use Lat/Lon in degrees as (cos lat·cos lon, sin
            // lat, −cos lat·sin lon), matching the shader's atan2(−z, x) longitude; others use map
            // x/y as lon = x·2π and lat = (y − 0.5)·π with (cos lat·sin lon, sin lat, cos lat·cos
            // lon). For example, lat 0, lon 90° gives (0, 0, −1), and x 0.25, y 0.5 gives (1, 0,
            // 0).
            if (!string.IsNullOrEmpty(n.State))
            {
                float lat = Mathf.DegToRad(n.Lat);
                float lon = Mathf.DegToRad(n.Lon);
                float cl = Mathf.Cos(lat);
                return new Vector3(cl * Mathf.Cos(lon), Mathf.Sin(lat), -cl * Mathf.Sin(lon));
            }
            float a = n.X * Mathf.Tau;
            float b = (n.Y - 0.5f) * Mathf.Pi;
            float cb = Mathf.Cos(b);
            return new Vector3(cb * Mathf.Sin(a), Mathf.Sin(b), cb * Mathf.Cos(a));
        }

        private static Basis OutwardBasis(Vector3 up)
        {
            // Builds an orthonormal basis whose Y is the surface normal. The reference axis
            // switches to Right when |y| exceeds 0.99, so the cross product doesn't collapse at
            // the poles. The columns are (x, up, z), so a child's local +Y points away from the
            // centre.
            up = up.Normalized();
            Vector3 refAxis = Mathf.Abs(up.Y) > 0.99f ? Vector3.Right : Vector3.Up;
            Vector3 x = refAxis.Cross(up).Normalized();
            Vector3 z = x.Cross(up).Normalized();
            return new Basis(x, up, z);
        }

        private static void Recolor(MeshInstance3D mesh, Color col)
        {
            // A StandardMaterial3D gets its albedo and emission set; a dash-ring ShaderMaterial
            // gets its ring_color uniform. A null mesh or any other material type is left
            // unchanged.
            if (mesh?.MaterialOverride is StandardMaterial3D sm)
            {
                sm.AlbedoColor = col;
                sm.Emission = col;
                return;
            }
            if (mesh?.MaterialOverride is ShaderMaterial shm)
                shm.SetShaderParameter("ring_color", new Vector3(col.R, col.G, col.B));
        }

        /// <summary>Compute the procedural planet pixels in the background so the first open is fast.</summary>
        public static void PregenAsync()
        {
            // Skips the work when pixels or a texture already exist. Task.Run computes on a
            // thread-pool thread and publishes only the finished array; any error is swallowed,
            // and MakePlanetTexture then computes the pixels synchronously.
            if (_planetPixels != null || _planetTexCache != null) return;
            try
            {
                Task.Run(() =>
                {
                    try { _planetPixels = ComputePlanetPixels(); } catch { }
                });
            }
            catch { }
        }

        private static Texture2D MakePlanetTexture()
        {
            // Tried in order: the cached texture, then a painted planet.png, then the pregenerated
            // or freshly computed pixels. Whichever is used is cached for later calls.
            if (_planetTexCache != null) return _planetTexCache;
            Texture2D painted = TryLoadPaintedTexture();
            if (painted != null) return _planetTexCache = painted;
            byte[] pixels = _planetPixels ?? ComputePlanetPixels();
            // CreateFromData needs exactly 2048 × 1024 × 3 bytes, which is what
            // ComputePlanetPixels produces.
            Image img = Image.CreateFromData(PlanetW, PlanetH, false, Image.Format.Rgb8, pixels);
            img.GenerateMipmaps();
            ImageTexture tex = ImageTexture.CreateFromImage(img);
            _planetTexCache = tex;
            return tex;
        }

        private static Texture2D TryLoadPaintedTexture()
        {
            Texture2D tex = TryLoadModTexture("planet.png");
            if (tex != null) WorldMap.Log("planet: using painted albedo planet.png");
            return tex;
        }

        private static Texture2D TryLoadModTexture(string fileName)
        {
            try
            {
                string path = ModFilePath(fileName);
                // Returns null for a missing file or a failed load, and logs only when an
                // exception is thrown. Mipmaps are generated before the texture is created.
                if (!File.Exists(path)) return null;
                Image img = Image.LoadFromFile(path);
                if (img == null) return null;
                img.GenerateMipmaps();
                return ImageTexture.CreateFromImage(img);
            }
            catch (Exception e)
            {
                WorldMap.Log("planet: load " + fileName + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The procedural planet as PlanetW×PlanetH RGB8 bytes, laid out as the SphereMesh UVs:
        /// u = x/W runs once around the longitude, v = y/H from the north pole (v 0) to the south.
        /// Elevation and moisture are two Fbm fields; latitude and height set the temperature.
        /// </summary>
        private static byte[] ComputePlanetPixels()
        {
            var px = new byte[PlanetW * PlanetH * 3];
            for (int y = 0; y < PlanetH; y++)
            {
                // Samples at pixel centres, so v runs from 0.5/H to 1 − 0.5/H and never lands
                // exactly on a pole.
                float v = (y + 0.5f) / PlanetH;
                float lat = Mathf.Abs(0.5f - v) * 2f;                 // 0 at the equator, 1 at the poles
                for (int x = 0; x < PlanetW; x++)
                {
                    float u = (x + 0.5f) / PlanetW;
                    // fy is halved so the noise cells stay square on the 2:1 map.
                    float elev = Fbm(u, v * 0.5f);
                    // Moisture uses the same noise shifted far along v, so it is independent of
                    // elevation without needing a second hash.
                    float moist = Fbm(u, v * 0.5f + 17.3f);
                    // Temperature falls with distance from the equator and drops a further 1.5 per
                    // unit of elevation above 0.6; latitude 0.5 with elevation 0.7 gives 1 − 0.5 −
                    // 0.15 = 0.35.
                    float temp = 1f - lat - Mathf.Max(0f, elev - 0.6f) * 1.5f;
                    Color c;
                    // The first match wins, so water is decided before cold. Below 0.42 blends
                    // deep to mid sea and below 0.5 mid to shallow. After that, land colder than
                    // 0.12 is snow, a thin beach band reaches 0.515, and peaks above 0.7 fade from
                    // rock to snow. The rest is tundra, desert or savanna by dryness and heat,
                    // grass, and finally forest or jungle.
                    if (elev < 0.42f) c = DeepSea.Lerp(Sea, elev / 0.42f);
                    else if (elev < 0.5f) c = Sea.Lerp(Shallow, (elev - 0.42f) / 0.08f);
                    else if (temp < 0.12f) c = Snow;
                    else if (elev < 0.515f) c = Beach;
                    else if (elev > 0.7f) c = Rock.Lerp(Snow, Mathf.Clamp((elev - 0.7f) / 0.1f, 0f, 1f));
                    else if (temp < 0.3f) c = Tundra;
                    else if (moist < 0.4f) c = temp > 0.6f ? Desert : Savanna;
                    else if (moist < 0.55f) c = Grass;
                    else c = temp > 0.65f ? Jungle : Forest;
                    // Byte offset of pixel (x, y) in the row-major RGB8 buffer.
                    int i = (y * PlanetW + x) * 3;
                    px[i] = ToByte(c.R); px[i + 1] = ToByte(c.G); px[i + 2] = ToByte(c.B);
                }
            }
            return px;
        }

        /// <summary>
        /// Truncates rather than rounds, so 0.5 becomes 127.
        /// </summary>
        private static byte ToByte(float v) => (byte)Mathf.Clamp(v * 255f, 0f, 255f);

        /// <summary>5-octave fractal value noise, wrapping horizontally.</summary>
        private static float Fbm(float fx, float fy)
        {
            // Sums 5 octaves of value noise at frequencies 6, 12, 24, 48 and 96 with amplitudes
            // 0.5, 0.25 and so on, then divides by their total of 0.96875 so the result stays in
            // 0..1. Passing freq as the x period makes every octave wrap exactly once across u
            // 0..1, so the left and right map edges meet.
            float sum = 0f, amp = 0.5f, norm = 0f;
            int freq = 6;
            for (int i = 0; i < 5; i++)
            {
                sum += amp * ValueNoise(fx * freq, fy * freq, freq);
                norm += amp;
                amp *= 0.5f;
                freq *= 2;
            }
            return sum / norm;
        }

        private static float ValueNoise(float u, float v, int periodX)
        {
            // Bilinear blend of hashed lattice values with smoothstep weights 3f² − 2f³. The x
            // lattice indices wrap at periodX; the y indices do not.
            int x0 = Mathf.FloorToInt(u);
            int y0 = Mathf.FloorToInt(v);
            float fx = u - x0;
            float fy = v - y0;
            float sx = fx * fx * (3f - 2f * fx);
            float sy = fy * fy * (3f - 2f * fy);
            float h00 = Hash(Wrap(x0, periodX), y0);
            float h10 = Hash(Wrap(x0 + 1, periodX), y0);
            float h01 = Hash(Wrap(x0, periodX), y0 + 1);
            float h11 = Hash(Wrap(x0 + 1, periodX), y0 + 1);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, sx), Mathf.Lerp(h01, h11, sx), sy);
        }

        private static int Wrap(int x, int period)
        {
            // C#'s % keeps the sign of x, so −1 with period 6 gives −1, which is then lifted to 5.
            int m = x % period;
            return m >= 0 ? m : m + period;
        }

        private static float Hash(int x, int y)
        {
            // Integer hash of a lattice point mapped to 0..1. It relies on int multiplication
            // wrapping on overflow, which is C#'s default outside a checked context. h ^ h >> 13
            // means h ^ (h >> 13), since shift binds tighter than XOR, and masking with
            // int.MaxValue clears the sign bit so the result is never negative.
            int h = x * 374761393 + y * 668265263;
            h = (h ^ h >> 13) * 1274126177;
            return ((h ^ h >> 16) & int.MaxValue) / 2147483647f;
        }

        private static Texture2D MakeStarTexture()
        {
            // The fixed seed makes the star field identical on every run: 2200 stars of brightness
            // 0.4–1.0, about 75% white, 15% bluish and 10% warm, with about 12% also getting a
            // dimmer neighbour to the right and below.
            if (_starTexCache != null) return _starTexCache;
            Image img = Image.CreateEmpty(1024, 512, false, Image.Format.Rgb8);
            img.Fill(new Color(0.01f, 0.01f, 0.03f, 1f));
            var rng = new System.Random(708);
            for (int i = 0; i < 2200; i++)
            {
                int x = rng.Next(1024);
                int y = rng.Next(512);
                float b = 0.4f + (float)rng.NextDouble() * 0.6f;
                double tint = rng.NextDouble();
                Color c = tint < 0.75 ? new Color(b, b, b, 1f)
                        : tint < 0.9 ? new Color(b * 0.7f, b * 0.8f, b, 1f)
                        : new Color(b, b * 0.85f, b * 0.6f, 1f);
                img.SetPixel(x, y, c);
                if (rng.NextDouble() < 0.12)
                {
                    if (x + 1 < 1024) img.SetPixel(x + 1, y, c * 0.6f);
                    if (y + 1 < 512) img.SetPixel(x, y + 1, c * 0.6f);
                }
            }
            ImageTexture tex = ImageTexture.CreateFromImage(img);
            _starTexCache = tex;
            return tex;
        }

        private static Color StatusColor(NodeStatus s)
        {
            // Each NodeStatus has its own colour; any unlisted status gets white.
            switch (s)
            {
                case NodeStatus.New: return new Color(0.95f, 0.78f, 0.2f, 1f);
                case NodeStatus.Visited: return new Color(0.55f, 0.6f, 0.68f, 1f);
                case NodeStatus.Depleted: return new Color(0.45f, 0.3f, 0.28f, 1f);
                default: return Colors.White;
            }
        }

        // ---------------- shaders ----------------
        private const string DashRingShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_opaque;
uniform vec3 ring_color : source_color = vec3(0.30, 0.85, 0.50);
uniform float dashes = 26.0;      // number of dashes around the ring
uniform float spin = 0.18;        // slow rotation (revolutions/sec of the dash pattern)
uniform float r_in = 0.905;       // inner radius (fraction of the quad half-size) — THIN band → thin dashes
uniform float r_out = 0.965;      // outer radius
void fragment() {
    vec2 p = UV * 2.0 - 1.0;                         // centred -1..1 across the quad
    float r = length(p);
    float band = step(r_in, r) * step(r, r_out);     // the ring annulus
    float ang = atan(p.y, p.x) / 6.2831853 + 0.5;    // 0..1 around
    float dash = step(0.45, fract(ang * dashes + TIME * spin));   // dashes with gaps, marching = spin
    if (band * dash < 0.5) discard;                  // gaps + off-ring are transparent
    ALBEDO = ring_color;
    ALPHA = 1.0;
}";

        /// <summary>
        /// Lights the albedo texture or the flat colour with a Lambert term in world space,
        /// discarding texels whose alpha is below 0.5. Four octaves of 3D value-noise detail fade
        /// in as the camera comes closer than 120 units, reaching full strength at 25, and scale
        /// the colour by up to ±detail_amt.
        /// </summary>
        private const string GlobeLambertShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_back;
uniform sampler2D albedo_tex : source_color, filter_linear_mipmap_anisotropic;   // anisotropic = sharp at grazing/zoom
uniform bool has_tex = false;
uniform vec4 flat_color : source_color = vec4(0.6, 0.6, 0.6, 1.0);
uniform vec3 light_dir = vec3(0.5, 0.45, 0.6);
uniform float ambient = 0.32;
uniform float detail_amt = 0.30;
varying vec3 vn;
varying vec3 vw;
float h31(vec3 p) { p = fract(p * 0.3183099 + 0.1); p *= 17.0; return fract(p.x * p.y * p.z * (p.x + p.y + p.z)); }
float vn3(vec3 x) {
    vec3 i = floor(x), f = fract(x); f = f * f * (3.0 - 2.0 * f);
    return mix(mix(mix(h31(i), h31(i + vec3(1,0,0)), f.x), mix(h31(i + vec3(0,1,0)), h31(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h31(i + vec3(0,0,1)), h31(i + vec3(1,0,1)), f.x), mix(h31(i + vec3(0,1,1)), h31(i + vec3(1,1,1)), f.x), f.y), f.z);
}
void vertex() { vn = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz); vw = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz; }
void fragment() {
    vec4 t = has_tex ? texture(albedo_tex, UV) : vec4(flat_color.rgb, 1.0);
    if (has_tex && t.a < 0.5) discard;   // alpha-masked surfaces (water shell / mountain skirts) show only where wanted
    float ndl = max(dot(normalize(vn), normalize(light_dir)), 0.0);
    // procedural multi-scale micro-detail — texture-independent (infinite res) so surfaces stay crisp at
    // max zoom instead of going blurry. Fades in only as the camera gets CLOSE (zoomed in), so the whole-
    // globe view stays clean and the cost is only paid where you're actually looking.
    float dist = length(CAMERA_POSITION_WORLD - vw);
    float zoom = clamp((120.0 - dist) / 95.0, 0.0, 1.0);
    float d = vn3(vw * 1.6) * 0.4 + vn3(vw * 5.0) * 0.28 + vn3(vw * 16.0) * 0.20 + vn3(vw * 48.0) * 0.12;
    float detail = 1.0 + (d - 0.5) * 2.0 * detail_amt * zoom;
    ALBEDO = t.rgb * detail * (ambient + (1.0 - ambient) * ndl);
}";

        /// <summary>
        /// The vertex stage pushes the unit sphere outward by the baked elevation, sharpened by pow
        /// 2.3 and scaled between 5% and 62% of mtn_height by zoom_amp, and rebuilds the normal
        /// from two nearby displaced points. The fragment stage reads the control and water maps at
        /// its lat/lon, weights twelve biome groups by moisture, temperature, slope, latitude and
        /// land, samples them triplanar from the undisplaced position, then adds rivers, lakes,
        /// hillshade, valley occlusion and animated water, or draws a debug view when debug_mode
        /// &gt; 0.5.
        /// </summary>
        private const string TriplanarSplatShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_back;
uniform sampler2D control_tex : filter_linear;                       // R=elev G=moist B=temp A=land (equirect)
uniform sampler2DArray biome_arr : source_color, filter_linear_mipmap_anisotropic;   // ALL biome albedos (+variants)
uniform vec3 ocean_col : source_color = vec3(0.05, 0.17, 0.24);    // deep water (dark teal)
uniform vec3 shallow_col : source_color = vec3(0.14, 0.40, 0.42);  // bright turquoise near the coast (shore-to-deep gradient)
uniform vec3 light_dir = vec3(0.5, 0.45, 0.6);
uniform float ambient = 0.36;
uniform float tscale = 60.0;                                        // triplanar tiling density (model-space sphere is unit → needs to be high or textures span continents)
uniform float lon_off = 0.0;                                        // LIVE-TUNED via the in-game controller:
uniform float lon_sign = 1.0;                                       //   longitude offset / flips to align the
uniform float lat_sign = 1.0;                                       //   control map (land+biomes) to the geometry
uniform float swap_xz = 0.0;
uniform float land_bias = 0.0;                                      // shift land<->sea threshold
uniform float moist_shift = 0.0;                                    // climate shifts (redistribute biomes)
uniform float temp_shift = 0.0;
uniform float snow_line = 0.80;                                     // polar snow extent
uniform float b_grass = 1.0;                                        // per-biome weight knobs
uniform float b_desert = 1.0;
uniform float b_forest = 1.0;
uniform float b_savanna = 1.0;
uniform float b_rock = 1.0;
uniform float b_dirt = 1.0;
uniform float b_badlands = 0.0;                                     // cracked earth (off by default)
uniform float b_swamp = 1.0;
uniform float b_beach = 1.0;
uniform float b_ice = 1.0;
uniform float variant_mix = 1.0;                                    // 0 = single texture, 1 = full variant spread
uniform float var_scale = 2.4;                                      // variant zone size (smaller = bigger zones)
uniform float var_contrast = 1.4;                                   // how sharply zones settle on one variant
uniform float climate_follow = 0.7;                                 // 0 = noise zones, 1 = variants follow climate
uniform float zone_strength = 0.5;                                  // SMART SECTORS: regional climate variation strength
uniform float zone_scale = 1.6;                                     // region size (smaller = bigger regions)
uniform float mtn_height = 0.45;                                    // SMART MOUNTAINS: procedural relief (vertex displaced)
uniform float mtn_scale = 2.2;                                      // mountain peak SHARPNESS (pow exp): high=sharp/narrow, low=wide/soft
uniform float mtn_extra = 0.35;                                     // EXTRA procedural ranges (live: add more mountains to the map)
uniform float mtn_extra_scale = 1.6;                               // spread/size of the extra ranges
uniform float world_seed = 0.0;                                     // reseed procedural regions + ranges
uniform float river_amount = 0.9;                                   // RIVERS & LAKES (in-shader water)
uniform float river_width = 0.45;                                   // crisp river thickness (wider → lower edge)
uniform float river_scale = 5.0;                                    // (legacy, unused)
uniform float lake_amount = 0.9;
uniform float lake_scale = 3.5;                                     // (legacy, unused)
uniform vec3 water_col : source_color = vec3(0.12, 0.31, 0.34);     // lake/river (brighter teal, matches the ocean)
uniform float debug_mode = 0.0;                                     // GLOBE FLOW SCAFFOLD: 0 off,1 elevation,2 flow chart,3 water
uniform sampler2D water_tex : filter_linear;                        // BAKED water (equirect): R=rivers, G=lakes, B=flow accumulation
// ── EPIC WATER (animated ripple glint + fresnel + depth + shoreline foam). Sampled TRIPLANAR on v_base like the
// terrain textures (no equirect pole-pinch/seam), scrolled by TIME. water_wave_amp = 0 → today's flat look (kill switch).
uniform sampler2D water_normal_tex : filter_linear_mipmap, repeat_enable;   // seamless SDXL ripple normal (LINEAR, mipmapped → no shimmer)
uniform float water_wave_amp = 0.13;      // ripple normal perturbation (0 = flat water, exact old look). SUBTLE — high values tile the swell texture as visible streaks.
uniform float water_wave_scale = 4.5;     // triplanar tiling of the swells (lower = bigger swells)
uniform float water_wave_speed = 0.014;   // scroll speed (slow continental swell drift)
uniform float water_glint = 0.30;         // moving sun-sparkle strength (kept low → sparkle, not a blown smear)
uniform float water_gloss = 150.0;        // glint tightness (higher = tighter, smaller sparkle)
uniform float water_fresnel = 0.10;       // grazing-angle limb brighten (low → no silver limb wash)
uniform float water_foam = 0.55;          // shoreline foam strength (oceans only)
uniform float water_sheen = 0.28;         // inland (lake/river) sky-sheen FLOOR — small lakes miss the sun glint at most angles, so a soft always-on sky reflection keeps them reading as calm reflective water, not dead cutouts
uniform sampler2D elevation_tex : filter_linear;                    // BAKED elevation (equirect): R=height (continents+ranges)
uniform float macro_var = 0.5;                                      // SMART MATERIALS: large-scale natural color/brightness drift
uniform float detile_blend = 0.85;                                  // STOCHASTIC anti-tile strength (0=plain, 1=full per-tile)
uniform float canopy_bump = 1.1;                                    // FOREST CANOPY relief: perturb the normal by the treetop texture so crowns self-shade (0 = flat)
uniform float canopy_tile = 0.26;                                   // FOREST CANOPY crown size: forest samples at tscale*this (lower = bigger, readable crowns)
uniform float zoom_amp = 1.0;                                       // ZOOM-COUPLED GEOGRAPHY: 0 = zoomed out (smooth natural globe), 1 = zoomed in (dramatic relief). Drives mtn displacement (and thus rock/snow via slope/elev).
varying vec3 lp;
varying vec3 ln;
varying vec3 v_base;   // UN-displaced unit-sphere position — texture is sampled from THIS so it stays locked to the surface and does NOT swim/stretch when zoom-coupled relief grows the mountains ('glassy' bug)
// SMOOTH value noise — declared up here because functions below use vn3s and GLSL needs it defined first.
float h31s(vec3 p) { p = fract(p * 0.3183099 + 0.1); p *= 17.0; return fract(p.x * p.y * p.z * (p.x + p.y + p.z)); }
float vn3s(vec3 x) {
    vec3 i = floor(x), f = fract(x); f = f * f * (3.0 - 2.0 * f);
    return mix(mix(mix(h31s(i), h31s(i + vec3(1,0,0)), f.x), mix(h31s(i + vec3(0,1,0)), h31s(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h31s(i + vec3(0,0,1)), h31s(i + vec3(1,0,1)), f.x), mix(h31s(i + vec3(0,1,1)), h31s(i + vec3(1,1,1)), f.x), f.y), f.z);
}
// 2D hash for per-tile randomness.
float h21(vec2 p) { p = fract(p * vec2(123.34, 345.45)); p += dot(p, p + 34.345); return fract(p.x * p.y); }
// ★ STOCHASTIC TILING — the real fix for visible directional repeats. Each integer tile gets its OWN DISCRETE
// random rotation + offset (constant within a tile, different between tiles), so no two repeats line up and the
// 'one pattern, one direction' read is gone at ANY zoom. A 2x2 bilinear blend hides tile seams; textureGrad with
// the rotated derivatives keeps mips correct (no blurry seam lines). Unlike continuous rotation (which just made
// waves), this is discrete-per-tile so the texture never warps. detile_blend = strength (0 = plain, 1 = full).
vec3 triPlane(vec2 uv, float layer) {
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
}
vec3 triA(vec3 p, vec3 w, float layer) {
    return triPlane(p.yz, layer) * w.x + triPlane(p.xz, layer) * w.y + triPlane(p.xy, layer) * w.z;
}
// Sample a biome from the array, choosing its variant from a CLIMATE selector (sel: moisture/temp/slope/
// latitude, 0..1) blended with a smooth noise field. So drier areas get the drier variant, steeper ground
// the rockier variant, etc. -- variants follow the terrain's logic, with soft transitions.
vec3 biome(vec3 p, vec3 w, float start, float cnt, float sel) {
    if (cnt < 1.5) return triA(p, w, start);
    float noise = clamp((vn3s(lp * var_scale + start * 7.0) - 0.5) * var_contrast + 0.5, 0.0, 1.0);
    float s = clamp(mix(noise, sel, climate_follow), 0.0, 0.999) * variant_mix;
    float f = s * (cnt - 1.0);
    float i0 = floor(f);
    return mix(triA(p, w, start + i0), triA(p, w, start + min(i0 + 1.0, cnt - 1.0)), f - i0);
}
// SMART MOUNTAINS: ridged height field gated by low-freq 'belts' so ranges form linear chains (tectonic-
// like), not random bumps. Displaces the sphere; the splat then auto-textures by elevation/slope (rock on
// faces, snow on peaks) -> mountains place + texture themselves.
float ridged(vec3 q) {
    float s = 0.0, a = 0.55;
    for (int i = 0; i < 4; i++) { s += (1.0 - abs(vn3s(q) * 2.0 - 1.0)) * a; q = q * 2.07 + 1.3; a *= 0.5; }
    return s;
}
// REAL mountains: sample the BAKED elevation map (continents + coherent ranges from the planet bake). It's
// already 0 over ocean (land-masked at bake), so the sea stays flat; rock/snow follow the displaced peaks
// because the splat reads elevation from the resulting radius.
float mtnHeight(vec3 v) {
    vec3 vn = normalize(v);
    float lat = asin(clamp(vn.y, -1.0, 1.0));
    float lon = mix(atan(-vn.z, vn.x), atan(vn.x, vn.z), step(0.5, swap_xz)) * lon_sign + lon_off * 3.14159265;
    vec2 uv = fract(vec2(lon / 6.2831853 + 0.5, 0.5 - (lat * lat_sign) / 3.14159265));
    // ★ SINGLE SOURCE OF TRUTH (globe_field.py): the bake writes the COMPLETE mountain field — baked relief PLUS
    // the procedural 'Extra mountains', already pow-sharpened — into elevation.png. We DISPLAY it linearly here, so
    // the rivers (baked on this exact field) descend from these exact mountains. The shape is LOCKED to the seed;
    // re-bake to change it (mtn_scale / mtn_extra are now BAKE-TIME params, read from globe_settings.json).
    return clamp(textureLod(elevation_tex, uv, 0.0).r, 0.0, 1.0);
}
// ZOOM-COUPLED relief: near-flat when zoomed out (smooth natural globe), monstrous when zoomed in — so only the region
// you zoom into is 'blown up'. The globe as a whole stays clean. Rock faces + snow follow automatically (slope/elev grow).
// pow() SHARPENS the peaks (drops the mid-slopes, keeps the tops) for dramatic jagged mountains like the reference maps.
vec3 mtnDisp(vec3 v) { float e = pow(clamp(mtnHeight(v), 0.0, 1.0), 2.3); return v * (1.0 + e * mtn_height * mix(0.05, 0.62, clamp(zoom_amp, 0.0, 1.0))); }
void vertex() {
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
}
void fragment() {
    vec3 dn = normalize(lp);
    float r = length(lp);
    // CONTROL map sampled from position-derived lat/lon with LIVE-TUNABLE flips/offset (the in-game
    // controller lets you align it by eye instead of guessing the coordinate convention).
    float lat = asin(clamp(dn.y, -1.0, 1.0));
    float lon = mix(atan(-dn.z, dn.x), atan(dn.x, dn.z), step(0.5, swap_xz)) * lon_sign + lon_off * 3.14159265;
    float cv = 0.5 - (lat * lat_sign) / 3.14159265;
    vec4 ctl = texture(control_tex, fract(vec2(lon / 6.2831853 + 0.5, cv)));
    float landm = clamp(ctl.a + land_bias, 0.0, 1.0);
    float moist = ctl.g, temp = ctl.b;
    float elev = clamp((r - 1.0) / 0.16, 0.0, 1.0);   // spread rock/snow over the taller relief (matches mtnDisp 0.32)
    float slope = 1.0 - clamp(dot(normalize(ln), dn), 0.0, 1.0);
    float polar = abs(lat) / 1.5707963;
    vec3 w = pow(abs(dn), vec3(4.0)); w /= (w.x + w.y + w.z);
    vec3 p = v_base * tscale;                   // texture sampled from UN-displaced position -> no swim/stretch as relief grows
    vec3 pcan = v_base * (tscale * canopy_tile);   // coarser tiling for the forest canopy -> readable treetop crowns
    // SMART SECTORS: large-scale REGIONAL climate fields (2 octaves -> continent-scale regions + sub-regions)
    // give each area its own moisture/temperature character, so biomes form believable coherent belts that
    // transition smoothly and obey Whittaker adjacency -- a wet region grows jungle/swamp, a dry belt grows
    // desert/savanna, a cold zone grows tundra. zone_strength = how distinct the regions are; zone_scale = size.
    float regM = ((vn3s(lp * zone_scale + 3.0 + world_seed) - 0.5) + (vn3s(lp * zone_scale * 2.4 + 8.0 + world_seed) - 0.5) * 0.45) * zone_strength * 1.8;
    float regT = ((vn3s(lp * zone_scale + 17.0 + world_seed) - 0.5) + (vn3s(lp * zone_scale * 2.4 + 29.0 + world_seed) - 0.5) * 0.45) * zone_strength * 1.25;
    float M = clamp(moist + moist_shift + regM, 0.0, 1.0);
    float T = clamp(temp + temp_shift + regT, 0.0, 1.0);
    float wSnow = clamp(smoothstep(snow_line, snow_line + 0.13, polar) + smoothstep(0.6, 0.9, elev), 0.0, 1.5);
    float wRock = (smoothstep(0.42, 0.8, slope) * 1.6 + smoothstep(0.4, 0.78, elev)) * b_rock;
    float wTun  = smoothstep(0.34, 0.16, T) * 1.2;
    float wSand = smoothstep(0.52, 0.82, T) * smoothstep(0.34, 0.08, M) * 1.3 * b_desert;
    float wFor  = smoothstep(0.58, 0.86, M) * smoothstep(0.28, 0.5, T) * 1.3 * b_forest;
    float wSav  = smoothstep(0.2, 0.46, M) * smoothstep(0.5, 0.76, T) * 1.2 * b_savanna;
    float wGr   = smoothstep(0.4, 0.66, M) * smoothstep(0.3, 0.7, T) * 1.3 * b_grass;
    float wDirt = 0.14 * b_dirt;                                     // SMOOTH soil base (low) -- no more cracked bleed
    float wBad  = smoothstep(0.30, 0.06, M) * smoothstep(0.40, 0.70, T) * b_badlands;   // cracked badlands (opt-in)
    float wSwa  = smoothstep(0.72, 0.92, M) * b_swamp;              // wet regions grow swamp
    float wBea  = smoothstep(0.42, 0.55, landm) * smoothstep(0.72, 0.56, landm) * b_beach;   // coast band
    float wIce  = smoothstep(0.88, 0.99, polar) * b_ice;
    // (smart sectors are driven by the regional climate fields above -> believable biome belts, not random cells)
    float ws = wSnow + wRock + wTun + wSand + wFor + wSav + wGr + wDirt + wBad + wSwa + wBea + wIce + 1e-4;
    // sample each biome from the array; variant chosen by the climate axis that makes sense for it
    vec3 landc = (biome(p, w, 21.0, 3.0, polar) * wSnow      // snow: more polar -> packed/icy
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
    landc = clamp(landc, 0.0, 1.0);
    // ── DRY-GROUND WARMTH (TW palette): warm + lift the arid, warm land out of dark 'mud' toward golden steppe /
    // tan earth. Gated to arid AND warm ground so cold-dry (tundra/snow) stays neutral. Tunable strength.
    float dry = (1.0 - smoothstep(0.12, 0.40, M)) * smoothstep(0.35, 0.60, T);
    vec3 warm = clamp(landc * vec3(1.15, 1.04, 0.78) + vec3(0.05, 0.035, 0.0), 0.0, 1.0);
    landc = mix(landc, warm, dry * 0.55);
    landc *= 1.0 + mv * 0.12 * dry;                                 // extra large-scale tone break so it isn't flat
    landc = clamp(landc, 0.0, 1.0);
    // OCEAN: bright turquoise near the coast fading to dark teal in the deep, plus a subtle animated shimmer (ref maps).
    float shoreT = smoothstep(0.0, 0.5, landm);                       // 0 deep -> 1 at the coastline
    float shimmer = (vn3s(lp * 220.0 + vec3(TIME * 0.03, 0.0, TIME * 0.02)) - 0.5) * 0.05;
    vec3 seaC = mix(ocean_col, shallow_col, shoreT) + shimmer;
    vec3 base = mix(seaC, landc, landm);
    // ---- RIVERS & LAKES (BAKED: real flow-accumulation drainage + basin lakes from water.png) ----
    // R=rivers, G=lakes, sampled by the same equirect lon/lat as the control map. Replaces the old
    // procedural noise streaks; the amount sliders stay as intensity multipliers.
    // CRISP water overrides — sharp river/lake edges recomputed per-fragment from the baked flow, NOT a soft
    // wash (water edges are never softened into mush). Narrow smoothstep = razor edge; river_width sets
    // thickness, the amount sliders gate intensity. A touch of deepening toward the channel centre reads as depth.
    float landOnly = smoothstep(0.5, 0.62, landm);
    vec4 wt = texture(water_tex, fract(vec2(lon / 6.2831853 + 0.5, cv)));
    float rEdge = mix(0.42, 0.10, clamp(river_width, 0.0, 1.0));
    float river = smoothstep(rEdge - 0.03, rEdge + 0.03, wt.r);     // crisp riverbank
    float lake  = smoothstep(0.30, 0.37, wt.g);                     // crisp lakeshore
    float water = clamp(max(river * river_amount, lake * lake_amount), 0.0, 1.0) * landOnly;
    vec3 wcol = water_col * (1.0 - 0.25 * max(river, lake));        // slightly deeper toward the centre
    base = mix(base, wcol, water);
    // ---- GLOBE FLOW SCAFFOLD: inspect the unified data layers on the globe (the 'flow chart', like the flat
    // render scaffold's flow viz). 1 = elevation (the single-source mountains), 2 = flow-accumulation drainage
    // network (rivers white, lakes cyan), 3 = water mask. Drive via 'Debug view' in the controller. ----
    if (debug_mode > 0.5) {
        float belev = textureLod(elevation_tex, fract(vec2(lon / 6.2831853 + 0.5, cv)), 0.0).r;
        vec3 dbg;
        if (debug_mode < 1.5) {
            dbg = mix(vec3(0.02, 0.03, 0.06), vec3(0.95, 0.92, 0.85), belev);
        } else if (debug_mode < 2.5) {
            float fl = wt.b;
            dbg = vec3(0.05 + 0.10 * fl, 0.10 + 0.45 * fl, 0.20 + 0.80 * fl);
            dbg = mix(dbg, vec3(0.20, 0.90, 1.0), lake);
            dbg = mix(dbg, vec3(1.0), river);
            dbg = mix(vec3(0.02, 0.02, 0.04), dbg, landOnly);
        } else {
            dbg = mix(vec3(0.02, 0.02, 0.04), mix(vec3(0.10, 0.13, 0.10), water_col, water), landOnly);
        }
        ALBEDO = dbg;
    } else {
        // ── RELIEF LIGHTING: a CRISP hillshade normal reconstructed from the baked elevation
        // (the coarse mesh normal ln misses every mountain), valley ambient occlusion, and a warm-sun / cool-sky
        // split. All in-shader (the pipeline is UNSHADED) so it's immune to the game's global light grid.
        vec2 euv = fract(vec2(lon / 6.2831853 + 0.5, cv));
        float estep = 1.5 / 1024.0;
        float hL = textureLod(elevation_tex, euv - vec2(estep, 0.0), 0.0).r;
        float hR = textureLod(elevation_tex, euv + vec2(estep, 0.0), 0.0).r;
        float hD = textureLod(elevation_tex, euv - vec2(0.0, estep), 0.0).r;
        float hU = textureLod(elevation_tex, euv + vec2(0.0, estep), 0.0).r;
        vec3 up0 = (abs(dn.y) < 0.99) ? vec3(0.0, 1.0, 0.0) : vec3(1.0, 0.0, 0.0);
        vec3 east = normalize(cross(up0, dn));
        vec3 north = cross(dn, east);
        float relief = 16.0;                                          // hillshade strength — the KEY tuning knob
        vec3 na = normalize(dn - east * (hR - hL) * relief - north * (hU - hD) * relief);
        vec3 N = normalize(mix(normalize(ln), na, 0.85));             // crisp mountain normal over the coarse mesh
        // ── FOREST CANOPY micro-relief: where forest, perturb N by the treetop albedo's luminance gradient so the flat
        // canopy layer reads as rounded self-shading crowns. Derivatives computed UNCONDITIONALLY (no branch —
        // GPU derivatives in a divergent branch are undefined); forestFrac just scales the effect to forest pixels.
        float clum = dot(landc, vec3(0.299, 0.587, 0.114));
        float cgx = dFdx(clum), cgy = dFdy(clum);
        float cgw = fwidth(clum) + 1e-4;
        float forestFrac = clamp(wFor / ws, 0.0, 1.0);
        N = normalize(N - (east * cgx + north * cgy) / cgw * canopy_bump * forestFrac);
        // valley ambient occlusion: sharp elevation minus a blurred copy -> darkens hollows, brightens ridges
        float eBlur = textureLod(elevation_tex, euv, 4.0).r;
        float ao = clamp(1.0 + (textureLod(elevation_tex, euv, 0.0).r - eBlur) * 2.2, 0.62, 1.16);
        float ndl = clamp(dot(N, normalize(light_dir)), 0.0, 1.0);
        float hemi = clamp(N.y * 0.5 + 0.5, 0.0, 1.0);               // sky above (cool) / ground below (warm-dark)
        vec3 amb = mix(vec3(0.30, 0.29, 0.33), vec3(0.42, 0.47, 0.57), hemi) * (ambient / 0.36);
        vec3 sunC = vec3(1.10, 1.02, 0.86);                          // warm key light
        ALBEDO = base * (amb + sunC * (1.0 - ambient) * ndl * 0.95) * ao;
        // ── EPIC WATER: animated ripple glint + fresnel + depth + shoreline foam. Computed for ALL fragments (the
        // texture fetches stay OUT of a divergent branch so screen-derivatives/mips are valid at coastlines) and
        // blended in by the water mask, so LAND fragments are visually unchanged. water_wave_amp=0 → old flat look. ──
        float oceanM = 1.0 - landm;                                  // 1 = open ocean, 0 = land
        // Clean water-PRESENCE mask from the crisp river/lake edges — NOT the amount-weighted `water` (river_amount 0.8
        // vs lake_amount 1.0), which blended ~20% brown land into rivers so they read DARKER than the pure-water lakes:
        // that light-lake-over-dark-river contrast was the water-on-top-of-water. Both now render identically.
        float waterM = clamp(max(oceanM, max(river, lake) * landOnly), 0.0, 1.0);
        vec3 wpr = v_base * water_wave_scale;
        vec3 sc1 = vec3(TIME * water_wave_speed, 0.0, TIME * water_wave_speed * 0.6);
        vec3 sc2 = vec3(-TIME * water_wave_speed * 0.5, 0.0, TIME * water_wave_speed * 0.85);
        vec3 pa = wpr + sc1, pb = wpr * 2.1 + sc2;                   // two layers, different scale/dir/speed = living, non-repeating
        vec3 ww = pow(abs(dn), vec3(2.0)); ww /= (ww.x + ww.y + ww.z);   // SMOOTHER triplanar weights than the terrain's pow-4 w → no hard plane-seam LINE across the water
        vec3 nmA = (texture(water_normal_tex, pa.yz).xyz * ww.x + texture(water_normal_tex, pa.xz).xyz * ww.y + texture(water_normal_tex, pa.xy).xyz * ww.z) * 2.0 - 1.0;
        vec3 nmB = (texture(water_normal_tex, pb.zy).xyz * ww.x + texture(water_normal_tex, pb.zx).xyz * ww.y + texture(water_normal_tex, pb.yx).xyz * ww.z) * 2.0 - 1.0;   // TRANSPOSED uvs → layer B's swells cross layer A's, breaking the single-direction tile streak
        vec2 pert = nmA.xy + nmB.xy;
        float wamp = water_wave_amp * oceanM;                        // ripples ONLY on open ocean; inland lakes/rivers stay flat-calm (rippling small water just makes triplanar seam lines) — their life comes from the sky-sheen floor + depth edge below
        vec3 wN = normalize(dn + (east * pert.x + north * pert.y) * wamp);
        // Do water lighting in WORLD space (transform the model-space normal + light there) so the moving glint &
        // fresnel track the real sun/camera even if the globe carries a rotation — rotation-invariant, no assumption.
        mat3 M3 = mat3(MODEL_MATRIX);
        vec3 wNw = normalize(M3 * wN);
        vec3 wpos = (MODEL_MATRIX * vec4(lp, 1.0)).xyz;
        vec3 Vw = normalize(CAMERA_POSITION_WORLD - wpos);
        vec3 Lw = normalize(M3 * light_dir);
        vec3 Hw = normalize(Lw + Vw);
        float wndl = max(dot(wNw, Lw), 0.0);
        float glint = pow(max(dot(wNw, Hw), 0.0), water_gloss) * wndl;
        float fres = pow(1.0 - max(dot(wNw, Vw), 0.0), 3.0);
        vec3 oceanC = mix(ocean_col, shallow_col, smoothstep(0.0, 0.62, shoreT));   // ocean depth ramp (deep→shallow)
        // SINGLE uniform inland tone. A per-pixel depth ramp (by raw water value) made shallow LAKES render bright while
        // deeper RIVERS rendered dark, so a bright lake blob laid over a dark river read as water-on-top-of-water.
        // Uniform tone + the always-on sky-sheen (below) keeps inland water alive without the stacked-layers look.
        vec3 lakeC = mix(water_col, shallow_col, 0.35);
        vec3 wbase = mix(lakeC, oceanC, oceanM);
        float foam = smoothstep(0.30, 0.5, shoreT) * (1.0 - smoothstep(0.5, 0.66, shoreT)) * oceanM;   // coast band, oceans only (inland surf reads wrong)
        float sheen = (0.4 + 0.6 * fres) * (1.0 - oceanM);           // inland sky-sheen: a floor (always-on, view-independent) + a fresnel boost, so lakes always catch sky
        vec3 waterLit = wbase * (amb + sunC * (1.0 - ambient) * wndl * 0.55) * ao
                      + glint * vec3(1.0, 0.97, 0.88) * water_glint
                      + fres * shallow_col * water_fresnel
                      + sheen * vec3(0.34, 0.45, 0.56) * water_sheen
                      + foam * vec3(0.88, 0.93, 0.96) * water_foam;
        ALBEDO = mix(ALBEDO, waterLit, waterM);
    }
    // Grounded colour grade IN-SHADER, so it survives the game overriding our WorldEnvironment (see BuildScene note).
    float gluma = dot(ALBEDO, vec3(0.299, 0.587, 0.114));
    ALBEDO = mix(vec3(gluma), ALBEDO, 0.90);                          // -10% saturation -> grounded TW register
    ALBEDO = clamp((ALBEDO - 0.5) * 1.08 + 0.5, 0.0, 2.0);           // +8% contrast
}";

        /// <summary>
        /// Used by BuildGlobe's procedural path. It shades an equirect albedo with a fixed sun,
        /// optionally blends in a normal map at 70%, and adds a specular glint only where the
        /// texel's blue clearly exceeds its red and green.
        /// </summary>
        private const string PlanetShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_back;
uniform sampler2D planet_tex : source_color, filter_linear_mipmap_anisotropic;
uniform sampler2D normal_tex : filter_linear_mipmap;   // linear (not sRGB): it's a normal map
uniform bool use_normal = false;
uniform vec3 light_dir = vec3(0.5, 0.45, 0.6);
uniform float ambient = 0.16;
varying vec3 v_normal;
varying vec3 v_world;
void vertex() {
    v_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
    v_world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
    vec3 N = normalize(v_normal);
    if (use_normal) {
        // Analytic TBN for an equirect sphere: tangent = east (around +Y), bitangent = north.
        vec3 up = vec3(0.0, 1.0, 0.0);
        vec3 T = cross(up, N);
        T = length(T) < 0.001 ? vec3(1.0, 0.0, 0.0) : normalize(T);
        vec3 B = normalize(cross(N, T));
        vec3 nm = texture(normal_tex, UV).xyz * 2.0 - 1.0;
        vec3 mapped = normalize(T * nm.x + B * nm.y + N * max(nm.z, 0.2));
        N = normalize(mix(N, mapped, 0.7));   // blend keeps it stable if the TBN is slightly off
    }
    vec3 L = normalize(light_dir);
    float ndl = max(dot(N, L), 0.0);
    vec3 base = texture(planet_tex, UV).rgb;
    vec3 col = base * (ambient + (1.0 - ambient) * ndl);
    // Ocean sheen: specular only where the albedo is blue-dominant (water) — glinting sea, matte land.
    float ocean = smoothstep(0.02, 0.16, base.b - max(base.r, base.g));
    vec3 V = normalize(CAMERA_POSITION_WORLD - v_world);
    vec3 H = normalize(L + V);
    float spec = pow(max(dot(N, H), 0.0), 60.0) * ocean * ndl;
    col += spec * vec3(0.8, 0.9, 1.0) * 0.55;
    ALBEDO = col;
}";

        /// <summary>
        /// The rim term (1 − N·V)^5 is 0 where the shell faces the camera and 1 at its silhouette,
        /// then halved and added to whatever lies behind; N·V 0.5 gives about 0.03 before halving,
        /// so only a thin edge glows.
        /// </summary>
        private const string AtmosphereShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_back, blend_add, depth_draw_never;
uniform vec3 atmo_color : source_color = vec3(0.35, 0.55, 1.0);
varying vec3 v_normal;
varying vec3 v_world;
void vertex() {
    v_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
    v_world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
    vec3 view = normalize(CAMERA_POSITION_WORLD - v_world);
    float rim = pow(1.0 - max(dot(normalize(v_normal), view), 0.0), 5.0);   // tighter -> a thin faint edge, not a glow
    ALBEDO = atmo_color * rim * 0.5;
    ALPHA = rim * 0.5;
}";
    }
}
