using System;
using System.Collections.Generic;
using System.Linq;
using AshForge.NativeKit;

namespace AshWorldMap
{
    /// <summary>
    /// World Map's sharing half. The node snapshot goes out as portable data through the AppDomain.
    /// The UI text scale comes in from the text-scale provider.
    /// </summary>
    internal static class WorldMapBroker
    {
        /// <summary>Shared slot for World-Map-owned snapshots only; never UI text scale ownership.</summary>
        internal const string NodesKey = "ashforge.worldmap.nodes";

        // How often the UI text scale is re-read, in ticks.
        private const int UiScaleRefreshTicks = 120;

        // The map multiplies its own sizes by this. Clamped to keep a bad provider from blowing the
        // HUD out of the viewport.
        private const float MinScale = 0.5f;
        /// <summary>
        /// Caps the shared scale at three times; a provider value of 5 is drawn at 3.
        /// </summary>
        private const float MaxScale = 3f;

        // Factions treated as hostile.
        private static readonly HashSet<string> Hostile =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "raider", "mechanoid", "cultist" };

        public static void Install(IModHost host)
        {
            // Shared through the AppDomain so other mods can read the node snapshot.
            AppDomain.CurrentDomain.SetData(NodesKey, (Func<List<Dictionary<string, object>>>)Snapshot);

            // Re-reads every 120 ticks so a scale changed after startup is picked up; the direct
            // call after it covers the first interval.
            host.ScheduleEvery(UiScaleRefreshTicks, () => PullUiScale(host));
            PullUiScale(host);
            WorldMap.Log("[broker] node snapshot shared for world.locations / region.threat; consuming ashforge.optics.ui.text_scale@1 for map chrome.");
        }

        private static List<Dictionary<string, object>> Snapshot()
        {
            // Builds fresh dictionaries of plain values on each call, so readers in other mods
            // never hold a MapNode.
            return WorldMap.NodesSnapshot().Select(n => new Dictionary<string, object>
            {
                ["id"] = n.DecName ?? "node#" + n.Id,
                ["kind"] = n.Kind,
                // Only hostile factions are reported as the node's faction.
                ["faction"] = Hostile.Contains(n.Style ?? "") ? n.Style : null,
                // Map-space coordinates.
                ["x"] = n.X,
                ["y"] = n.Y,
                // A hostile faction's node that is not a ruin.
                ["hostileLiving"] = Hostile.Contains(n.Style ?? "")
                    && !string.Equals(n.State, "ruin", StringComparison.OrdinalIgnoreCase),
            }).ToList();
        }

        /// <summary>
        /// Reads the UI text scale from its provider. The value is used as is, falls back to 1 when it
        /// is missing or not a number, and is clamped to the map's allowed range.
        /// </summary>
        private static void PullUiScale(IModHost host)
        {
            // A failed read only logs and keeps the previous MapUiScale, so a broken provider
            // cannot stop the tick schedule.
            try
            {
                float scale = 1.0f;
                const string owner = "ashforge.optics", capability = "ui.text_scale";
                // Asks for version 1 of the provider's ui.text_scale; without an answer the scale
                // stays at 1.
                if (host.TryQuery<float>(owner, capability, 1, out float value))
                    scale = value;
                // NaN would get through the Math.Max/Math.Min clamp, so non-finite values are
                // reset to 1 first.
                if (float.IsNaN(scale) || float.IsInfinity(scale)) scale = 1.0f;
                scale = Math.Max(MinScale, Math.Min(MaxScale, scale));

                // Writes and logs only on a real change, so the 120-tick poll does not flood the
                // log with the same value.
                if (Math.Abs(scale - MapUiScale.Value) > 0.001f)
                {
                    MapUiScale.Value = scale;
                    WorldMap.Log($"[broker] UI scale is now {scale:0.00}x — the map will size to it when next opened.");
                }
            }
            catch (Exception ex)
            {
                WorldMap.Log("[broker] ui scale read skipped: " + ex.GetType().Name + " — " + ex.Message);
            }
        }
    }
}
