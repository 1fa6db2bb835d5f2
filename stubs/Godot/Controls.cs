// Stand-in for the Godot engine's C# API (GodotSharp 4.4): canvas items and GUI controls, with only the members this mod, the game stand-in and the example host call; no renderer and no layout.
using System.Collections.Generic;

namespace Godot
{
    public enum VerticalAlignment : long { Top, Center, Bottom, Fill }

    public class TextServer : GodotObject
    {
        public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
        internal TextServer() { }
    }

    public class CanvasItem : Node
    {
        public new class SignalName : Node.SignalName { }
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;
        /// <summary>
        /// Only CanvasItem parents are checked, and whether the item is in a scene tree is ignored,
        /// so a parentless item with Visible set answers true; Godot answers false for an item
        /// outside the tree.
        /// </summary>
        public bool IsVisibleInTree() => Visible && (GetParent() is not CanvasItem p || p.IsVisibleInTree());

        /// <summary>The last mouse position the stand-in saw (Input.ParseInputEvent or a GuiInput signal), relative to this item.</summary>
        public Vector2 GetLocalMousePosition() => Input.MousePosition - GlobalOffset();
        /// <summary>
        /// Adds up the Positions of this Control and its Control ancestors and ignores Scale,
        /// rotation and any non-Control parent. GetLocalMousePosition therefore differs from
        /// Godot's, which maps the mouse through the full global transform.
        /// </summary>
        internal Vector2 GlobalOffset()
        {
            Vector2 p = Vector2.Zero;
            for (Node n = this; n is Control c; n = n.GetParent()) p += c.Position;
            return p;
        }
    }

    /// <summary>Keeps its properties; Size follows the parent (or viewport) while a full-rect anchor preset is in effect.
    /// EmitSignal(SignalName.GuiInput, event) raises GuiInput.</summary>
    public class Control : CanvasItem
    {
        public new class SignalName : CanvasItem.SignalName
        {
            public static readonly StringName GuiInput = "gui_input";
        }
        public enum LayoutPreset : long
        {
            TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center,
            LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect,
        }
        public enum MouseFilterEnum : long { Stop, Pass, Ignore }
        public delegate void GuiInputEventHandler(InputEvent @event);

        private Dictionary<string, int> _fontSizes = new Dictionary<string, int>();
        private Dictionary<string, StyleBox> _styleboxes = new Dictionary<string, StyleBox>();
        internal override void AfterCopy() { _fontSizes = new(_fontSizes); _styleboxes = new(_styleboxes); }
        private Vector2 _position, _size;
        private bool _fullRect;

        public Control() { }
        public event GuiInputEventHandler GuiInput;

        /// <summary>
        /// Setting Position or Size ends the full-rect state, so Size stops following the parent.
        /// In Godot the anchors stay, and the size keeps following the parent.
        /// </summary>
        public Vector2 Position { get => _fullRect ? Vector2.Zero : _position; set { _position = value; _fullRect = false; } }
        public Vector2 Size
        {
            get
            {
                Vector2 s = _fullRect ? (GetParent() is Control p ? p.Size : GetViewport().GetVisibleRect().Size) : _size;
                return new Vector2(System.Math.Max(s.X, CustomMinimumSize.X), System.Math.Max(s.Y, CustomMinimumSize.Y));
            }
            set { _size = value; _fullRect = false; }
        }
        public Vector2 Scale { get; set; } = Vector2.One;
        public Vector2 CustomMinimumSize { get; set; }
        public bool ClipContents { get; set; }
        public string TooltipText { get; set; } = "";
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;

        /// <summary>
        /// Presets other than FullRect change nothing here, and neither does FullRect with
        /// keepOffsets true. Godot sets the anchors for every preset.
        /// </summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            if (preset == LayoutPreset.FullRect && !keepOffsets) _fullRect = true;
        }

        public void AddThemeFontSizeOverride(StringName name, int fontSize) => _fontSizes[name] = fontSize;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxes[name] = stylebox;
        public bool HasThemeFontSizeOverride(StringName name) => _fontSizes.ContainsKey(name);
        public bool HasThemeStyleboxOverride(StringName name) => _styleboxes.ContainsKey(name);
        /// <summary>
        /// themeType and any Theme are ignored, so with no override the font size is 16 and the
        /// stylebox is null. Godot looks these up in the theme chain instead.
        /// </summary>
        public int GetThemeFontSize(StringName name, StringName themeType = null) => _fontSizes.TryGetValue(name, out int s) ? s : 16;
        public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => _styleboxes.TryGetValue(name, out var b) ? b : null;

        /// <summary>Makes this control its viewport's focus owner (see Viewport.GuiGetFocusOwner).</summary>
        public void GrabFocus()
        {
            Viewport vp = GetViewport();
            vp.Focus = this;
        }
        public void ReleaseFocus()
        {
            Viewport vp = GetViewport();
            if (vp.Focus == this) vp.Focus = null;
        }
        public bool HasFocus() => GetViewport().Focus == this;

        internal override bool RaiseSignal(string name, Variant[] args)
        {
            if (name == SignalName.GuiInput)
            {
                var ev = args.Length > 0 ? args[0].Obj as InputEvent : null;
                if (ev is InputEventMouse m) Input.MousePosition = GlobalOffset() + m.Position;
                GuiInput?.Invoke(ev);
                return true;
            }
            return base.RaiseSignal(name, args);
        }
    }

    public class BaseButton : Control
    {
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed";
        }
        public event System.Action Pressed;
        public bool Disabled { get; set; }

        internal override bool RaiseSignal(string name, Variant[] args)
        {
            if (name != SignalName.Pressed) return base.RaiseSignal(name, args);
            Pressed?.Invoke();
            return true;
        }
    }

    public class Button : BaseButton
    {
        public Button() { }
        public string Text { get; set; } = "";
        public Texture2D Icon { get; set; }
    }

    public class Label : Control
    {
        public Label() { }
        public string Text { get; set; } = "";
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }

    public class LineEdit : Control
    {
        public LineEdit() { }
        public string Text { get; set; } = "";
    }

    public class TextEdit : Control
    {
        public TextEdit() { }
        public string Text { get; set; } = "";
    }

    public class ColorRect : Control
    {
        public ColorRect() { }
        public Color Color { get; set; } = Colors.White;
    }

    public class Panel : Control
    {
        public Panel() { }
    }

    public class Container : Control
    {
        public Container() { }
    }

    public class BoxContainer : Container
    {
        public BoxContainer() { }
    }

    public class HBoxContainer : BoxContainer
    {
        public HBoxContainer() { }
    }

    public class PanelContainer : Container
    {
        public PanelContainer() { }
    }

    public class SubViewportContainer : Container
    {
        public SubViewportContainer() { }
        public bool Stretch { get; set; }
    }

    public class StyleBox : Resource
    {
    }

    public class StyleBoxFlat : StyleBox
    {
        public StyleBoxFlat() { }
        public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f);
        public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f);
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
    }
}
