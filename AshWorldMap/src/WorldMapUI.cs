/*
 * Builds a full-screen overlay of discovered locations on a new CanvasLayer under
 * GameRoot.MainNode. The overlay can be dragged, panned and zoomed, and it has a side panel that
 * describes the chosen location and offers to travel there. All state is static: Open builds the
 * widget tree and keeps references to it, while the input handler and PanTick move or scale the
 * content control within clamped bounds. Close frees the canvas, restores the camera position
 * saved by Open and clears the node references, so IsOpen and the handlers then see a closed map.
 * Travel closes the map, opens the expedition menu, and then preselects the destination through a
 * deferred call.
 */
using System;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshWorldMap;

internal static class WorldMapUI
{
    /// <summary>
    /// This is the pin size in pixels. Paint rounds every corner by Marker / 2 = 9, which makes
    /// each pin a circle.
    /// </summary>
    private const int Marker = 18;
    /// <summary>
    /// The content is Spread times the field size on each axis. For example, a 1488×1000 field
    /// gives 3571.2×2400 of content, so at zoom 1 only part of the map is visible at once.
    /// </summary>
    private const float Spread = 2.4f;
    private static float _zoom = 1f;
    private const float PanStep = 22f;
    /// <summary>
    /// Each wheel notch scales by 1.12 in or 1/1.12 out. MinZoom 0.6 × Spread 2.4 = 1.44, so even
    /// fully zoomed out the content stays larger than the field, and ClampPan's lower bound stays
    /// below its upper bound of 0.
    /// </summary>
    private const float MinZoom = 0.6f, MaxZoom = 3.0f, ZoomStep = 1.12f;

    private static CanvasLayer? _canvas;
    private static Control? _field, _content;
    private static Label? _infoTitle, _infoStatus, _infoDesc;
    private static Button? _travelBtn;
    private static MapNode? _selected;
    private static bool _dragging;
    private static Vector2 _contentSize, _fieldSize;

    /// <summary>
    /// Open captures the camera position here. Close restores it only if the capture succeeded.
    /// </summary>
    private static bool _camSaved;
    private static Vector3 _camPos;

