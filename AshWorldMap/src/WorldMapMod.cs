/*
 * Starts World Map at most once per AppDomain, through either a native host or a loader-supplied
 * delegate host. It then wires up the discovery events, save data, game tick, the broker, the
 * menu-bar button, map pregeneration and dev commands. A lock and an AppDomain data flag stop a
 * second copy from starting. A loaded assembly whose name is in OlderAssemblies also makes this
 * copy stand down. The menu button comes from a Harmony postfix on MenuBar.Create, and it toggles
 * the 3D map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ascent.UI;
using Godot;
using HarmonyLib;
using AshForge.NativeKit;

namespace AshWorldMap
{
    public static class WorldMapMod
    {
        const string ModId = "ashforge.worldmap";
        const string AppliedKey = "ashforge.worldmap.applied";
        static readonly string[] OlderAssemblies = new[] { "AshWorldMap" };
        /// <summary>
        /// Serialises the read-then-set of the AppliedKey flag, so two routes starting at the same
        /// moment cannot both pass the check.
        /// </summary>
        static readonly object Gate = new object();

        public static void ApplyAll(string route)
        {
            Start(new NativeHost(ModId, route, WorldMap.Log, "World Map"));
        }

        /// <summary>Delegated entry shared by the Hub and the standalone loader.</summary>
        public static void StartFromLoader(Dictionary<string, object> spec)
        {
            Start(new DelegateHost(spec, WorldMap.Log));
        }

        public static void Start(IModHost2 host)
        {
            lock (Gate)
            {
                // The flag holds the route that won. A repeat call on the same route returns
                // silently, while a different route logs and returns.
                var already = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
                if (already != null)
                { if (already != host.Route) WorldMap.Log($"already started through the {already}; the copy loaded through the {host.Route} stands down."); return; }
                // A matching assembly records "older copy" in the flag, so every later Start call
                // also stands down without scanning again.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    if (Array.IndexOf(OlderAssemblies, asm.GetName().Name) >= 0)
                    {
                        WorldMap.Log($"an older copy of World Map ({asm.GetName().Name}, {asm.GetName().Version}) is already running, most likely " +
                                     $"installed through the AshForge Hub; this copy stands down. Update World Map in the Hub, or remove one copy.");
                        AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                        return;
                    }
                // Set before initialisation runs, so a throw below still leaves the flag in place
                // and no later call retries.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }
            // Runs outside the lock. Any exception stops the remaining steps and is only logged,
            // and registrations already made stay in place.
            try
            {
                WorldMap.LoadSettlements();
                host.Subscribe("DestinationDiscovered", WorldMap.OnDiscovered);
                host.Subscribe("ExpeditionStarted", WorldMap.OnExpeditionStarted);
                host.RegisterSaveData(ModId, 1, WorldMap.Save, WorldMap.Load);
                host.OnGameTick(WorldMap.OnGameTick);
                WorldMapBroker.Install(host);
                InstallMenuButton();
                WorldMap3DUI.PregenAsync();
                host.AddDevCommand("World Map", "Force-discover a random location", WorldMap.DevForceDiscover);
                host.AddDevCommand("World Map", "Open / close the map", WorldMap3DUI.Toggle);
                host.AddDevCommand("World Map", "Open / close the flat map", WorldMapUI.Toggle);
                host.AddDevCommand("World Map", "Clear all map nodes", WorldMap.DevClearNodes);
                WorldMap.Log($"World Map initialised through the {host.Route} — discovery feed + save-data + menu-bar button + dev commands + hotkeys (M = open map, J = expedition menu).");
            }
            catch (Exception ex) { WorldMap.Log("init failed: " + ex); }
        }

        // ---- menu-bar button (Postfix on MenuBar.Create → its button row) ------------
        static void InstallMenuButton()
        {
            try
            {
                var h = new Harmony(ModId);
                // AccessTools.Method yields null rather than throwing when the method does not
                // exist, hence the explicit check.
                var create = AccessTools.Method(typeof(MenuBar), nameof(MenuBar.Create));
                if (create == null) { WorldMap.Log("menu button: MenuBar.Create not found"); return; }
                // The postfix is resolved as a public static method, so AfterMenuBarCreate must
                // keep both modifiers or GetMethod returns null.
                h.Patch(create, postfix: new HarmonyMethod(typeof(WorldMapMod).GetMethod(nameof(AfterMenuBarCreate), BindingFlags.Public | BindingFlags.Static)));
                WorldMap.Log("menu button: patched MenuBar.Create");
            }
            catch (Exception ex) { WorldMap.Log("menu button install error: " + ex); }
        }
        public static void AfterMenuBarCreate()
        {
            try
            {
                // Searches recursively and with owned set to false, so nodes added at runtime
                // without a scene owner are still found.
                var panel = GameUI.Instance?.FindChild("Menu Panel", true, false);
                var row = panel?.FindChild("Container", true, false) as BoxContainer;
                if (row == null) { WorldMap.Log("menu button: button row not found"); return; }
                var btn = WidgetMaker.MakeButtonSquare("World Map", MakePlanetIcon(), row,
                    () => WorldMap3DUI.Toggle(), size: WidgetMaker.ButtonSize.Small);
                if (btn != null) btn.TooltipText = "World Map";
                WorldMap.Log("menu button: added to the menu bar");
            }
            catch (Exception ex) { WorldMap.Log("menu button add error: " + ex); }
        }
        // ---- menu-bar icon: a small 2D globe ---
        static Texture2D MakePlanetIcon()
        {
            const int S = 64;
            var img = Image.CreateEmpty(S, S, false, Image.Format.Rgba8);
            // For S = 64 the centre is c = 31.5 and the globe radius is r = 29.44 pixels, leaving
            // a small margin inside the texture.
            float c = (S - 1) / 2f, r = 29.44f;

            // light direction, from the upper left
            const float lightX = -0.5f, lightY = -0.6f;
            var oceanDeep = new Color(0.16f, 0.46f, 0.76f, 1.0f);
            var landGreen = new Color(0.30f, 0.62f, 0.34f, 1.0f);

            for (int py = 0; py < S; py++)
            for (int px = 0; px < S; px++)
            {
                float x = (px - c) / r;               // right-positive on screen
                float y = (py - c) / r;               // down-positive on screen
                float rr = x * x + y * y;
                // Pixels outside the unit disk stay fully transparent.
                if (rr > 1f) { img.SetPixel(px, py, new Color(0, 0, 0, 0)); continue; }
                // z is the sphere's height at this pixel, so (x, y, z) is the surface normal used
                // for shading.
                float z = Mathf.Sqrt(Mathf.Max(0f, 1f - rr));
                // Brightness is the normal's dot product with the light (-0.5, -0.6, 0.5). At the
                // centre that dot is 0.5, giving 0.35 + 0.375 = 0.725. Facing-away pixels floor at
                // 0.25.
                float level = Mathf.Clamp(0.35f + 0.75f * Mathf.Max(0f, x * lightX + y * lightY + z * 0.5f), 0.25f, 1.0f);
                // The sum of sinusoids above 0.25 picks land. It is deterministic, so the icon is
                // identical on every call.
                bool land = Mathf.Sin(x * 6f + 1f) * Mathf.Cos(y * 5f - 2f) + Mathf.Sin((x + y) * 4.5f) > 0.25f;
                var lit = land ? landGreen : oceanDeep;
                // Alpha reaches 1 once rr ≤ 6/7 and fades in the outer ring. For example, rr =
                // 0.95 gives 0.35.
                float a = Mathf.Clamp((1f - rr) * 7f, 0f, 1f);    // soft silhouette edge
                img.SetPixel(px, py, new Color(lit.R * level, lit.G * level, lit.B * level, a));
            }
            // A new texture is built on every call, so each MenuBar.Create gets its own icon.
            return ImageTexture.CreateFromImage(img);
        }
    }
}
