using System;
using System.Linq;
using System.Reflection;
using AshForge.ModLoader;
using Ascent.UI;
using Godot;
using HarmonyLib;

namespace AshWorldMap
{
    /// <summary>The World Map mod entry point.
    /// M opens the map; J opens the expedition menu.</summary>
    public sealed class WorldMapMod : IAshForgeModContext
    {
        public void Init(ModContext ctx)
        {
            // This is hooked before anything else runs, so references made by later calls can be
            // resolved against assemblies the game has already loaded.
            ResolveAgainstLoaded();
            try
            {
                // Settlements are loaded before the discovery and expedition subscriptions, so the
                // first event finds the list already filled.
                WorldMap.LoadSettlements();
                ctx.Subscribe("DestinationDiscovered", WorldMap.OnDiscovered);
                ctx.Subscribe("ExpeditionStarted", WorldMap.OnExpeditionStarted);
                ctx.RegisterSaveData(1, WorldMap.Save, WorldMap.Load);
                // The world layer runs off the game tick.
                ctx.OnGameTick(WorldMap.OnGameTick);

                // Soft cross-mod interop via the loader's broker. Entirely
                // optional: World Map has no functional dependency on
                // anything, so we skip the whole block on a loader without broker support
                // (ModContext has no RegisterProvider) — standalone on the flora globe.
                if (BrokerSupported(ctx))
                {
                    // A failure inside the broker is caught here and logged. The menu button,
                    // pregeneration and dev commands below still install.
                    try { WorldMapBroker.Install(ctx); }
                    catch (Exception be) { WorldMap.Log("[broker] integration skipped: " + be.GetType().Name + " — " + be.Message); }
                }
                else
                {
                    WorldMap.Log("[broker] loader has no broker API — World Map running standalone (flora globe only).");
                }

                // This runs only if every step above succeeded; an exception anywhere earlier
                // skips the button, pregeneration and dev commands together.
                InstallMenuButton();
                WorldMap3DUI.PregenAsync();   // pregeneration runs in the background
                // Dev menu entries (loader ModContext.AddDevCommand).
                ctx.AddDevCommand("World Map", "Force-discover a random location", WorldMap.DevForceDiscover);
                ctx.AddDevCommand("World Map", "Open / close the map", WorldMap3DUI.Toggle);
                ctx.AddDevCommand("World Map", "Clear all map nodes", WorldMap.DevClearNodes);
                WorldMap.Log("World Map initialised — discovery feed + save-data + menu-bar button + dev commands + hotkeys (M = open map, J = expedition menu).");
            }
            catch (Exception e) { WorldMap.Log("init failed: " + e); }
        }

        // The ModContext a mod receives may not expose RegisterProvider — so detect it by
        // reflection and keep worldmap a standalone flora globe on older loaders.
        private static bool BrokerSupported(ModContext ctx)
            => ctx != null && ctx.GetType().GetMethods().Any(m => m.Name == "RegisterProvider");

        // --- MenuBar button (Harmony) ---------------------------------------
        private static void InstallMenuButton()
        {
            try
            {
                Harmony h = new Harmony("ashforge.worldmap");
                MethodInfo target = AccessTools.Method(typeof(MenuBar), "Create");
                if (target == null) { WorldMap.Log("menu button: MenuBar.Create not found"); return; }
                // AfterMenuBarCreate must stay public and static, or this lookup finds nothing.
                h.Patch(target, postfix: new HarmonyMethod(typeof(WorldMapMod).GetMethod(
                    nameof(AfterMenuBarCreate), BindingFlags.Static | BindingFlags.Public)));
                WorldMap.Log("menu button: patched MenuBar.Create");
            }
            catch (Exception e) { WorldMap.Log("menu button install error: " + e); }
        }

