/*
 * Drives the globe and flat world maps as a player would, then checks the node trees they build.
 * Each test starts from Game.Reset, or from Game.Start alone for the background-pixel check. It
 * acts through key taps, GuiInput signals sent to the globe's viewport container and Pressed
 * signals on buttons. Discover adds a destination through the expedition manager and returns its
 * map node. Canvas, View and the Find helpers then locate markers, labels and cameras to assert
 * on. Most tests close the map at the end so the next Reset starts from a closed state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace AshWorldMap.Tests
{
    /// <summary>The 3D globe and its dev views, driven by keys, clicks and buttons as a player would.</summary>
    public class GlobeTests
    {
        /// <summary>
        /// Mk = 95 / 42 ≈ 2.262; the tests scale the marker click offset and the caravan height by
        /// it.
        /// </summary>
        private const float Radius = 95f, Mk = Radius / 42f;

        private static MapNode Discover(string decName)
        {
            World.Active.ExpeditionManager.AddDestination(Game.DecNamed(decName));
            // Last picks the newest node for that def when it has been discovered more than once.
            return WorldMap.AllNodes.Last(n => n.DecName == decName);
        }

        private static CanvasLayer Canvas(string name) =>
            GameRoot.MainNode.GetChildren().OfType<CanvasLayer>().Single(c => c.Name == name);

        // The globe's own viewport: the first one; impostor bakes add theirs inside it.
        private static SubViewport View => Game.Find<SubViewport>(Canvas("AshWorldMap3DCanvas")).First();

        /// <summary>
        /// Sorting makes the comparisons independent of the order in which markers were created.
        /// </summary>
        private static string[] MarkerLabels() => Game.Find<Label3D>(View).Select(l => l.Text).OrderBy(t => t).ToArray();

        private static Label Label(Node root, string startsWith) => Game.Find<Label>(root).First(l => l.Text.StartsWith(startsWith));

        /// <summary>Frames with real time between them, so the camera's smoothing moves it.</summary>
        private static void Settle(int frames = 12)
        {
            // 40 ms sleeps let real time pass between ticks; the default 12 frames is about half a
            // second.
            for (int i = 0; i < frames; i++) { Thread.Sleep(40); Game.Tick(); }
        }

        private static void Mouse(InputEventMouseButton ev)
        {
            // Every synthetic click or wheel event is sent as a press.
            ev.Pressed = true;
            // Warping first makes Input's mouse position match the event's position.
            Input.WarpMouse(ev.Position);
            Game.Find<SubViewportContainer>(Canvas("AshWorldMap3DCanvas")).Single().EmitSignal(Control.SignalName.GuiInput, ev);
        }

        [Fact]
        public void OpenShowsAMarkerPerNodeAndCloseRestoresTheColonyCamera()
        {
            Game.Reset();
            WorldMap.LoadSettlements();
            Discover("FarmA");
            Discover("CampB");
            CameraManager.Target.Position = new Vector3(1, 2, 3);
            Game.Tap(Key.M);
            Assert.Equal(128, Canvas("AshWorldMap3DCanvas").Layer);
            // Sorted alphabetically: the two discovered villages plus the home marker that
            // LoadSettlements provides.
            Assert.Equal(new[] { "Greenbrook Village", "Home (small camp)", "Red Fang Camp" }, MarkerLabels());
            Assert.Equal("Click a marker", Label(Canvas("AshWorldMap3DCanvas"), "Click").Text);

            Discover("BaseD");
            // One frame end is enough for a destination discovered while the globe is open to gain
            // a marker.
            Engine.EndFrame();
            Assert.Contains("Meridian Garrison", MarkerLabels());
            Assert.Equal(4, MarkerLabels().Length);

            // Moved while the globe is open; closing must put back the position saved at open, (1,
            // 2, 3).
            CameraManager.Target.Position = Vector3.Zero;
            Game.Tap(Key.M);
            Assert.Equal(new Vector3(1, 2, 3), CameraManager.Target.Position);
            Assert.Empty(GameRoot.MainNode.GetChildren().OfType<CanvasLayer>());
        }

        [Fact]
        public void WheelShiftWheelAndKeysMoveTheCamera()
        {
            Game.Reset();
            WorldMap3DUI.Open();
            var cam = Game.Find<Camera3D>(View).Single();
            Settle(2);
            float dist = cam.GlobalPosition.Length(), fov = cam.Fov;
            // A plain wheel-up must bring the camera more than 5 units closer while leaving the
            // field of view unchanged.
            Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp });
            Settle();
            Assert.True(cam.GlobalPosition.Length() < dist - 5f);
            Assert.Equal(fov, cam.Fov);

            // Shift is held both as a key and as the event's flag; one frame later the FOV must be
            // exactly 3 lower.
            Game.Key(Key.Shift, true);
            Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, ShiftPressed = true });
            Game.Key(Key.Shift, false);
            Settle(1);
            Assert.Equal(fov - 3f, cam.Fov);

            Vector3 before = cam.GlobalPosition;
            Game.Key(Key.W, true);
            Settle();
            Game.Key(Key.W, false);
            // Holding W for the default 12 settle frames must raise the camera by more than 1
            // unit.
            Assert.True(cam.GlobalPosition.Y > before.Y + 1f);
            WorldMap3DUI.Close();
        }

        [Fact]
        public void ClickPicksAMarkerAndTravelPreselectsItsDestination()
        {
            Game.Reset();
            WorldMap.LoadSettlements();
            var farm = Discover("FarmA");
            WorldMap3DUI.Open();
            var cam = Game.Find<Camera3D>(View).Single();
            var root = Game.Find<Label3D>(View).Single(l => l.Text == farm.Label).GetParent<Node3D>();
            // A unit vector from the globe centre through the marker root, which is the Label3D's
            // parent.
            Vector3 up = root.GlobalPosition.Normalized();

            // Orbit from the home view (where the globe opens) to the marker by a right-drag.
            Settle(2);
            var svc = Game.Find<SubViewportContainer>(Canvas("AshWorldMap3DCanvas")).Single();
            svc.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
            // yaw0 = atan2(0, -0.982) = π and pitch0 = asin(0.187) ≈ 0.188 rad: the start angles
            // the drag is measured from.
            float yaw0 = Mathf.Atan2(0f, -0.982f), pitch0 = Mathf.Asin(0.187f);
            // Each axis is the angle difference from the start angles to the marker's direction,
            // divided by 0.01.
            svc.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseMotion
            {
                Relative = new Vector2((yaw0 - Mathf.Atan2(up.X, up.Z)) / 0.01f, (Mathf.Asin(up.Y) - pitch0) / 0.01f),
            });
            svc.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false });
            Settle(15);

            // Clicks the screen point of a spot 1.8 × Mk ≈ 4.07 units above the marker root along
            // its up direction.
            Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = cam.UnprojectPosition(root.GlobalPosition + up * 1.8f * Mk) });
            var canvas = Canvas("AshWorldMap3DCanvas");
            Assert.Equal("Greenbrook Village", Label(canvas, "Greenbrook").Text);
            Assert.Equal("Status: New", Label(canvas, "Status").Text);
            Assert.NotNull(Label(canvas, "A village of settlers."));
            var travel = Game.Find<Button>(canvas).Single(b => b.Text == "Travel here");
            Assert.False(travel.Disabled);

            travel.EmitSignal(BaseButton.SignalName.Pressed);
            Engine.EndFrame();
            // Travel closes the globe and opens the expedition menu with this marker's def already
            // selected.
            Assert.False(WorldMap3DUI.IsOpen);
            var menu = Game.Find<ExpeditionMenu>(GameRoot.MainNode).Single();
            Assert.Equal("FarmA", menu.SelectedDestination.Dec.DecName);
            // The menu is freed and a frame ended so it does not remain for the following tests.
            menu.QueueFree();
            Engine.EndFrame();
        }

        [Fact]
        public void CaravanTokenRidesTheGreatCircleByTheExpeditionsProgress()
        {
            Game.Reset();
            WorldMap.LoadSettlements();
            var manager = World.Active.ExpeditionManager;
            var farm = Discover("FarmA");
            WorldMap3DUI.Open();
            Game.Tick();
            var caravan = Game.Find<Node3D>(View).Single(n => n.Name == "Caravan");
            Assert.False(caravan.Visible);

            // Halving the remaining time puts the caravan halfway along its route.
            manager.StartExpedition(manager.AvailableDestinations.Last(d => d.Dec.DecName == "FarmA"));
            manager.Current.RemainingTime /= 2;
            Game.Tick();
            Assert.True(caravan.Visible);
            Vector3 at = caravan.GlobalPosition, dest = Game.Find<Label3D>(View).Single(l => l.Text == farm.Label).GetParent<Node3D>().GlobalPosition;
            Vector3 home = Game.Find<Label3D>(View).Single(l => l.Text.StartsWith("Home")).GetParent<Node3D>().GlobalPosition;
            // The caravan rides just above the surface, at 95 + 0.15 × 2.262 ≈ 95.34, checked to 2
            // decimals.
            Assert.Equal(Radius + 0.15f * Mk, at.Length(), 2);
            // The clamp keeps Acos defined when rounding pushes the dot product slightly past ±1.
            float Angle(Vector3 a, Vector3 b) => Mathf.Acos(Mathf.Clamp(a.Normalized().Dot(b.Normalized()), -1f, 1f));
            Assert.Equal(Angle(at, home), Angle(at, dest), 2);
            // Equal angles to both ends, with the home-to-destination angle twice either one,
            // place it at the great-circle midpoint.
            Assert.Equal(Angle(home, dest), Angle(at, home) * 2f, 2);
            WorldMap3DUI.Close();
        }

        [Fact]
        public void FloraIsScatteredFromTheControlMapAndUHidesIt()
        {
            Game.Reset();
            WorldMap3DUI.Open();
            // Both counts must be positive integers without leading zeros.
            Assert.Matches(@"^[1-9]\d* groups, [1-9]\d* instances$", GlobeScatter.Status);
            // Built visible; the first tick hides the base layer while the camera is this far out.
            var flora = Game.Find<MultiMeshInstance3D>(View).Where(m => m.Visible).ToList();
            Assert.NotEmpty(flora);
            Game.Tap(Key.U);
            Assert.All(flora, m => Assert.False(m.Visible));
            Assert.Equal("off (flora hidden)", GlobeScatter.GrassStatus);
            // Only the U toggle brings hidden flora back; the zoom flag alone does not.
            GlobeScatter.SetDetailVisible(true);   // zoomed in: flora that is off stays hidden
            Assert.All(flora, m => Assert.False(m.Visible));
            Game.Tap(Key.U);
            GlobeScatter.SetDetailVisible(true);
            Assert.Contains(flora, m => m.Visible);
            WorldMap3DUI.Close();
        }

        [Fact]
        public void PlanetPixelsArePregeneratedInTheBackground()
        {
            Game.Start();
            var field = typeof(WorldMap3DUI).GetField("_planetPixels", BindingFlags.NonPublic | BindingFlags.Static);
            byte[] pixels = null;
            // Polls up to 300 times at 50 ms each, so the background work gets about 15 seconds to
            // finish.
            for (int i = 0; i < 300 && (pixels = (byte[])field.GetValue(null)) == null; i++) Thread.Sleep(50);
            // 2048 × 1024 pixels at 3 bytes each is 6,291,456 bytes.
            Assert.Equal(2048 * 1024 * 3, pixels.Length);
            int sea = 0, land = 0;
            // A pixel counts as sea when its third byte exceeds its first by more than 40,
            // otherwise as land when its second exceeds its third by more than 20.
            for (int i = 0; i < pixels.Length; i += 3)
                if (pixels[i + 2] > pixels[i] + 40) sea++;
                else if (pixels[i + 1] > pixels[i + 2] + 20) land++;
            // Length / 30 is 209,715, which is 10% of the 2,097,152 pixels; length / 60 is
            // 104,857, which is 5%.
            Assert.True(sea > pixels.Length / 30 && land > pixels.Length / 60, $"sea {sea} land {land}");
        }

        [Fact]
        public void DevKeysCycleTheDebugViewHudBakeDiagPagesAndDump()
        {
            Game.Reset();
            WorldMap3DUI.Open();
            var canvas = Canvas("AshWorldMap3DCanvas");
            var planet = (ShaderMaterial)Game.Find<MeshInstance3D>(View).Single(m => m.Name == "Planet").MaterialOverride;
            Game.Tap(Key.V);
            // Tapping V once switches the planet shader to debug mode 1.
            Assert.Equal(1f, (float)planet.GetShaderParameter("debug_mode"));

            int panels = Game.Find<Panel>(canvas).Count(p => p.Visible);
            Game.Tap(Key.I);
            Assert.Equal(panels + 1, Game.Find<Panel>(canvas).Count(p => p.Visible));

            Game.Tap(Key.O);
            // O starts a bake; three more ticks let it run before its status is checked.
            Game.Tick(3);
            Assert.DoesNotContain("fail", GlobeBake.Status);
            Assert.True(GlobeBake.Active);

            Game.Tap(Key.Z);
            Assert.StartsWith("WORLDMAP DIAGNOSTICS    page 1/13", Label(canvas, "WORLDMAP").Text);
            Game.Tap(Key.Z);
            // Splitting on double spaces and rebuilding means the status must have exactly two
            // parts, the first being "channel [1/9]".
            Assert.Equal("channel [1/9]  " + GlobeDiag.Status.Split("  ")[1], GlobeDiag.Status);
            Assert.DoesNotContain("FAILED", Label(canvas, "WORLDMAP").Text);

            string temp = Path.GetTempPath();
            // Screenshots go to the system temp folder, so counting before and after shows whether
            // Period wrote exactly one.
            int shots = Directory.GetFiles(temp, "ashworldmap_shot_*.png").Length;
            Game.Tap(Key.Period);
            Assert.Equal(shots + 1, Directory.GetFiles(temp, "ashworldmap_shot_*.png").Length);
            WorldMap3DUI.Close();
        }

        [Fact]
        public void FlatMapIsADevViewBesideTheGlobe()
        {
            Game.Reset();
            WorldMap.LoadSettlements();
            Discover("FarmA");
            Game.Command("Open / close the flat map");
            Assert.True(WorldMapUI.IsOpen);
            var canvas = Canvas("AshWorldMapCanvas");
            // Flat-map pins are buttons whose tooltip is the label followed by the status in
            // brackets.
            var pin = Game.Find<Button>(canvas).Single(b => b.TooltipText == "Greenbrook Village [New]");
            var content = pin.GetParent<Control>();
            Vector2 at = content.Position;
            Game.Key(Key.W, true);
            Game.Tick();
            Game.Key(Key.W, false);
            // One tick with W held shifts the pins' container down by 22 pixels.
            Assert.Equal(at.Y + 22f, content.Position.Y, 3);
            pin.EmitSignal(BaseButton.SignalName.Pressed);
            Assert.Equal("Greenbrook Village", Label(canvas, "Greenbrook").Text);

            // M opens the globe and closes the flat map; the command does the reverse, and a
            // second command closes the flat map.
            Game.Tap(Key.M);
            Assert.True(WorldMap3DUI.IsOpen);
            Assert.False(WorldMapUI.IsOpen);
            Game.Command("Open / close the flat map");
            Assert.True(WorldMapUI.IsOpen);
            Assert.False(WorldMap3DUI.IsOpen);
            Game.Command("Open / close the flat map");
            Assert.False(WorldMapUI.IsOpen);
        }
    }
}
