using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using AshForge.NativeKit;
using Godot;
using Dec;
using Ascent.Engine;
using Ascent.Worlds;
using Ascent.Maps;
using Ascent.UI;

namespace AshWorldMap
{
    internal static class WorldMap
    {
        private static readonly List<MapNode> Nodes = new();
        /// <summary>
        /// Ids are handed out from 1 upward and never reused within a session.
        /// </summary>
        private static int _nextId = 1;
        private static readonly Random Rng = new();
        /// <summary>
        /// Duplicates in this list set the weights used by WeightedFaction.
        /// </summary>
        private static readonly string[] FactionPool =
            { "settler","settler","settler","scavenger","scavenger","raider","raider","remnant","mechanoid","cultist" };

        // Urbanization: discovered places grow smaller→larger with in-game time. Ruins stay small.
        private const int GrowDaysToMedium = 15;
        private const int GrowDaysToLarge = 40;
        /// <summary>
        /// The -1 value never equals a real day, so the first growth pass always runs.
        /// </summary>
        private static int _lastGrowDay = -1;

        /// <summary>One entry of the fixed globe settlement list (settlements.json). Discovered nodes are placed on
        /// these sites; <c>used</c> marks a site that already holds a node.</summary>
        private sealed class WorldSite
        {
            public bool used;
            public float lat { get; set; }       // degrees
            public float lon { get; set; }
            public string size { get; set; }
            public string style { get; set; }
            public string state { get; set; }
            public int seed { get; set; }
        }
        private static readonly List<WorldSite> Sites = new();
        // Globe calibration: u = lon/360*lonSign + lonOff/2 + 0.5, v = 0.5 - lat/180*latSign
        private static float _lonOff = -0.02f, _lonSign = +1f, _latSign = +1f;

        // One-shot latches: KeyDown() polls the physical key; a latch makes each press act once.
        private static bool _latchM, _latchTravel, _latchScatter, _latchPerf, _latchScaffold,
            _latchTexCtl, _latchDbg, _latchFlora, _latchHud, _latchBake, _latchDiag, _latchDump;

        /// <summary>All planet-map nodes.</summary>
        internal static IReadOnlyList<MapNode> AllNodes => Nodes;

        // --- events ---
        public static void OnDiscovered(object payload)
        {
            if (payload == null) return;
            var label = AshForge.NativeKit.Events.Field(payload, "Label") as string;
            var desc  = AshForge.NativeKit.Events.Field(payload, "Description") as string;
            string decName = null;
            // A missing field or a payload of another type throws here. decName then stays null
            // and the node is still added without it.
            try { decName = (AshForge.NativeKit.Events.Field(payload, "Dec") as Dec.Dec)?.DecName; } catch { }

            var (kind, style, state) = Classify(label, desc);
            var n = new MapNode
            {
                Id = _nextId++, DecName = decName, Label = label, Description = desc,
                X = (float)Rng.NextDouble(), Y = (float)Rng.NextDouble(),
                Status = NodeStatus.New,
                Kind = kind, Style = style, State = state, Size = "small", DiscoveredDay = CurrentDay(),
            };
            // The node is placed before it is added, so ReconcileSites and the globe refresh never
            // see it unplaced.
            PlaceNode(n);                                            // settlement coordinates (+ onto dry land)
            Nodes.Add(n);
            WorldMap3DUI.RefreshMarkersIfOpen();                     // live-add markers while the globe is up
            Log($"discovered node #{n.Id} '{n.Label}' [{decName}] {n.Size}->cap:{SizeName(FactionCapRank(n.Style))} {n.Kind}/{n.Style} {n.State} day{n.DiscoveredDay} @ ({n.Lat:0.0},{n.Lon:0.0}) — {Nodes.Count} node(s)");
        }
        public static void OnExpeditionStarted(object payload)
        {
            string decName = null;
            try { decName = (AshForge.NativeKit.Events.Field(payload, "Dec") as Dec.Dec)?.DecName; } catch { }
            if (decName == null) return;
            // A not-yet-visited node with the same DecName is preferred. Otherwise the first node
            // of that DecName is re-marked, so repeat expeditions to one destination never fail.
            var n = Nodes.FirstOrDefault(z => z.Status == NodeStatus.New && z.DecName == decName)
                 ?? Nodes.FirstOrDefault(z => z.DecName == decName);
            if (n == null) return;
            n.Status = NodeStatus.Visited;
            Log($"expedition started → node #{n.Id} '{n.Label}' marked Visited");
        }