    /// <summary>
    /// This also turns false if the canvas was freed some other way, because IsInstanceValid is
    /// checked as well as null.
    /// </summary>
    public static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);

    public static void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    public static void Open()
    {
        try
        {
            if (IsOpen) return;
            DevView.ShowOnly(DevView.V.Flat);
            Node? root = GameRoot.MainNode;
            if (root == null) { WorldMap.Log("map UI: GameRoot.MainNode is null — can't open"); return; }

            // The camera is read in its own try block so that a failure here only skips the
            // restore on Close, instead of aborting the whole open.
            try
            {
                _camPos = CameraManager.Target.Position;
                _camSaved = true;
            }
            catch { _camSaved = false; }

            // Godot draws higher canvas layers on top, so layer 128 places the map above
            // lower-numbered layers.
            _canvas = new CanvasLayer { Layer = 128, Name = "AshWorldMapCanvas" };
            root.AddChild(_canvas);

            Vector2 screen = root.GetViewport().GetVisibleRect().Size;
            // An opaque backdrop with MouseFilter Stop, so clicks on it are consumed and do not
            // reach the game underneath.
            var dim = new ColorRect
            {
                Color = new Color(0.06f, 0.07f, 0.09f, 1f),
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _canvas.AddChild(dim);

            // The info panel takes 26% of the screen width, capped at 360. On a 1920×1080 screen
            // that gives min(360, 499.2) = 360 and a field of 1920 − 360 − 72 = 1488 by 1080 − 80
            // = 1000. The 72 covers the left margin, the gap and the right margin at 24 each.
            float infoW = Math.Min(360f, screen.X * 0.26f);
            _fieldSize = new Vector2(screen.X - infoW - 72f, screen.Y - 56f - 24f);

            var heading = new Label { Text = "World Map", Position = new Vector2(24, 14) };
            heading.AddThemeFontSizeOverride("font_size", 26);
            dim.AddChild(heading);
            var hint = new Label { Text = "drag or WASD to pan · scroll to zoom", Position = new Vector2(184, 24) };
            hint.AddThemeFontSizeOverride("font_size", 12);
            hint.Modulate = new Color(1f, 1f, 1f, 0.5f);
            dim.AddChild(hint);
            var close = new Button { Text = "Close (M)", Size = new Vector2(120, 34), Position = new Vector2(screen.X - 120 - 24, 12) };
            close.Pressed += Close;
            dim.AddChild(close);

            // ClipContents hides the larger content outside the field. Stop lets the field receive
            // GuiInput for dragging and zooming.
            _field = new Panel
            {
                Position = new Vector2(24, 56),
                Size = _fieldSize,
                ClipContents = true,
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            _field.GuiInput += OnFieldInput;
            dim.AddChild(_field);

            _zoom = 1f;
            _contentSize = _fieldSize * Spread;
            // Ignore lets drags over empty content reach the field. The pin buttons are its
            // children and still receive their own clicks.
            _content = new Control
            {
                Size = _contentSize,
                Scale = Vector2.One,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // Centering gives a negative offset, for example (1488 − 3571.2) / 2 = −1041.6. That
            // value lies inside ClampPan's range, so the view starts in the middle of the map.
            _content.Position = (_fieldSize - _contentSize) / 2f;
            _field.AddChild(_content);

            var canvas = new ColorRect { Color = new Color(0.11f, 0.13f, 0.16f, 1f), Size = _contentSize, MouseFilter = Control.MouseFilterEnum.Ignore };
            _content.AddChild(canvas);

            // The pins are built once from this snapshot, so nodes that change afterwards only
            // show up the next time the map is opened.
            MapNode[] nodes = WorldMap.NodesSnapshot();
            foreach (MapNode n in nodes)
            {
                // Marker is subtracted before scaling, so a coordinate of 1 puts the pin's far
                // edge exactly on the content edge. For example, X = 0.5 gives (3571.2 − 18) × 0.5
                // = 1776.6.
                float px = n.X * (_contentSize.X - Marker);
                float py = n.Y * (_contentSize.Y - Marker);

                var pin = new Button
                {
                    Size = new Vector2(Marker, Marker),
                    Position = new Vector2(px, py),
                    TooltipText = $"{n.Label} [{n.Status}]",
                };
                Paint(pin, StatusColor(n.Status));
                // Each foreach iteration has its own n, so every pin selects its own node.
                pin.Pressed += () => Select(n);
                _content.AddChild(pin);

                var label = new Label
                {
                    Text = n.Label ?? "",
                    Position = new Vector2(px - 12, py + Marker),
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                label.AddThemeFontSizeOverride("font_size", 11);
                _content.AddChild(label);
            }

            var info = new Panel { Position = new Vector2(screen.X - infoW - 24, 56), Size = new Vector2(infoW, _fieldSize.Y) };
            dim.AddChild(info);

            _infoTitle = new Label { Text = nodes.Length == 0 ? "No locations discovered yet" : "Select a location", Position = new Vector2(14, 14), Size = new Vector2(infoW - 28, 30) };
            _infoTitle.AddThemeFontSizeOverride("font_size", 20);
            info.AddChild(_infoTitle);
            _infoStatus = new Label { Position = new Vector2(14, 50), Size = new Vector2(infoW - 28, 22) };
            info.AddChild(_infoStatus);
            // The description's height leaves room below it for the travel button, which sits 52
            // pixels above the panel bottom.
            _infoDesc = new Label { Position = new Vector2(14, 80), Size = new Vector2(infoW - 28, _fieldSize.Y - 150), AutowrapMode = TextServer.AutowrapMode.WordSmart, VerticalAlignment = VerticalAlignment.Top };
            info.AddChild(_infoDesc);
            _travelBtn = new Button { Text = "Travel here", Position = new Vector2(14, _fieldSize.Y - 52), Size = new Vector2(infoW - 28, 38) };
            // The button stays disabled until Select picks a node.
            _travelBtn.Disabled = true;
            _travelBtn.Pressed += TravelSelected;
            info.AddChild(_travelBtn);

            _selected = null;
            _dragging = false;
            WorldMap.Log($"map UI opened ({nodes.Length} node(s)).");
        }
        catch (Exception ex)
        {
            WorldMap.Log("map UI open error: " + ex);
            // Close tears down whatever was partly built and restores the camera.
            Close();
        }
    }

    private static void OnFieldInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb)
        {
            // Pressing the left button starts a drag and releasing it stops one. Mouse motion
            // while the button is held pans by the motion's Relative delta.
            if (mb.ButtonIndex == MouseButton.Left) { _dragging = mb.Pressed; return; }
            // Zooming pivots on the cursor, so the map point under the mouse stays where it is.
            if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp) { ZoomAt(_field!.GetLocalMousePosition(), ZoomStep); return; }
            if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown) { ZoomAt(_field!.GetLocalMousePosition(), 1f / ZoomStep); return; }
        }
        else if (ev is InputEventMouseMotion mm && _dragging)
        {
            Pan(mm.Relative);
        }
    }

    /// <summary>
    /// Each call pans once per held key, so keyboard panning only happens while something keeps
    /// calling this.
    /// </summary>
    public static void PanTick()
    {
        if (!IsOpen) return;
        Vector2 step = Vector2.Zero;
        // W adds +Y, which moves the content down and shows more of the map's upper part. Holding
        // two keys combines them, for example (22, 22) for W+A.
        if (Input.IsPhysicalKeyPressed(Key.W)) step.Y += PanStep;
        if (Input.IsPhysicalKeyPressed(Key.S)) step.Y -= PanStep;
        if (Input.IsPhysicalKeyPressed(Key.A)) step.X += PanStep;
        if (Input.IsPhysicalKeyPressed(Key.D)) step.X -= PanStep;
        if (step != Vector2.Zero) Pan(step);
    }

    private static void Pan(Vector2 delta)
    {
        if (_content == null) return;
        _content.Position += delta;
        ClampPan();
    }

    /// <summary>
    /// Keeps the content point under the pivot fixed. With pivot (100,100), position (−1000,−500)
    /// and zoom going from 1 to 1.12, scene is (1100,600) and the new position is (100 − 1232, 100
    /// − 672) = (−1132, −572), which is then clamped.
    /// </summary>
    private static void ZoomAt(Vector2 pivot, float factor)
    {
        if (_content == null) return;
        float old = _zoom;
        float target = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // Returns early when the zoom is already at a clamp limit, so the position does not
        // change.
        if (Mathf.IsEqualApprox(target, old)) return;
        Vector2 scene = (pivot - _content.Position) / old;
        _zoom = target;
        _content.Scale = new Vector2(_zoom, _zoom);
        _content.Position = pivot - scene * _zoom;
        ClampPan();
    }

    /// <summary>
    /// Keeps the position between field − content × zoom and 0, so the content always covers the
    /// field. At zoom 1 in the example above, X stays within [−2083.2, 0].
    /// </summary>
    private static void ClampPan()
    {
        if (_content == null) return;
        Vector2 scaled = _contentSize * _zoom;
        Vector2 p = _content.Position;
        p.X = Mathf.Clamp(p.X, _fieldSize.X - scaled.X, 0f);
        p.Y = Mathf.Clamp(p.Y, _fieldSize.Y - scaled.Y, 0f);
        _content.Position = p;
    }

    private static void Select(MapNode n)
    {
        _selected = n;
        if (_infoTitle != null) _infoTitle.Text = n.Label ?? "(unknown)";
        if (_infoStatus != null) _infoStatus.Text = $"Status: {n.Status}";
        if (_infoDesc != null) _infoDesc.Text = n.Description ?? "";
        if (_travelBtn != null) _travelBtn.Disabled = false;
    }

    /// <summary>
    /// The selection is copied before Close, because Close sets _selected to null.
    /// </summary>
    private static void TravelSelected()
    {
        MapNode? n = _selected;
        Close();
        try
        {
            ExpeditionMenu.Open();
            // A node without DecName just opens the menu with nothing preselected.
            if (n?.DecName != null)
                Callable.From(() => PreselectDestination(n.DecName)).CallDeferred();
            WorldMap.Log("map UI: travel — opened expedition menu (picked '" + (n?.Label) + "').");
        }
        catch (Exception ex)
        {
            WorldMap.Log("map UI travel error: " + ex);
        }
    }

    private static void PreselectDestination(string decName)
    {
        try
        {
            ExpeditionMenu? menu = FindExpeditionMenu(GameRoot.MainNode);
            if (menu == null) { WorldMap.Log("preselect: expedition menu instance not found"); return; }

            // Finds the destination whose Dec has the same DecName. The result is null if there is
            // no active world, no manager or no list.
            Destination? d = World.Active?.ExpeditionManager?.AvailableDestinations?
                .FirstOrDefault(d => d?.Dec != null && d.Dec.DecName == decName);
            if (d == null) { WorldMap.Log("preselect: no available destination for '" + decName + "'"); return; }

            // ChangeDestination is a non-public instance method, so it is called through
            // reflection with the matching destination.
            MethodInfo? m = typeof(ExpeditionMenu).GetMethod("ChangeDestination", BindingFlags.Instance | BindingFlags.NonPublic);
            m?.Invoke(menu, new object[] { d });
            WorldMap.Log("preselect: destination set to '" + decName + "'.");
        }
        catch (Exception ex)
        {
            WorldMap.Log("preselect error: " + ex);
        }
    }

    /// <summary>
    /// Searches depth-first in pre-order and returns the first ExpeditionMenu it finds, checking
    /// root before its children in order.
    /// </summary>
    private static ExpeditionMenu? FindExpeditionMenu(Node? root)
    {
        if (root == null) return null;
        if (root is ExpeditionMenu em) return em;
        foreach (Node child in root.GetChildren())
        {
            ExpeditionMenu? f = FindExpeditionMenu(child);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>
    /// Each step has its own guard, so a failure in one step does not stop the rest. When nothing
    /// is open, this just resets the fields. IsOpen becomes false immediately, even though
    /// QueueFree only frees the canvas later.
    /// </summary>
    public static void Close()
    {
        try { if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree(); } catch { }
        try
        {
            if (_camSaved)
                CameraManager.OverridePositionAndRotation(_camPos, null, null, instant: false);
        }
        catch { }
        _camSaved = false;
        _dragging = false;
        _canvas = null; _content = null; _field = null;
        _selected = null;
        _infoDesc = null; _infoStatus = null; _infoTitle = null; _travelBtn = null;
    }

    /// <summary>
    /// Any status not listed here is drawn white.
    /// </summary>
    private static Color StatusColor(NodeStatus s) => s switch
    {
        NodeStatus.New => new Color(0.95f, 0.78f, 0.20f, 1),
        NodeStatus.Visited => new Color(0.55f, 0.60f, 0.68f, 1),
        NodeStatus.Depleted => new Color(0.45f, 0.30f, 0.28f, 1),
        _ => Colors.White,
    };

    /// <summary>
    /// One rounded style is used for all four button states, so a pin keeps the same look on hover,
    /// press and focus.
    /// </summary>
    private static void Paint(Button b, Color c)
    {
        var sb = new StyleBoxFlat
        {
            BgColor = c,
            CornerRadiusTopLeft = Marker / 2, CornerRadiusTopRight = Marker / 2,
            CornerRadiusBottomLeft = Marker / 2, CornerRadiusBottomRight = Marker / 2,
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            BorderColor = new Color(0, 0, 0, 0.6f),
        };
        b.AddThemeStyleboxOverride("normal", sb);
        b.AddThemeStyleboxOverride("hover", sb);
        b.AddThemeStyleboxOverride("pressed", sb);
        b.AddThemeStyleboxOverride("focus", sb);
    }
}
