// Stand-in for the game (Ascent.*): the members the mod calls and the hooks its host patches, in
// their plainest form, holding plain state. No game logic beyond what those members say.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Ascent.Maps;

namespace Ascent.Engine
{
    public static class GameRoot
    {
        public static Node MainNode { get; set; }
    }
}

namespace Ascent.Worlds
{
    public class WorldTime
    {
        public int CurrentDay { get; set; }
    }

    public class World
    {
        public static World Active { get; set; }
        public WorldTime Time { get; } = new WorldTime();
        public ExpeditionManager ExpeditionManager { get; } = new ExpeditionManager();
        public long Ticks { get; private set; }

        /// <summary>One game tick.</summary>
        public void Tick() => Ticks++;

        /// <summary>Writes the game's own state (the day and the destinations) to path.</summary>
        public void Save(string path)
        {
            var lines = new List<string> { Time.CurrentDay.ToString() };
            lines.AddRange(ExpeditionManager.AvailableDestinations.Select(d => d.Dec.DecName));
            File.WriteAllLines(path, lines);
        }

        public void Load(string path)
        {
            var lines = File.ReadAllLines(path);
            Time.CurrentDay = int.Parse(lines[0]);
            ExpeditionManager.AvailableDestinations.Clear();
            ExpeditionManager.Current = null;
            foreach (var name in lines.Skip(1))
            {
                var dec = global::Dec.Database<DestinationDec>.List.FirstOrDefault(d => d.DecName == name);
                if (dec != null) ExpeditionManager.AvailableDestinations.Add(new Destination(dec));
            }
        }
    }
}

namespace Ascent.Maps
{
    public class Destination
    {
        public Destination(DestinationDec dec) { Dec = dec; }
        public DestinationDec Dec { get; }
        public string Label => Dec.Label;
        public string Description => Dec.Description;
        /// <summary>In days.</summary>
        public float TravelDistance => Dec.TravelDistance;
    }

    public class Expedition
    {
        public enum ExpeditionState { Preparing, Outbound, AtDestination, Exploring, Returning, Finished }

        public ExpeditionState State { get; set; }
        public Destination Destination { get; set; }
        /// <summary>Seconds left in the current leg.</summary>
        public double RemainingTime { get; set; }
    }

    public class ExpeditionManager
    {
        public Expedition Current { get; set; }
        public List<Destination> AvailableDestinations { get; } = new List<Destination>();

        public Destination AddDestination(DestinationDec dec)
        {
            var d = new Destination(dec);
            AvailableDestinations.Add(d);
            return d;
        }

        public void StartExpedition(Destination destination)
        {
            Current = new Expedition
            {
                State = Expedition.ExpeditionState.Outbound,
                Destination = destination,
                RemainingTime = destination.TravelDistance * 86400.0,
            };
        }
    }

    /// <summary>The colony camera.</summary>
    public static class CameraManager
    {
        public static Node3D Target { get; set; } = new Node3D();

        public static void OverridePositionAndRotation(Vector3 position, Vector3? rotation, float? zoom, bool instant)
        {
            Target.Position = position;
            if (rotation.HasValue) Target.Rotation = rotation.Value;
        }
    }
}

namespace Ascent.UI
{
    public partial class GameUI : Control
    {
        public static GameUI Instance { get; set; }
    }

    /// <summary>The menu bar: "Menu Panel" holding the "Container" button row.</summary>
    public partial class MenuBar : PanelContainer
    {
        public static MenuBar Create()
        {
            var bar = new MenuBar { Name = "Menu Panel" };
            bar.AddChild(new HBoxContainer { Name = "Container" });
            GameUI.Instance?.AddChild(bar);
            return bar;
        }
    }

    public static class WidgetMaker
    {
        public enum ButtonSize { Small, Large }

        public static Button MakeButtonSquare(string name, Texture2D icon, Container parent, Action onPressed, ButtonSize size = ButtonSize.Small)
        {
            int side = size == ButtonSize.Large ? 64 : 40;
            var btn = new Button { Name = name, Icon = icon, CustomMinimumSize = new Vector2(side, side) };
            btn.Pressed += onPressed;
            parent.AddChild(btn);
            return btn;
        }
    }

    public partial class ExpeditionMenu : Control
    {
        public Destination SelectedDestination { get; private set; }

        /// <summary>Opens the stock destination menu under the game's UI.</summary>
        public static void Open()
        {
            Node parent = (Node)GameUI.Instance ?? Engine.GameRoot.MainNode;
            if (parent.GetChildren().OfType<ExpeditionMenu>().Any()) return;
            parent.AddChild(new ExpeditionMenu { Name = "ExpeditionMenu" });
        }

        private void ChangeDestination(Destination destination) => SelectedDestination = destination;
    }

    /// <summary>The game's command menu; dev-only commands show in a developer session only.</summary>
    public static class CommandMenu
    {
        public sealed class Command
        {
            public string Category, Label;
            public Action Action;
            public bool DevOnly;
        }

        public static readonly List<Command> Commands = new List<Command>();

        public static void Add(string category, string label, Action action, bool devOnly) =>
            Commands.Add(new Command { Category = category, Label = label, Action = action, DevOnly = devOnly });
    }
}

namespace Ascent.Entities
{
    public abstract class RendererProps { }

    public class MeshRendererProps : RendererProps
    {
        public Mesh Mesh { get; set; }
        public Material Material { get; set; }
    }

    public class PlantRendererProps : MeshRendererProps
    {
        public Mesh LeafMesh { get; set; }
        public Material LeafMaterial { get; set; }
    }

    public class AtlasRendererProps : RendererProps
    {
        public Material Material { get; set; }
        public List<PackedScene> MeshesNoAdjacent { get; set; }
        public List<PackedScene> MeshesOneAdjacent { get; set; }
        public List<PackedScene> MeshesTwoAdjacentStraight { get; set; }
        public List<PackedScene> MeshesTwoAdjacentCorner { get; set; }
        public List<PackedScene> MeshesThreeAdjacentTPiece { get; set; }
        public List<PackedScene> MeshesFourAdjacentCross { get; set; }
    }

    public class PlantDec : global::Dec.Dec
    {
        public RendererProps Renderer { get; set; }
    }

    public class RockDec : global::Dec.Dec
    {
        public RendererProps Renderer { get; set; }
    }
}