        // --- classification: Kind (what the place is) comes from KindOf; Style (who holds it) is guessed from
        //     keywords, falling back to a weighted random faction; State is "ruin" for ruins, else "living". ---
        private static (string kind, string style, string state) Classify(string label, string desc)
        {
            var t = (label + " " + desc).ToLowerInvariant();
            bool Has(params string[] ws) => ws.Any(w => t.Contains(w));
            // The first matching group wins, so order matters. "bionic shrine" hits cultist before
            // scavenger's "bionic" can match. Matches are plain substrings of the lower-cased
            // label and description.
            var style = Has("raider","bandit","gang","outlaw","marauder","pirate") ? "raider"
                      : Has("cult","transhuman","ascend","augment temple","bionic shrine") ? "cultist"
                      : Has("scavenger","scrap","salvage","junk","bionic") ? "scavenger"
                      : Has("remnant","military","fort","garrison","barracks","army","pdf","soldier","checkpoint") ? "remnant"
                      : Has("mechanoid","robot","drone","automated","auto-factory","machine") ? "mechanoid"
                      : Has("settler","farm","ranch","homestead","agri","village","town") ? "settler"
                      : null;
            string kind = KindOf(label, desc);
            if (style == null) style = WeightedFaction();
            var state = kind == "ruin" ? "ruin" : "living";
            return (kind, style, state);
        }
        /// <summary>The place type of a destination, guessed from keywords in its label and description.</summary>
        internal static string KindOf(string label, string desc)
        {
            var t = (label + " " + desc).ToLowerInvariant();
            bool Has(params string[] ws) => ws.Any(w => t.Contains(w));
            // Ruin is tested first, so "abandoned town" is a ruin and not a settlement. Null label
            // or desc concatenate as empty text.
            if (Has("ruin", "abandon", "derelict", "wreck", "collapsed")) return "ruin";
            if (Has("camp", "outpost", "hideout", "shack", "bivouac")) return "camp";
            if (Has("mine", "deposit", "cache", "quarry", "yard", "field", "well", "refinery", "rig", "extractor", "derrick")) return "resource";
            if (Has("settlement", "town", "village", "city", "colony", "hamlet", "metropolis",
                "fort", "fortress", "garrison", "stronghold", "citadel", "compound", "complex", "base", "station",
                "hub", "commune", "enclave", "district", "capital", "keep", "bastion")) return "settlement";
            // Anything unmatched counts as a shop, which never grows.
            return "shop";                                                    // fallback
        }
        /// <summary>
        /// Each pool entry is equally likely, giving settler 3/10, scavenger 2/10, raider 2/10, and
        /// remnant, mechanoid and cultist 1/10 each.
        /// </summary>
        private static string WeightedFaction() => FactionPool[Rng.Next(FactionPool.Length)];

        // --- urbanization (a node's footprint) ---
        // Size is stored as "small"/"medium"/"large", but rank-compared numerically (SizeRank), never by raw string.
        // Every node starts "small" and grows toward its cap (below) as in-game time passes.
        internal static int SizeRank(string s) => s == "large" ? 2 : (s == "medium" ? 1 : 0);
        /// <summary>
        /// Any rank of 2 or more is large, and 0 or any negative rank is small.
        /// </summary>
        internal static string SizeName(int rank) => rank >= 2 ? "large" : (rank == 1 ? "medium" : "small");

