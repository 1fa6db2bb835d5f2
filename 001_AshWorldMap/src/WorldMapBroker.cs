using System;
using System.Collections.Generic;
using System.Linq;
using AshForge.ModLoader;

namespace AshWorldMap
{
    /// <summary>
    /// CROSS-MOD interop. Publishes world.locations (every known settlement + rescuable
    /// expeditions) and region.threat, and soft-consumes the optics UI-scale.
    /// All facts via AshForge.ModLoader.{ModContext,...,BusEvent}.
    /// Loaded lazily from WorldMapMod.Init behind BrokerSupported (unbound →
    /// World Map runs standalone on the flora globe, unchanged).
    /// </summary>
    internal static class WorldMapBroker
    {
        private const int UiScaleRefreshTicks = 120;   // pull optics UI scale ~2 s @60tps
        private const float MinScale = 0.5f;
        private const float MaxScale = 3f;

        // Map chrome (buttons, labels, panels) scales by the shared UI scale when the world
        // map next opens. We PULL ashforge.optics.ui.text_scale@1 — the loader's
        // capability-agnostic UI-scale primitive — rather than inventing a private
        // world-map scale. Clamp defensively; a bad reply leaves the scale as-is.
        private static void PullUiScale(ModContext ctx)
        {
            try
            {
                CapabilityRequest req = new CapabilityRequest("ashforge.optics", "ui.text_scale", 1);
                // Starts at 1.0, so a failed query pulls the scale back to 1.0 instead of keeping
                // the old value.
                float v = 1.0f;
                if (ctx.TryQuery<float>(req, out float read, out int _))
                    v = read;
                if (float.IsNaN(v) || float.IsInfinity(v)) v = 1.0f;
                // The range 0.5 to 3 matches MinScale and MaxScale; a reply of 5 becomes 3 and a
                // reply of 0.1 becomes 0.5.
                v = Math.Max(0.5f, Math.Min(3.0f, v));
                // Only a change above 0.001 is written and logged, so the repeated pull every 120
                // ticks stays quiet when nothing changes.
                if (Math.Abs(v - MapUiScale.Value) > 0.001f)
                {
                    MapUiScale.Value = v;
                    WorldMap.Log($"[broker] UI scale is now {v:0.00}x — the map will size to it when next opened.");
                }
            }
            catch (Exception e) { WorldMap.Log("[broker] ui scale read skipped: " + e.GetType().Name + " — " + e.Message); }
        }

        public static void Install(ModContext ctx)
        {
            ctx.RegisterProvider<WorldLocations>(new WorldLocationsProvider());
            ctx.RegisterProvider<RegionThreat>(new CampProximityThreat());

            // Recompute when our location data changes (a new settlement discovered, an
            // expedition sent) — invalidate is the interop feed, no polling of it.
            ctx.Subscribe("DestinationDiscovered", _ =>
            {
                // A discovery changes both the location list and the hostile count, so both
                // capabilities are invalidated.
                ctx.InvalidateCapability(Capabilities.WorldLocations);
                ctx.InvalidateCapability(Capabilities.RegionThreat);
            });
            // An expedition changes locations only; the threat count does not depend on
            // expeditions.
            ctx.Subscribe("ExpeditionStarted", _ => ctx.InvalidateCapability(Capabilities.WorldLocations));

            // Track the shared UI scale (soft pull). Slow cadence — the map only reads it
            // when rebuilt.
            ctx.ScheduleEvery(UiScaleRefreshTicks, () => PullUiScale(ctx));
            // One pull at install time, so the scale is set before the first scheduled pull 120
            // ticks later.
            PullUiScale(ctx);
            WorldMap.Log("[broker] registered world.locations (pri 100) + region.threat (camp proximity) contributor; " +
                         "consuming ashforge.optics.ui.text_scale@1 for map chrome.");
        }

        /// <summary>Hostile camp kinds — any other style is NOT world threat and
        /// contributes nothing.</summary>
        private static readonly HashSet<string> Hostile =
            new(StringComparer.OrdinalIgnoreCase) { "raider", "mechanoid", "cultist" };

        private sealed class WorldLocationsProvider : ICapabilityProvider<WorldLocations>
        {
            public CapabilityId Capability => Capabilities.WorldLocations;
            /// <summary>
            /// A hostile node's Style is passed on, and any other style becomes null, so consumers
            /// only ever see the three hostile kinds. A node with no DecName is named "node#" plus
            /// its Id.
            /// </summary>
            public int Priority => 100;
            public WorldLocations Provide(IWorldStateContext ctx)
                => new WorldLocations(WorldMap.NodesSnapshot().Select(n =>
                       new WorldLocation(n.DecName ?? "node#" + n.Id, n.Kind,
                           Hostile.Contains(n.Style ?? "") ? n.Style : null, n.X, n.Y)).ToList());
        }

        /// <summary>Hostile world-threat contributor: 0.2 per live hostile settlement, capped
        /// at 1, so region.threat follows the map (invalidation recomputes on every
        /// discovery). Non-hostile styles never count, and an overrun ruin (State="ruin")
        /// is not a live threat.</summary>
        private sealed class CampProximityThreat : ICapabilityProvider<RegionThreat>
        {
            public CapabilityId Capability => Capabilities.RegionThreat;
            /// <summary>
            /// This contributor has priority 10, below the location provider's 100.
            /// </summary>
            public int Priority => 10;
            public RegionThreat Provide(IWorldStateContext ctx)
            {
                // Style and State are compared ignoring case. A null Style counts as non-hostile.
                int n = WorldMap.NodesSnapshot().Count(node =>
                    Hostile.Contains(node.Style ?? "") &&
                    !string.Equals(node.State, "ruin", StringComparison.OrdinalIgnoreCase));
                // Five live hostile settlements reach the cap: 5 * 0.2 = 1.0. A sixth adds
                // nothing, and zero gives 0.
                return new RegionThreat(Math.Min(1.0f, n * 0.2f));
            }
        }
    }
}
