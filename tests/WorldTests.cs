/*
 * Drives the map's world jobs through the game as the mod's start has wired them. Destinations
 * added through the expedition manager become classified nodes on free sites, and expeditions mark
 * their nodes visited. The map is saved and restored through a versioned sidecar file, and places
 * grow by day up to their caps. Hotkeys, the menu-bar button and dev commands open the globe, and
 * a broker shares node snapshots and follows the UI scale. Most tests start with Game.Reset
 * because the world and map are shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.UI;
using Ascent.Worlds;
using AshForge.NativeKit;
using Godot;
using Xunit;

namespace AshWorldMap.Tests
{
    /// <summary>The map's world jobs, driven through the game as the mod's start joins them.</summary>
    public class WorldTests
    {
        private static Ascent.Maps.ExpeditionManager Manager => World.Active.ExpeditionManager;

        /// <summary>
        /// Discovery happens inside AddDestination, so the new node can be read right after; the
        /// last node with the dec's name is the one just made.
        /// </summary>
        private static MapNode Discover(string decName)
        {
            var dest = Manager.AddDestination(Game.DecNamed(decName));
            return WorldMap.AllNodes.Last(n => n.DecName == dest.Dec.DecName);
        }

        [Fact]
        public void DiscoveryPlacesAClassifiedNodeOnAFreeSiteOnDryLand()
        {
            Game.Reset();
            WorldMap.LoadSettlements();
            int mark = Game.Mark;
            var farm = Discover("FarmA");
            var camp = Discover("CampB");
            Assert.Equal(("settlement", "settler", "living", "small"), (farm.Kind, farm.Style, farm.State, farm.Size));
            Assert.Equal(("camp", "raider"), (camp.Kind, camp.Style));
            // The farm takes the first living site (on land); the camp the next, out at sea, and
            // is snapped onto the nearest dry land.
            Assert.Equal((42f, -98f), (farm.Lat, farm.Lon));
            Assert.NotEqual((30f, -150f), (camp.Lat, camp.Lon));
            // Map X comes from longitude and Y from latitude; for the farm, X = -98/360 + 0.5 ≈
            // 0.2278.
            Assert.Equal(farm.Lon / 360f + 0.5f, farm.X, 4);
            Assert.Equal(camp.Lat / 180f + 0.5f, camp.Y, 4);
            string log = Game.Log(mark);
            // The log shows the starting size and the size cap (small, capped at medium) with the
            // kind, style and state.
            Assert.Contains($"discovered node #{farm.Id} 'Greenbrook Village' [FarmA] small->cap:medium settlement/settler living", log);
            Assert.Contains("snapped node 'Red Fang Camp' onto dry land", log);
        }

        [Fact]
        public void KindOfTriesRuinFirstAndFallsBackToShop()
        {
            // "Abandoned Town" and "Hill Outpost" each go to the first matching kind, and a match
            // in the description alone also counts, as "a walled city" shows.
            Assert.Equal("ruin", WorldMap.KindOf("Abandoned Town", null));
            Assert.Equal("camp", WorldMap.KindOf("Hill Outpost", ""));
            Assert.Equal("resource", WorldMap.KindOf("Deep Quarry", null));
            Assert.Equal("settlement", WorldMap.KindOf(null, "a walled city"));
            // A label and description matching no rule fall back to "shop".
            Assert.Equal("shop", WorldMap.KindOf("Ola's", "sells things"));
        }

        [Fact]
        public void ExpeditionMarksItsNodeVisited()
        {
            Game.Reset();
            var farm = Discover("FarmA");
            var other = Discover("CampB");
            // Only the node whose destination is sent on an expedition becomes Visited; the camp
            // stays New.
            Manager.StartExpedition(Manager.AvailableDestinations.Last(d => d.Dec.DecName == "FarmA"));
            Assert.Equal(NodeStatus.Visited, farm.Status);
            Assert.Equal(NodeStatus.New, other.Status);
        }

        [Fact]
        public void SaveAndLoadKeepTheMapOnlyForItsOwnVersion()
        {
            Game.Reset();
            WorldMap.LoadSettlements();
            var farm = Discover("FarmA");
            Discover("CampB");
            Discover("RuinC");
            string path = Path.Combine(Directory.CreateTempSubdirectory("ashworldmap-save").FullName, "world.sav");
            // Saving also writes a path + ".mods.json" file beside the save, which the version
            // checks below edit and delete.
            World.Active.Save(path);

            WorldMap.DevClearNodes();
            World.Active.Load(path);
            // Loading restores the nodes in their original order with their sites and kinds.
            Assert.Equal(new[] { "FarmA", "CampB", "RuinC" }, WorldMap.AllNodes.Select(n => n.DecName));
            Assert.Equal((farm.Lat, farm.Lon, farm.Kind), (WorldMap.AllNodes[0].Lat, WorldMap.AllNodes[0].Lon, WorldMap.AllNodes[0].Kind));
            // The restored nodes hold their sites and ids, the camp's site too though it was snapped
            // onto land: a new discovery takes none of them.
            WorldMap.LoadSettlements();
            World.Active.Load(path);
            var next = Discover("BaseD");
            // New ids continue above the restored ones, and the new node avoids every restored
            // site.
            Assert.True(next.Id > WorldMap.AllNodes.Take(3).Max(n => n.Id));
            Assert.DoesNotContain(WorldMap.AllNodes.Take(3), n => (n.Lat, n.Lon) == (next.Lat, next.Lon));

            string mods = path + ".mods.json";
            // Changing the recorded version from 1 to 2 makes the load drop the map.
            File.WriteAllText(mods, File.ReadAllText(mods).Replace("\"Version\":1", "\"Version\":2"));
            World.Active.Load(path);
            Assert.Empty(WorldMap.AllNodes);

            File.Delete(mods);
            int mark = Game.Mark;
            World.Active.Load(path);
            Assert.Empty(WorldMap.AllNodes);
            // With no sidecar file, the load restores nothing and logs that the data did not
            // exist.
            Assert.Contains("save-data loaded: 0 map node(s) restored (existed=False", Game.Log(mark));
        }

        [Fact]
        public void PlacesGrowWithDaysUpToTheirCaps()
        {
            Game.Reset();
            World.Active.Time.CurrentDay = 100;
            var farm = Discover("FarmA");      // settler: up to medium
            var garrison = Discover("BaseD");  // remnant: up to large
            var ruin = Discover("RuinC");
            // After 14 days both places are still small; on day 15 they grow one step.
            World.Active.Time.CurrentDay = 114;
            Game.Tick();
            Assert.Equal(("small", "small"), (farm.Size, garrison.Size));
            World.Active.Time.CurrentDay = 115;
            Game.Tick();
            Assert.Equal(("medium", "medium", "small"), (farm.Size, garrison.Size, ruin.Size));
            World.Active.Time.CurrentDay = 140;
            Game.Tick();
            // By day 140 the garrison has reached large, while the farm stops at its medium cap
            // and the ruin never grows.
            Assert.Equal(("medium", "large", "small"), (farm.Size, garrison.Size, ruin.Size));
            // The day is reset because the world's time is shared with other tests.
            World.Active.Time.CurrentDay = 0;
        }

        [Fact]
        public void HotkeysActOncePerPressAndNotWhileTyping()
        {
            Game.Reset();
            Game.Key(Key.M, true);
            // Holding M across three ticks toggles the map once, not once per tick.
            Game.Tick(3);
            Assert.True(WorldMap3DUI.IsOpen);
            Game.Key(Key.M, false);
            Game.Tick();
            // After a release, the next press closes the map.
            Game.Tap(Key.M);
            Assert.False(WorldMap3DUI.IsOpen);

            Game.Tap(Key.J);
            Assert.Single(Game.Find<ExpeditionMenu>(GameRoot()));

            var edit = new LineEdit();
            GameUI.Instance.AddChild(edit);
            edit.GrabFocus();
            // While the line edit has focus, M is ignored.
            Game.Tap(Key.M);
            Assert.False(WorldMap3DUI.IsOpen);
            edit.ReleaseFocus();
            edit.QueueFree();
            foreach (var menu in Game.Find<ExpeditionMenu>(GameRoot())) menu.QueueFree();
        }

        private static Node GameRoot() => Ascent.Engine.GameRoot.MainNode;

        [Fact]
        public void MenuBarButtonShowsThePlanetAndTogglesTheGlobe()
        {
            Game.Reset();
            var row = GameUI.Instance.FindChild("Menu Panel", true, false).FindChild("Container", true, false);
            var button = Game.Find<Button>(row).Single(b => b.Name == "World Map");
            // The menu-bar button carries a 64 × 64 icon.
            Assert.Equal((64, 64), (button.Icon.GetWidth(), button.Icon.GetHeight()));
            button.EmitSignal(BaseButton.SignalName.Pressed);
            Assert.True(WorldMap3DUI.IsOpen);
            button.EmitSignal(BaseButton.SignalName.Pressed);
            Assert.False(WorldMap3DUI.IsOpen);
        }

        [Fact]
        public void DevCommandsDiscoverToggleAndClear()
        {
            Game.Reset();
            Game.Command("Force-discover a random location");
            Assert.Single(WorldMap.AllNodes);
            Game.Command("Open / close the map");
            Assert.True(WorldMap3DUI.IsOpen);
            Game.Command("Open / close the map");
            Assert.False(WorldMap3DUI.IsOpen);
            Game.Command("Clear all map nodes");
            Assert.Empty(WorldMap.AllNodes);

            var decs = Dec.Database<Ascent.Maps.DestinationDec>.List;
            var kept = decs.ToList();
            decs.Clear();
            int mark = Game.Mark;
            // The finally block restores the destination decs even if the command throws.
            try { Game.Command("Force-discover a random location"); }
            finally { decs.AddRange(kept); }
            Assert.Contains("dev force-discover: no DestinationDec in database", Game.Log(mark));
            Assert.Empty(WorldMap.AllNodes);
        }

        [Fact]
        public void BrokerSharesFreshSnapshotsAndFollowsTheUiScale()
        {
            Game.Reset();
            Discover("CampB");
            Discover("RuinC");
            // The broker publishes a snapshot function under an AppDomain key. Each call builds
            // new dictionaries, so the same node's entries differ in identity between calls.
            var snapshot = (Func<List<Dictionary<string, object>>>)AppDomain.CurrentDomain.GetData("ashforge.worldmap.nodes");
            var first = snapshot();
            Assert.NotSame(first[0], snapshot()[0]);
            // A living raider camp is marked hostile; a ruin has no faction and is not hostile.
            Assert.Equal(("CampB", "camp", "raider", true), ((string)first[0]["id"], (string)first[0]["kind"], (string)first[0]["faction"], (bool)first[0]["hostileLiving"]));
            Assert.Equal(("ruin", null, false), ((string)first[1]["kind"], (string)first[1]["faction"], (bool)first[1]["hostileLiving"]));

            float published = 5f;
            new NativeHost("ashforge.optics", "test", null, "Optics")
                .PublishCapability("ashforge.optics", "ui.text_scale", 1, () => published, 1f);
            try
            {
                Game.Tick(120);
                // A published text scale of 5 is held to 3 and 0.2 is raised to 0.5, while NaN
                // falls back to 1. Each step waits 120 ticks for the scale to be read again.
                Assert.Equal(3f, MapUiScale.Value);
                published = 0.2f;
                Game.Tick(120);
                Assert.Equal(0.5f, MapUiScale.Value);
                published = float.NaN;
                Game.Tick(120);
                Assert.Equal(1f, MapUiScale.Value);
            }
            finally { published = 1f; Game.Tick(120); }
        }
    }
}