        /// <summary>A faction's growth ceiling (rank 0–2). Remnant, mechanoid and player/home sites may grow large;
        /// every other faction stops at medium.</summary>
        internal static int FactionCapRank(string style) => style switch
        {
            "remnant" or "soldier" => 2,      // remnant army bases
            "mechanoid" or "robot" => 2,      // mechanoid factories
            "player" or "home"     => 2,      // the player's own home
            "settler"              => 1,      // farms/ranches/villages: up to medium
            "cultist"              => 1,      // cults: up to medium
            "scavenger"            => 1,      // worker crews: up to medium
            "raider"               => 1,      // raiding gangs: up to medium
            _                      => 1,
        };

        /// <summary>The cap for a node: shops, resources, camps and ruins stay small; settlements use their faction's cap.</summary>
        internal static int KindCapRank(string kind, string style) => kind switch
        {
            "shop" or "resource" or "camp" => 0,   // never grows
            "ruin"               => 0,   // ruins never grow
            _                    => FactionCapRank(style), // settlement → the faction's cap
        };

        /// <summary>Current in-game day. 0 if the clock isn't reachable.</summary>
        internal static int CurrentDay()
        {
            // Any failure, including a missing world or clock, reads as day 0.
            try { return Ascent.Worlds.World.Active?.Time?.CurrentDay ?? 0; } catch { return 0; }
        }

        /// <summary>Grow discovered places over time: a node reaches medium after <see cref="GrowDaysToMedium"/> and
        /// large after <see cref="GrowDaysToLarge"/> in-game days, up to its <see cref="KindCapRank"/>.
        /// Runs on the game tick; changed sizes refresh the globe markers.</summary>
        public static void GrowCities()
        {
            int day = CurrentDay();
            // _lastGrowDay starts at -1, so the first tick always runs. After that the loop runs
            // once per in-game day, not once per frame.
            if (day == _lastGrowDay) return;                                // only on new in-game days
            _lastGrowDay = day;
            bool changed = false;
            foreach (var n in Nodes)
            {
                if (n.State == "ruin") continue;                            // ruins never grow — they stay small
                // The clamp covers a node whose DiscoveredDay is later than the current day, for
                // example when the clock was unreachable and CurrentDay returned 0. Such a node is
                // treated as age 0.
                int age = Math.Max(0, day - n.DiscoveredDay);
                // Example: age 20 gives grown 1 (medium). A settler settlement with cap 1 stays
                // medium even at age 60.
                int grown = age >= GrowDaysToLarge ? 2 : (age >= GrowDaysToMedium ? 1 : 0);
                int target = Math.Min(KindCapRank(n.Kind, n.Style), grown);
                // The size is set to the target in either direction, so a node whose stored size
                // is above its cap is brought down here too.
                if (target != SizeRank(n.Size)) { n.Size = SizeName(target); changed = true; }
            }
            if (changed) WorldMap3DUI.RefreshMarkersIfOpen();
        }

        // --- settlement sites: the fixed globe settlement list (settlements.json). Node spawns land on these. ---
        public static void LoadSettlements()
        {
            try
            {
                // Reloading drops every used flag along with the old entries.
                Sites.Clear();
                // settlements.json lives one folder above the assembly.
                var dir = Path.GetDirectoryName(typeof(WorldMap).Assembly.Location);
                var p = Path.GetFullPath(Path.Combine(dir, "..", "settlements.json"));
                if (!File.Exists(p)) { Log("settlements.json not found at " + p); return; }
                var list = System.Text.Json.JsonSerializer.Deserialize<List<WorldSite>>(File.ReadAllText(p));
                if (list != null) Sites.AddRange(list);
                Log($"loaded {Sites.Count} settlement site(s) from settlements.json");
            }
            catch (Exception ex) { Log("settlements load error: " + ex.Message); }
        }
        private const float WaterCoreCut = 0.25f;   // water depth at or above this counts as water
        private const int   WaterClearPx = 2;       // a dry spot needs dry land ±2 px around it

