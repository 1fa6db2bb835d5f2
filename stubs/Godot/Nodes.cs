// Stand-in for the Godot engine's C# API (GodotSharp 4.4): the node tree, 3D nodes, camera and viewports, with only the members this mod, the game stand-in and the example host call; no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot
{
    public class Node : GodotObject
    {
        public new class SignalName : GodotObject.SignalName { }
        public enum InternalMode : long { Disabled, Front, Back }
        private static long _serial;
        private List<Node> _children = new List<Node>();
        private Node _parent;
        private InternalMode _internal;
        private StringName _name = new StringName();

        public Node() { }

        /// <summary>Must be an ancestor (or null); a packed scene keeps the nodes its root owns.</summary>
        public Node Owner
        {
            get => _owner;
            set
            {
                bool ancestor = false;
                for (Node p = _parent; p != null && !ancestor; p = p._parent) ancestor = p == value;
                if (value == null || ancestor) _owner = value;
                else GD.PushError($"Owner: '{value._name}' is not an ancestor of '{_name}'.");
            }
        }
        private Node _owner;

        public StringName Name
        {
            get => _name;
            set { _name = value ?? new StringName(); if (_parent != null) _name = _parent.UniqueName(this, _name, false); }
        }

        private StringName UniqueName(Node child, string name, bool readable)
        {
            bool Taken(string n) => _children.Any(c => c != child && c._name.ToString() == n);
            if (name.Length > 0 && !Taken(name)) return name;
            string baseName = name.Length > 0 ? name : child.GetType().Name;
            if (!readable) return "@" + baseName + "@" + System.Threading.Interlocked.Increment(ref _serial);
            string stem = baseName.TrimEnd("0123456789".ToCharArray());
            int n = stem.Length < baseName.Length ? int.Parse(baseName.Substring(stem.Length)) : 1;
            if (stem.Length == 0) stem = baseName;
            while (Taken(stem + (++n))) { }
            return stem + n;
        }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || node == this || !IsInstanceValid(node) || !IsInstanceValid(this))
            { GD.PushError("AddChild: invalid child node."); return; }
            if (node._parent != null)
            { GD.PushError($"AddChild: '{node._name}' already has a parent '{node._parent._name}'."); return; }
            for (Node p = this; p != null; p = p._parent)
                if (p == node) { GD.PushError("AddChild: a node cannot be added under itself."); return; }
            node._internal = @internal;
            node._name = UniqueName(node, node._name, forceReadableName);
            if (@internal == InternalMode.Front) _children.Insert(_children.Count(c => c._internal == InternalMode.Front), node);
            else if (@internal == InternalMode.Back) _children.Add(node);
            else _children.Insert(_children.Count - _children.Count(c => c._internal == InternalMode.Back), node);
            node._parent = this;
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) { GD.PushError("RemoveChild: not a child of this node."); return; }
            _children.Remove(node);
            node._parent = null;
            node._internal = InternalMode.Disabled;
            node.DropForeignOwners();
        }

        private List<Node> Kids(bool includeInternal) => includeInternal ? _children : _children.Where(c => c._internal == InternalMode.Disabled).ToList();
        public Collections.Array<Node> GetChildren(bool includeInternal = false) => new Collections.Array<Node>(Kids(includeInternal));
        public int GetChildCount(bool includeInternal = false) => Kids(includeInternal).Count;
        public Node GetChild(int idx, bool includeInternal = false)
        {
            List<Node> k = Kids(includeInternal);
            if (idx < 0) idx += k.Count;
            return idx >= 0 && idx < k.Count ? k[idx] : null;
        }
        public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
        public Node GetParent() => _parent;
        public T GetParent<T>() where T : class => (T)(object)_parent;

        /// <summary>Depth first; the name may use * and ? wildcards; with owned, only nodes that have an Owner (and their subtrees).</summary>
        public Node FindChild(string pattern, bool recursive = true, bool owned = true) => string.IsNullOrEmpty(pattern) ? null :
            Find(new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.Singleline), recursive, owned);
        private Node Find(Regex re, bool recursive, bool owned)
        {
            foreach (Node c in _children)
            {
                if (owned && c._owner == null) continue;
                if (re.IsMatch(c._name.ToString())) return c;
                Node r = recursive ? c.Find(re, true, owned) : null;
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>The nearest Viewport among this node and its ancestors; else the stand-in's root viewport (1920×1080).</summary>
        public Viewport GetViewport()
        {
            for (Node n = this; n != null; n = n._parent) if (n is Viewport v) return v;
            // Godot's GetViewport gives null for a node that is outside the scene tree, but this
            // stub falls back to its root viewport and so never gives null.
            return Viewport.Root;
        }

        /// <summary>Frees the node at the stand-in's frame end (Engine.EndFrame).</summary>
        public void QueueFree() { if (IsInstanceValid(this) && !_queued) { _queued = true; Engine.FreeQueue.Add(this); } }
        public bool IsQueuedForDeletion() => _queued;
        private bool _queued;

        // After leaving its parent, owners that are no longer ancestors are cleared.
        private void DropForeignOwners()
        {
            bool ok = false;
            for (Node p = _parent; p != null && !ok; p = p._parent) ok = p == _owner;
            if (!ok) _owner = null;
            foreach (Node c in _children) c.DropForeignOwners();
        }

        /// <summary>A copy of this node and its (non-internal) children; with owner, only the children it owns, owned by the copy.</summary>
        public Node Duplicate(int flags = 15) => Copy(null, null);
        internal Node Copy(Node packRoot, Node newRoot)
        {
            var n = (Node)MemberwiseClone();
            n._children = new List<Node>();
            n._parent = null;
            n._owner = null;
            n._queued = false;
            n.AfterCopy();
            foreach (Node c in _children)
            {
                if (c._internal != InternalMode.Disabled || (packRoot != null && c._owner != packRoot)) continue;
                Node cc = c.Copy(packRoot, newRoot ?? n);
                n._children.Add(cc);
                cc._parent = n;
                if (packRoot != null) cc._owner = newRoot ?? n;
            }
            return n;
        }
        internal virtual void AfterCopy() { }

        internal override void OnFree()
        {
            _parent?.RemoveChild(this);
            foreach (Node c in _children) { c._parent = null; c.Free(); }
            _children.Clear();
        }
    }

    public class Node3D : Node
    {
        private Transform3D _transform = Transform3D.Identity;
        public Node3D() { }
        public bool Visible { get; set; } = true;
        public Transform3D Transform { get => _transform; set => _transform = value; }
        public Basis Basis { get => _transform.Basis; set => _transform.Basis = value; }
        public Vector3 Position { get => _transform.Origin; set => _transform.Origin = value; }
        public Vector3 Rotation
        {
            get => _transform.Basis.GetEuler();
            set => _transform.Basis = Basis.FromEuler(value) * Basis.FromScale(Scale);
        }
        public Vector3 Scale
        {
            get => _transform.Basis.Scale;
            set => _transform.Basis = Basis.FromEuler(Rotation) * Basis.FromScale(value);
        }
        private Transform3D ParentGlobal => GetParent() is Node3D p ? p.GlobalTransform : Transform3D.Identity;
        public Transform3D GlobalTransform
        {
            get => ParentGlobal * _transform;
            set => _transform = ParentGlobal.AffineInverse() * value;
        }
        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set { Transform3D g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
        }
        public bool IsVisibleInTree() => Visible && (GetParent() is not Node3D p || p.IsVisibleInTree());

        public void LookAt(Vector3 target, Vector3? up) => LookAt(target, up, false);
        public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            Vector3 scale = Scale;
            GlobalTransform = GlobalTransform.LookingAt(target, up, useModelFront);
            Scale = scale;
        }
        public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up) => LookAtFromPosition(position, target, up, false);
        public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            GlobalPosition = position;
            LookAt(target, up, useModelFront);
        }
    }

    public class GeometryInstance3D : Node3D
    {
        public Material MaterialOverride { get; set; }
        public float ExtraCullMargin { get; set; }
    }

    public class MeshInstance3D : GeometryInstance3D
    {
        private Dictionary<int, Material> _overrides = new Dictionary<int, Material>();
        internal override void AfterCopy() => _overrides = new Dictionary<int, Material>(_overrides);
        public MeshInstance3D() { }
        public Mesh Mesh { get; set; }
        public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrides[surface] = material;
        public Material GetSurfaceOverrideMaterial(int surface) => _overrides.TryGetValue(surface, out var m) ? m : null;
    }

    public class MultiMeshInstance3D : GeometryInstance3D
    {
        public MultiMeshInstance3D() { }
        public MultiMesh Multimesh { get; set; }
    }

    public class Label3D : GeometryInstance3D
    {
        public Label3D() { }
        public string Text { get; set; } = "";
        public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
        public int FontSize { get; set; } = 32;
        public int OutlineSize { get; set; } = 12;
        public float PixelSize { get; set; } = 0.005f;
        public Color Modulate { get; set; } = Colors.White;
    }

    /// <summary>Projects from its global transform, vertical fov (degrees) or size, and its viewport's size; -Z is forward.</summary>
    public class Camera3D : Node3D
    {
        public enum ProjectionType : long { Perspective, Orthogonal, Frustum }
        public Camera3D() { }
        public bool Current { get; set; }
        public float Fov { get; set; } = 75f;
        public float Size { get; set; } = 1f;
        public float Near { get; set; } = 0.05f;
        public float Far { get; set; } = 4000f;
        public ProjectionType Projection { get; set; }

        private Transform3D Cam { get { Transform3D t = GlobalTransform; t.Basis = t.Basis.Orthonormalized(); return t; } }
        // Half extents of the view at depth 1 (perspective) or of the view volume (orthogonal).
        private Vector2 Half
        {
            get
            {
                Vector2 vp = GetViewport().GetVisibleRect().Size;
                float aspect = vp.Y > 0 ? vp.X / vp.Y : 1f;
                // Frustum projection takes the perspective branch here and in the ray methods, so
                // only Fov is used; in Godot a frustum camera is shaped by Size and its frustum
                // offset instead.
                float h = Projection == ProjectionType.Orthogonal ? Size * 0.5f : MathF.Tan(Mathf.DegToRad(Fov) * 0.5f);
                return new Vector2(h * aspect, h);
            }
        }
        private Vector2 Ndc(Vector2 p)
        {
            Vector2 vp = GetViewport().GetVisibleRect().Size;
            return new Vector2(p.X / vp.X * 2f - 1f, 1f - p.Y / vp.Y * 2f);
        }

        public Vector3 ProjectRayOrigin(Vector2 screenPoint)
        {
            if (Projection != ProjectionType.Orthogonal) return Cam.Origin;
            Vector2 n = Ndc(screenPoint), h = Half;
            return Cam * new Vector3(n.X * h.X, n.Y * h.Y, -Near);
        }

        public Vector3 ProjectRayNormal(Vector2 screenPoint)
        {
            if (Projection == ProjectionType.Orthogonal) return -Cam.Basis.Z;
            Vector2 n = Ndc(screenPoint), h = Half;
            return (Cam.Basis * new Vector3(n.X * h.X, n.Y * h.Y, -1f)).Normalized();
        }

        public Vector2 UnprojectPosition(Vector3 worldPoint)
        {
            Vector3 l = Cam.AffineInverse() * worldPoint;
            Vector2 h = Half, vp = GetViewport().GetVisibleRect().Size;
            float d = Projection == ProjectionType.Orthogonal ? 1f : -l.Z;
            var n = new Vector2(l.X / (d * h.X), l.Y / (d * h.Y));
            return new Vector2((n.X + 1f) * 0.5f * vp.X, (1f - n.Y) * 0.5f * vp.Y);
        }

        public bool IsPositionBehind(Vector3 worldPoint) => (-Cam.Basis.Z).Dot(worldPoint - Cam.Origin) < Near;
    }

    public class Environment : Resource
    {
        public enum BGMode : long { ClearColor, Color, Sky, Canvas, Keep, CameraFeed, Max }
        public enum GlowBlendModeEnum : long { Additive, Screen, Softlight, Replace, Mix }
        public Environment() { }
        public BGMode BackgroundMode { get; set; }
        public Color BackgroundColor { get; set; } = new Color(0, 0, 0);
        public bool AdjustmentEnabled { get; set; }
        public bool GlowEnabled { get; set; }
        public GlowBlendModeEnum GlowBlendMode { get; set; } = GlowBlendModeEnum.Softlight;
        public float GlowBloom { get; set; }
        public float GlowHdrThreshold { get; set; } = 1f;
        public float GlowIntensity { get; set; } = 0.8f;
        public float GlowStrength { get; set; } = 1f;
    }

    public class WorldEnvironment : Node
    {
        public WorldEnvironment() { }
        public Environment Environment { get; set; }
    }

    /// <summary>A render target. No renderer: its texture reads back blank.</summary>
    public class Viewport : Node
    {
        public enum Msaa : long { Disabled, Msaa2X, Msaa4X, Msaa8X, Max }
        internal static readonly Viewport Root = new Viewport { Name = "root" };
        private ViewportTexture _texture;
        private Rid _rid = Rid.Make();
        internal override void AfterCopy() { _rid = Rid.Make(); _texture = null; Focus = null; }
        internal Control Focus;
        internal Viewport() { }

        internal virtual Vector2I PixelSize => new Vector2I(1920, 1080);
        public Msaa Msaa3D { get; set; }
        public bool OwnWorld3D { get; set; }
        public bool TransparentBg { get; set; }
        public Rect2 GetVisibleRect() { Vector2I s = PixelSize; return new Rect2(0, 0, s.X, s.Y); }
        public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);
        public Rid GetViewportRid() => _rid;
        public Control GuiGetFocusOwner() => IsInstanceValid(Focus) && Focus.GetViewport() == this ? Focus : null;
    }

    public class SubViewport : Viewport
    {
        public enum UpdateMode : long { Disabled, Once, WhenVisible, WhenParentVisible, Always }
        public SubViewport() { }
        private Vector2I _size = new Vector2I(512, 512);
        /// <summary>Follows the parent SubViewportContainer's size while its Stretch is on.</summary>
        public Vector2I Size { get => GetParent() is SubViewportContainer { Stretch: true } c ? (Vector2I)c.Size : _size; set => _size = value; }
        public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
        internal override Vector2I PixelSize => Size;
    }

    public class CanvasLayer : Node
    {
        public CanvasLayer() { }
        public int Layer { get; set; } = 1;
        public bool Visible { get; set; } = true;
    }
}