        public static void AfterMenuBarCreate()
        {
            try
            {
                // The panel and container are looked up by node name, recursively, and the lookup
                // also accepts nodes without an owner. If either name is missing, no button is
                // added and only a log line is written.
                Node panel = GameUI.Instance?.FindChild("Menu Panel", true, false);
                Node container = panel?.FindChild("Container", true, false);
                BoxContainer row = container as BoxContainer;
                if (row == null) { WorldMap.Log("menu button: button row not found"); return; }
                Button btn = WidgetMaker.MakeButtonSquare(
                    "World Map", MakePlanetIcon(), row, WorldMap3DUI.Toggle, size: WidgetMaker.ButtonSize.Large);
                if (btn != null) btn.TooltipText = "World Map";
                WorldMap.Log("menu button: added to the menu bar");
            }
            catch (Exception e) { WorldMap.Log("menu button add error: " + e); }
        }

        /// <summary>Procedural icon: a little blue+green shaded planet, so the
        /// World Map tile reads as a globe.</summary>
        private static Texture2D MakePlanetIcon()
        {
            const int px = 64;
            Image img = Image.CreateEmpty(px, px, false, Image.Format.Rgba8);
            // The centre is 31.5 for a 64 px image, so the disc is symmetric across pixel centres.
            // The radius is 29.44 px, which leaves a transparent margin around the globe.
            float c = (px - 1) / 2f, r = px * 0.46f;
            // Lit from a raked direction.
            float litY = -0.5f, litZ = -0.6f;
            Color ocean = new Color(0.16f, 0.46f, 0.76f), land = new Color(0.30f, 0.62f, 0.34f);
            for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                float u = (x - c) / r, v = (y - c) / r, q = u * u + v * v;
                if (q > 1f) { img.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }
                // This is the height of the unit sphere at the pixel. It is used as the
                // view-facing part of the lighting.
                float z = Mathf.Sqrt(Mathf.Max(0f, 1f - q));
                // Brightness is clamped to [0.25, 1], so the side away from the light stays
                // visible.
                float lit = Mathf.Clamp(0.35f + 0.75f * Mathf.Max(0f, -u * litY - v * litZ + z * 0.5f), 0.25f, 1f);
                // A fixed sine pattern, so the land shapes are the same every time the icon is
                // made.
                float n = Mathf.Sin(u * 6f + 1f) * Mathf.Cos(v * 5f - 2f) + Mathf.Sin((u + v) * 4.5f);
                Color surf = n > 0.25f ? land : ocean;
                // Alpha fades over the outer rim where q is above 6/7, which softens the disc
                // edge.
                float aa = Mathf.Clamp((1f - q) * 7f, 0f, 1f);
                img.SetPixel(x, y, new Color(surf.R * lit, surf.G * lit, surf.B * lit, aa));
            }
            return ImageTexture.CreateFromImage(img);
        }

        // --- assembly references resolve against already-loaded assemblies ---
        private static void ResolveAgainstLoaded()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    // The match is on simple name only, ignoring version, so the first loaded
                    // assembly with that name is returned.
                    string want = new AssemblyName(e.Name).Name;
                    return AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name == want);
                };
            }
            catch { }
        }
    }

    // ------------------------------------------------------------------
    //  Data
    // ------------------------------------------------------------------

    public sealed class MapNode
    {
        public int Id { get; set; }
        public string DecName { get; set; }              // the exact destination name (the id)
        public string Kind { get; set; } = "settlement";
        public string Label { get; set; }                // name shown
        public string Size { get; set; } = "medium";
        public string Description { get; set; }
        /// <summary>
        /// X and Y are normalized panel coordinates; the broker publishes them unchanged in each
        /// world location.
        /// </summary>
        public float X { get; set; }                     // normalized position in the map panel
        public float Y { get; set; }
        public NodeStatus Status { get; set; }
        public float Lat { get; set; }                   // world lat/lon
        public float Lon { get; set; }
        public string Style { get; set; }                // raider | mechanoid | cultist | … — flavour token
        /// <summary>
        /// A node with State "ruin" stays on the map but is not counted as a threat.
        /// </summary>
        public string State { get; set; }                // "ruin" = overrun (still charted)
        public int DiscoveredDay { get; set; }           // day of discovery
    }
}