        /// <summary>Place a discovered site on the first unused settlement site, preferring one whose state matches
        /// (ruin ↔ ruin site, living ↔ living site), and mark it used so no two nodes share a spot.</summary>
        private static void PlaceNode(MapNode node)
        {
            bool wantRuin = node.State == "ruin";
            // Both sides are booleans, so a ruin node takes a "ruin" site and a living node takes
            // any site whose state is not "ruin", including a null state.
            var s = Sites.FirstOrDefault(w => !w.used && (w.state == "ruin") == wantRuin)       // matching base-type first
                 ?? Sites.FirstOrDefault(w => !w.used);                                          // fallback: any
            // With every site taken, the node keeps the random X/Y set by OnDiscovered and its
            // lat/lon stay unset.
            if (s == null) return;
            // The site is claimed before snapping, so the claim holds even if the snap then moves
            // the node off the site's exact coordinates.
            s.used = true;
            node.Lat = s.lat; node.Lon = s.lon;                                                  // snap onto the settlement tile
            SnapToLand(node);                                                                    // ...and onto dry land
            // X and Y are set from the snapped lon/lat with their own linear formula, without the
            // mask calibration. For example, lon 90 gives X = 0.75 and lat 0 gives Y = 0.5.
            node.X = node.Lon / 360f + 0.5f;
            node.Y = node.Lat / 180f + 0.5f;
        }

        // --- land mask: control.png alpha is dry land; water.png (optional) adds a water-depth test;
        //     globe_settings.json (optional) calibrates the mapping. ---
        private static bool[] _land;     // control.png
        private static int _lw, _lh;
        private static bool _landTried;
        private static float[] _wet;     // water.png depth
        private static int _ww, _wh;

        private static void EnsureLandMask()
        {
            // The flag is set before loading, so a missing or broken control.png is never retried.
            // _land then stays null and snapping is skipped for the rest of the session.
            if (_landTried) return;
            _landTried = true;
            try
            {
                // The mask files sit one folder above the assembly.
                var dir = Path.GetDirectoryName(typeof(WorldMap).Assembly.Location);

                // ---- control.png — required; without it nodes are not snapped. ----
                string maskPath = Path.GetFullPath(Path.Combine(dir, "..", "control.png"));
                if (!File.Exists(maskPath)) { Log("land mask: control.png not found"); return; }
                var img = Godot.Image.LoadFromFile(maskPath);
                // The flag is already set, so a null image also leaves _land null for good.
                if (img == null) return;
                _lw = img.GetWidth(); _lh = img.GetHeight();
                _land = new bool[_lw * _lh];
                for (int y = 0; y < _lh; y++)
                    for (int x = 0; x < _lw; x++)
                        _land[y * _lw + x] = img.GetPixel(x, y).A > 0.5f;        // alpha above 0.5 = dry land

                // ---- water.png — optional water-depth mask. ----
                string wp = Path.GetFullPath(Path.Combine(dir, "..", "water.png"));
                try
                {
                    if (File.Exists(wp))
                    {
                        var wimg = Image.LoadFromFile(wp);
                        if (wimg != null)
                        {
                            // Godot cannot read pixels from a compressed image, and converting to
                            // Rgba8 makes R and G plain 0–1 channels.
                            if (wimg.IsCompressed()) wimg.Decompress();
                            if (wimg.GetFormat() != Image.Format.Rgba8) wimg.Convert(Image.Format.Rgba8);
                            _ww = wimg.GetWidth(); _wh = wimg.GetHeight();
                            _wet = new float[_ww * _wh];
                            for (int wy = 0; wy < _wh; wy++)
                                for (int wx = 0; wx < _ww; wx++)
                                {
                                    var wc = wimg.GetPixel(wx, wy);
                                    _wet[wy * _ww + wx] = Math.Max(wc.R, wc.G);  // water depth = max of R,G
                                }
                            if (AshForge.NativeKit.Shared.DevSession) GD.Print($"[worldmap] water mask loaded {_ww}x{_wh}");
                        }
                        else GD.Print("[worldmap] water.png load returned null");
                    }
                    else GD.Print("[worldmap] water.png NOT FOUND at " + wp);
                }
                catch (Exception wex) { _wet = null; GD.Print("[worldmap] water mask FAILED: " + wex.Message); }

                // lon_off/lon_sign/lat_sign calibration. Absent → the defaults above stand.
                string calibPath = Path.GetFullPath(Path.Combine(dir, "..", "globe_settings.json"));
                if (File.Exists(calibPath))
                {
                    // A malformed calibration file is ignored. Keys read before the failure keep
                    // their new values, and the rest keep their defaults.
                    try {
                        var cal = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(calibPath));
                        if (cal != null) {
                            if (cal.TryGetValue("lon_off",  out var jo)) _lonOff  = jo.GetSingle();
                            if (cal.TryGetValue("lon_sign", out var js)) _lonSign = js.GetSingle();
                            if (cal.TryGetValue("lat_sign", out var ja)) _latSign = ja.GetSingle();
                        }
                    } catch { }
                }
                Log($"land mask loaded {_lw}x{_lh}"
                    + (_wet != null ? $" + water {_ww}x{_wh}" : " (no water.png)")
                    + $" lon_off {_lonOff:0.###}");
            }
            catch (Exception ex) { Log("land mask load error: " + ex.Message); }
        }

        /// <summary>
        /// True when the cell and its surrounding <see cref="WaterClearPx"/> px ring are all dry: land in control.png
        /// and, when water.png is loaded, below <see cref="WaterCoreCut"/> there.
        /// </summary>
        private static bool DryLand(int x, int y)
        {
            for (int k = -WaterClearPx; k <= WaterClearPx; k++)
            {
                int yy = y + k;
                // Rows above the top or below the bottom are skipped rather than wrapped, so cells
                // near the poles are tested against fewer rows.
                if (yy < 0 || yy >= _lh) continue;
                for (int j = -WaterClearPx; j <= WaterClearPx; j++)
                {
                    // C# % can return a negative result, so the added _lw folds it back into
                    // range. With _lw = 1024 and x + j = -2: -2 % 1024 = -2, plus 1024 = 1022, and
                    // 1022 % 1024 = 1022.
                    int xx = ((x + j) % _lw + _lw) % _lw;     // longitude wraps
                    if (!_land[yy * _lw + xx]) return false;  // any water = reject
                    // water.png sampled at the same uv: nearest pixel of its own resolution.
                    if (_wet != null)
                    {
                        // The control.png cell centre is mapped to the same uv in water.png, so
                        // the two masks may differ in size. With _lw = 2048, _ww = 1024 and xx =
                        // 1001: 1001.5 / 2048 * 1024 = 500.75, which gives pixel 500. The clamp
                        // keeps rounding at the far edge inside the array.
                        int wx = Math.Clamp((int)((xx + 0.5f) / _lw * _ww), 0, _ww - 1);
                        int wy = Math.Clamp((int)((yy + 0.5f) / _lh * _wh), 0, _wh - 1);
                        if (_wet[wy * _ww + wx] >= WaterCoreCut) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>If the node lands on water, move it to the nearest dry cell found in expanding rings.</summary>
        private static void SnapToLand(MapNode node)
        {
            EnsureLandMask();
            if (_land == null) return;
            var (gx, gy) = LonLatToPixel(node.Lon, node.Lat);
            if (DryLand(gx, gy)) return;                          // already dry
            // If no dry cell turns up within _lw rings, the loop ends and the node keeps its
            // unsnapped lon/lat.
            for (int r = 1; r < _lw; r++)                         // first dry cell in an expanding ring
                for (int dy = -r; dy <= r; dy++)
                {
                    int yy = gy + dy; if (yy < 0 || yy >= _lh) continue;
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Only the outer shell of each square is tested, because the inner cells
                        // were already tested at smaller r. Cells are scanned top row first, left
                        // to right, so equal-distance ties go to the upper-left one.
                        if (Math.Abs(dx) != r && Math.Abs(dy) != r) continue; // ring shell only
                        int xx = ((gx + dx) % _lw + _lw) % _lw;
                        if (DryLand(xx, yy))
                        {
                            (node.Lon, node.Lat) = PixelToLonLat(xx, yy);
                            Log($"snapped node '{node.Label}' onto dry land @ ({node.Lat:0.0},{node.Lon:0.0})");
                            return;
                        }
                    }
                }
        }

        /// <summary>Mask mapping: u = lon/360*lonSign + lonOff/2 + 0.5, v = 0.5 - lat/180*latSign.</summary>
        private static (int, int) LonLatToPixel(float lon, float lat)
        {
            float u = lon / 360f * _lonSign + _lonOff * 0.5f + 0.5f;
            float v = 0.5f - lat / 180f * _latSign;
            // Example with lon = 90, lonSign = 1, lonOff = -0.02 and _lw = 2048: u = 0.25 - 0.01 +
            // 0.5 = 0.74, and 0.74 * 2048 = 1515.52, which rounds to 1516. The double modulo wraps
            // u outside 0..1 back onto the image.
            int x = ((int)Math.Round(u * _lw) % _lw + _lw) % _lw;
            // Latitude does not wrap, so v is clamped to the first or last row instead.
            int y = Math.Clamp((int)Math.Round(v * _lh), 0, _lh - 1);
            return (x, y);
        }
        private static (float, float) PixelToLonLat(int x, int y)
        {
            // This reverses LonLatToPixel's u formula. Pixel 1516 of 2048 gives (0.7402 - 0.5 +
            // 0.01) * 360 ≈ 90.1, so a round trip moves a node by up to half a pixel.
            float u = ((float)x / _lw - 0.5f - _lonOff * 0.5f) * _lonSign;
            float lat = (0.5f - (float)y / _lh) * _latSign * 180f;
            return (u * 360f, lat);                                // lon never refolded
        }

        /// <summary>Conform every node to the globe: re-derive Kind, clamp Size to its cap, and snap nodes that
        /// have a state onto dry land, re-deriving X/Y from the snapped coordinates.</summary>
        public static void ValidatePlacements()
        {
            EnsureLandMask(); bool dbg = AshForge.NativeKit.Shared.DevSession;
            if (dbg) GD.Print($"[worldmap] ValidatePlacements: {Nodes.Count} node(s), waterMask={(_wet!=null)}");
            foreach (var n in Nodes)
            {
                var k = KindOf(n.Label, n.Description);
                n.Kind = k;
                int cap = KindCapRank(k, n.Style);
                string before = n.Size;
                // This only lowers a size to the cap and never raises it. Growth is left to
                // GrowCities.
                if (SizeRank(n.Size) > cap) n.Size = SizeName(cap);
                float pLat = n.Lat, pLon = n.Lon; bool pMoved = false;
                // Nodes with a null or empty State are neither snapped nor have X/Y rewritten.
                // Without control.png, nothing is moved.
                if (_land != null && !string.IsNullOrEmpty(n.State))
                {
                    SnapToLand(n);
                    n.X = n.Lon / 360f + 0.5f;  // X and Y re-derived from the snapped lon/lat
                    n.Y = n.Lat / 180f + 0.5f;
                    // The 0.01-degree tolerance only feeds the debug print. It ignores sub-pixel
                    // rounding from the pixel round trip.
                    pMoved = Math.Abs(n.Lat - pLat) > 1e-2f || Math.Abs(n.Lon - pLon) > 1e-2f;
                }
                if (dbg) GD.Print($"[worldmap.validate] '{n.Label}' kind={k} size={before}->{n.Size} state={n.State} snapped={pMoved} @({n.Lat:0.0},{n.Lon:0.0})");
            }
        }

        /// <summary>Mark as used every settlement site that a node with a state already occupies, so new nodes
        /// never share a spot with restored ones.</summary>
        private static void ReconcileSites()
        {
            // PlaceNode snaps a node off a wet site onto dry land, so each site is matched where that snap puts it.
            var spots = Sites.ToDictionary(w => w, w => { var at = new MapNode { Label = "site", Lat = w.lat, Lon = w.lon }; SnapToLand(at); return at; });
            foreach (var n in Nodes)
                if (!string.IsNullOrEmpty(n.State))
                    foreach (var site in Sites)
                        if (!site.used && Math.Abs(spots[site].Lat - n.Lat) < 0.01f && Math.Abs(spots[site].Lon - n.Lon) < 0.01f) { site.used = true; break; }
        }

        // --- save/load ---
        private sealed class SaveBlob { public int nextId { get; set; } public List<MapNode> nodes { get; set; } }
        /// <summary>
        /// System.Text.Json writes public properties, so `used`-style fields are not part of the
        /// blob. Only nextId and the node list are saved.
        /// </summary>
        public static string Save() =>
            System.Text.Json.JsonSerializer.Serialize(new SaveBlob { nextId = _nextId, nodes = Nodes });

        public static void Load(AshForge.NativeKit.SaveLoad info)
        {
            Nodes.Clear();
            // Ids restart at 1 for a save without this add-on's data. Math.Max keeps _nextId at
            // least 1 if the blob holds 0 or a negative value.
            _nextId = 1;
            // Only version 1 data is parsed. Any other version loads as an empty map.
            if (info.Existed && info.Version == 1 && !string.IsNullOrEmpty(info.Data))   // this mod's slot
            {
                try
                {
                    var blob = System.Text.Json.JsonSerializer.Deserialize<SaveBlob>(info.Data);
                    // If parsing fails partway, Nodes stays empty and _nextId stays 1.
                    if (blob != null) { if (blob.nodes != null) Nodes.AddRange(blob.nodes); _nextId = Math.Max(_nextId, blob.nextId); }
                }
                catch (Exception ex) { Log("save-data parse error: " + ex.Message); }
            }
            // Sites are only reconciled against what Sites holds now. LoadSettlements rebuilds the
            // list with every used flag false, so it must run before Load, or restored nodes can
            // share sites with new ones.
            ReconcileSites();
            Log($"save-data loaded: {Nodes.Count} map node(s) restored (existed={info.Existed}, v{info.Version})");
        }

        // --- in-game hotkeys ---
        private static bool KeyDown(Key k) => !TypingInTextField() && Input.IsPhysicalKeyPressed(k);
        /// <summary>True when keyboard focus is in a text field — hotkeys must not fire while the player is typing.</summary>
        private static bool TypingInTextField()
        {
            // A failed focus lookup is treated as not typing, so the hotkeys stay live.
            try { var fo = GameRoot.MainNode?.GetViewport()?.GuiGetFocusOwner(); return fo is LineEdit || fo is TextEdit; }
            catch { return false; }
        }
        public static void OnGameTick()
        {
            // One try covers the whole tick, so an exception in growth or the UI skips the rest of
            // that tick and is logged.
            try
            {
                GrowCities();                                  // settlements/outposts grow with time

                // M = open/close the 3D globe. Latched: one toggle per press, not per poll.
                bool mDown = KeyDown(Key.M);
                // Pressing sets the latch and releasing clears it, so holding M toggles the globe
                // only once.
                if (mDown && !_latchM) { _latchM = true; WorldMap3DUI.Toggle(); }
                else if (!mDown) _latchM = false;

                WorldMap3DUI.Tick();
                WorldMapUI.PanTick();

                // These keys only act while a dev session is running and the globe is open. Their
                // latches are not cleared while the globe is closed.
                if (AshForge.NativeKit.Shared.DevSession && WorldMap3DUI.IsOpen)   // dev-only globe hotkeys
                {
                    // V = debug layer · U = flora · I = dev HUD · O = bake · Z = diag cycle · . = diag dump. All latched.
                    bool vDown = KeyDown(Key.V);
                    if (vDown && !_latchDbg) { _latchDbg = true; WorldMap3DUI.CycleDebug(); } else if (!vDown) _latchDbg = false;
                    bool uDown = KeyDown(Key.U);  if (uDown && !_latchFlora) { _latchFlora = true; WorldMap3DUI.ToggleFlora(); } else if (!uDown) _latchFlora = false;
                    bool iDown = KeyDown(Key.I);  if (iDown && !_latchHud) { _latchHud = true; WorldMap3DUI.ToggleDevHud(); } else if (!iDown) _latchHud = false;
                    bool oDown = KeyDown(Key.O);  if (oDown && !_latchBake) { _latchBake = true; WorldMap3DUI.ToggleBake(); } else if (!oDown) _latchBake = false;
                    bool zDown = KeyDown(Key.Z);  if (zDown && !_latchDiag) { _latchDiag = true; WorldMap3DUI.CycleDiag(); } else if (!zDown) _latchDiag = false;
                    bool pDown = KeyDown(Key.Period); if (pDown && !_latchDump) { _latchDump = true; WorldMap3DUI.DumpDiag(); } else if (!pDown) _latchDump = false;
                }
                // J = open the expedition menu directly from gameplay.
                bool jDown = KeyDown(Key.J);
                if (jDown && !_latchTravel) { _latchTravel = true; OpenTravelMenu(); }
                else if (!jDown) _latchTravel = false;
            }
            catch (Exception ex) { Log("tick error: " + ex.Message); }
        }
        /// <summary>
        /// This returns a copy, so callers can iterate it while nodes are added or cleared.
        /// </summary>
        internal static MapNode[] NodesSnapshot() => Nodes.ToArray();

        /// <summary>Test hook: pick a random DestinationDec and add it through the active world's ExpeditionManager.</summary>
        public static void DevForceDiscover()
        {
            try
            {
                var decs = Database<DestinationDec>.List.ToList();
                if (decs.Count == 0) { Log("dev force-discover: no DestinationDec in database"); return; }
                var pick = decs[Rng.Next(decs.Count)];
                var mgr = World.Active?.ExpeditionManager;
                if (mgr == null) { Log("dev force-discover: no active world / expedition manager"); return; }
                mgr.AddDestination(pick);
                Log("dev force-discover: AddDestination(" + pick.DecName + ")");
            }
            catch (Exception ex) { Log("dev force-discover error: " + ex); }
        }

        /// <summary>Test hook: clear every map node.</summary>
        public static void DevClearNodes()
        {
            // Site used flags and _nextId are left unchanged, so new discoveries still skip the
            // sites held before the clear.
            Nodes.Clear();
            Log("dev: cleared all map nodes");
        }

        /// <summary>Open the game's expedition menu directly.</summary>
        public static void OpenTravelMenu()
        {
            try
            {
                ExpeditionMenu.Open();   // the stock destination menu
                Log($"travel: opened the expedition menu ({Nodes.Count(n => n.Status == NodeStatus.New)} new node(s) available as destinations).");
            }
            catch (Exception ex) { Log("travel (open menu) error: " + ex); }
        }

        internal static void Log(string m)
        {
            // Logs go to ashworldmap.log in the temp folder and to the Godot console.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashworldmap.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + System.Environment.NewLine); } catch { }
            try { Godot.GD.Print("[World Map] " + m); } catch { }
        }
    }
}
