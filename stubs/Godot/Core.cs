// Stand-in for the Godot engine's C# API (GodotSharp 4.4): objects, variants, collections and engine singletons, with only the members this mod, the game stand-in and the example host call; no renderer.
// Stand-in only (for the host's part): Engine.EndFrame() ends a frame (runs Callable.CallDeferred calls and frees
// QueueFree'd nodes); OS.DebugBuild sets what OS.IsDebugBuild() answers.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Godot
{
    public enum Error : long
    {
        Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound, FileBadDrive, FileBadPath,
        FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead, FileUnrecognized, FileCorrupt, FileMissingDependencies,
        FileEof, CantOpen, CantCreate, QueryFailed, AlreadyInUse, Locked, Timeout, CantConnect, CantResolve, ConnectionError,
        CantAcquireResource, CantFork, InvalidData, InvalidParameter, AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite,
        CompilationFailed, MethodNotFound, LinkFailed, ScriptFailed, CyclicLink, InvalidDeclaration, DuplicateSymbol, ParseError, Busy,
        Skip, Help, Bug, PrinterOnFire,
    }

    public class GodotObject : IDisposable
    {
        public class SignalName { }
        private bool _freed;

        /// <summary>Frees the object now; a Node also leaves its parent and frees its children.</summary>
        public void Free() { if (!_freed) { _freed = true; OnFree(); } }
        internal virtual void OnFree() { }
        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;
        /// <summary>
        /// Does nothing but suppress finalization, and the object stays valid. In GodotSharp,
        /// Dispose also releases the wrapper's native reference.
        /// </summary>
        public void Dispose() { GC.SuppressFinalize(this); }

        public Error EmitSignal(StringName signal, params Variant[] args) =>
            RaiseSignal(signal?.ToString() ?? "", args ?? System.Array.Empty<Variant>()) ? Error.Ok : Error.Unavailable;
        internal virtual bool RaiseSignal(string name, Variant[] args) => false;
    }

    public class Resource : GodotObject
    {
        public string ResourceName { get; set; } = "";
    }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _name;
        public StringName() { _name = ""; }
        public StringName(string name) { _name = name ?? ""; }
        public bool IsEmpty => _name.Length == 0;
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        public static implicit operator string(StringName from) => from?._name;
        public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public bool Equals(StringName other) => other is not null && other._name == _name;
        public override bool Equals(object obj) => obj is StringName s && Equals(s);
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
    }

    /// <summary>A value of one of Godot's variant types, held as the matching .NET value.</summary>
    public readonly struct Variant : IDisposable
    {
        public enum Type : long
        {
            Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4, Vector4I, Plane,
            Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object, Callable, Signal, Dictionary, Array,
            PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array, PackedFloat64Array, PackedStringArray,
            PackedVector2Array, PackedVector3Array, PackedColorArray, PackedVector4Array, Max,
        }

        private readonly object _obj;
        private readonly Type _type;
        private Variant(object obj, Type type) { _obj = obj; _type = obj == null ? Type.Nil : type; }

        public Type VariantType => _type;
        public object Obj => _obj;
        public void Dispose() { }

        public T As<T>()
        {
            if (_obj is T t) return t;
            if (_obj == null || typeof(GodotObject).IsAssignableFrom(typeof(T))) return default;
            try
            {
                if (typeof(T).IsPrimitive || typeof(T) == typeof(string)) return (T)System.Convert.ChangeType(_obj, typeof(T));
                if (typeof(T) == typeof(Color) && _obj is Vector4 v4) return (T)(object)new Color(v4.X, v4.Y, v4.Z, v4.W);
                if (typeof(T) == typeof(Vector4) && _obj is Color c) return (T)(object)new Vector4(c.R, c.G, c.B, c.A);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
            return default;
        }
        public bool AsBool() => _obj is bool b ? b : AsDouble() != 0;
        public int AsInt32() => (int)AsInt64();
        public long AsInt64() => _obj is long l ? l : (long)AsDouble();
        public float AsSingle() => (float)AsDouble();
        public double AsDouble() => _obj switch
        {
            double d => d, long l => l, bool b => b ? 1 : 0,
            string s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0,
            _ => 0,
        };
        /// <summary>
        /// Other values use .NET ToString under the current culture, so a Float of 1.0 reads "1"
        /// and 0.5 can read "0,5". Godot gives "1.0" and "0.5".
        /// </summary>
        public string AsString() => _obj switch { null => "<null>", string s => s, bool b => b ? "true" : "false", _ => _obj.ToString() };
        public Vector2 AsVector2() => _obj is Vector2 v ? v : default;
        public Vector3 AsVector3() => _obj is Vector3 v ? v : default;
        public Color AsColor() => _obj is Color c ? c : default;
        public Vector3[] AsVector3Array() => _obj is Vector3[] a ? (Vector3[])a.Clone() : System.Array.Empty<Vector3>();
        public Vector2[] AsVector2Array() => _obj is Vector2[] a ? (Vector2[])a.Clone() : System.Array.Empty<Vector2>();
        public Color[] AsColorArray() => _obj is Color[] a ? (Color[])a.Clone() : System.Array.Empty<Color>();
        public int[] AsInt32Array() => _obj is int[] a ? (int[])a.Clone() : System.Array.Empty<int>();
        public GodotObject AsGodotObject() => _obj as GodotObject;
        public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary;
        public Collections.Array AsGodotArray() => _obj as Collections.Array;

        public static implicit operator Variant(bool from) => new Variant(from, Type.Bool);
        public static implicit operator Variant(int from) => new Variant((long)from, Type.Int);
        public static implicit operator Variant(long from) => new Variant(from, Type.Int);
        public static implicit operator Variant(uint from) => new Variant((long)from, Type.Int);
        public static implicit operator Variant(ulong from) => new Variant((long)from, Type.Int);
        public static implicit operator Variant(float from) => new Variant((double)from, Type.Float);
        public static implicit operator Variant(double from) => new Variant(from, Type.Float);
        public static implicit operator Variant(string from) => new Variant(from, Type.String);
        public static implicit operator Variant(StringName from) => new Variant(from, Type.StringName);
        public static implicit operator Variant(Vector2 from) => new Variant(from, Type.Vector2);
        public static implicit operator Variant(Vector2I from) => new Variant(from, Type.Vector2I);
        public static implicit operator Variant(Vector3 from) => new Variant(from, Type.Vector3);
        public static implicit operator Variant(Vector4 from) => new Variant(from, Type.Vector4);
        public static implicit operator Variant(Rect2 from) => new Variant(from, Type.Rect2);
        public static implicit operator Variant(Rect2I from) => new Variant(from, Type.Rect2I);
        public static implicit operator Variant(Basis from) => new Variant(from, Type.Basis);
        public static implicit operator Variant(Transform3D from) => new Variant(from, Type.Transform3D);
        public static implicit operator Variant(Aabb from) => new Variant(from, Type.Aabb);
        public static implicit operator Variant(Color from) => new Variant(from, Type.Color);
        public static implicit operator Variant(Rid from) => new Variant(from, Type.Rid);
        public static implicit operator Variant(Callable from) => new Variant(from, Type.Callable);
        public static implicit operator Variant(byte[] from) => new Variant(from, Type.PackedByteArray);
        public static implicit operator Variant(int[] from) => new Variant(from, Type.PackedInt32Array);
        public static implicit operator Variant(float[] from) => new Variant(from, Type.PackedFloat32Array);
        public static implicit operator Variant(string[] from) => new Variant(from, Type.PackedStringArray);
        public static implicit operator Variant(Vector2[] from) => new Variant(from, Type.PackedVector2Array);
        public static implicit operator Variant(Vector3[] from) => new Variant(from, Type.PackedVector3Array);
        public static implicit operator Variant(Color[] from) => new Variant(from, Type.PackedColorArray);
        public static implicit operator Variant(GodotObject from) => new Variant(from, Type.Object);
        public static implicit operator Variant(Collections.Dictionary from) => new Variant(from, Type.Dictionary);
        public static implicit operator Variant(Collections.Array from) => new Variant(from, Type.Array);

        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator long(Variant from) => from.AsInt64();
        public static explicit operator float(Variant from) => from.AsSingle();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator Vector3(Variant from) => from.AsVector3();
        public static explicit operator Color(Variant from) => from.AsColor();
        public static explicit operator GodotObject(Variant from) => from.AsGodotObject();

        internal static Variant Wrap(object obj, Type type) => new Variant(obj, type);
        internal bool Same(Variant other) => Equals(_obj, other._obj);
        internal int Hash() => _obj?.GetHashCode() ?? 0;
        public override string ToString() => AsString();
    }

    /// <summary>A delegate wrapper; CallDeferred runs it at the stand-in's frame end (Engine.EndFrame).</summary>
    public readonly struct Callable
    {
        private readonly Delegate _delegate;
        private Callable(Delegate d) { _delegate = d; }
        public static Callable From(Action action) => new Callable(action);
        public void CallDeferred(params Variant[] args)
        {
            Delegate d = _delegate;
            Engine.Deferred.Enqueue(() => d?.DynamicInvoke(d.Method.GetParameters().Length == 0 ? null : args.Select(a => a.Obj).ToArray()));
        }
    }

    public static class GD
    {
        public static void Print(string what) => Write(Console.Out, what);
        public static void Print(params object[] what) => Write(Console.Out, Join(what));
        public static void PrintErr(string what) => Write(Console.Error, what);
        public static void PrintErr(params object[] what) => Write(Console.Error, Join(what));
        public static void PushError(string message) => Write(Console.Error, "ERROR: " + message);
        public static void PushError(params object[] what) => PushError(Join(what));
        public static void PushWarning(string message) => Write(Console.Error, "WARNING: " + message);
        public static void PushWarning(params object[] what) => PushWarning(Join(what));
        private static string Join(object[] what) => what == null ? "" : string.Concat(what.Select(o => o?.ToString() ?? "<null>"));
        private static void Write(TextWriter w, string s) { try { w.WriteLine(s); } catch (Exception) { } }
    }

    public static class Engine
    {
        internal static readonly ConcurrentQueue<Action> Deferred = new ConcurrentQueue<Action>();
        internal static readonly List<Node> FreeQueue = new List<Node>();
        private static ulong _frames;

        /// <summary>
        /// Always 60, unlike Godot, which reports the measured rate.
        /// </summary>
        public static double GetFramesPerSecond() => 60.0;
        /// <summary>
        /// Counts Engine.EndFrame calls rather than frames actually drawn.
        /// </summary>
        public static ulong GetFramesDrawn() => _frames;

        /// <summary>Stand-in only, for the host's part: ends a frame. Runs the calls queued with
        /// Callable.CallDeferred (including any they queue), then frees the nodes queued with QueueFree.</summary>
        public static void EndFrame()
        {
            while (Deferred.TryDequeue(out Action call))
            {
                try { call(); }
                catch (Exception e) { GD.PushError("Deferred call failed: " + (e.InnerException ?? e)); }
            }
            Node[] free = FreeQueue.ToArray();
            FreeQueue.Clear();
            foreach (Node n in free) n.Free();
            _frames++;
        }
    }

    public static class OS
    {
        /// <summary>Stand-in only, for the host's part: what IsDebugBuild() answers (false by default, as in an exported release game).</summary>
        public static bool DebugBuild { get; set; }
        public static bool IsDebugBuild() => DebugBuild;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Counts from the first use of this class, not from engine start as in Godot.
        /// </summary>
        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    }

    public static class Performance
    {
        public enum Monitor : long
        {
            TimeFps, TimeProcess, TimePhysicsProcess, TimeNavigationProcess, MemoryStatic, MemoryStaticMax, MemoryMessageBufferMax,
            ObjectCount, ObjectResourceCount, ObjectNodeCount, ObjectOrphanNodeCount, RenderTotalObjectsInFrame,
            RenderTotalPrimitivesInFrame, RenderTotalDrawCallsInFrame, RenderVideoMemUsed, RenderTextureMemUsed, RenderBufferMemUsed,
        }
        /// <summary>
        /// Every monitor reads 0 here. Godot returns the measured value.
        /// </summary>
        public static double GetMonitor(Monitor monitor) => 0;
    }

    public static class RenderingServer
    {
        public enum ViewportRenderInfoType : long { Visible, Shadow, Canvas, Max }
        public enum ViewportRenderInfo : long { ObjectsInFrame, PrimitivesInFrame, DrawCallsInFrame, Max }
        /// <summary>
        /// Always 0 here, where Godot reports the viewport's real counts.
        /// </summary>
        public static int ViewportGetRenderInfo(Rid viewport, ViewportRenderInfoType type, ViewportRenderInfo info) => 0;
    }

    public static class ProjectSettings
    {
        /// <summary>user:// maps to &lt;temp&gt;/godot-user (created on use), res:// to the current directory.</summary>
        public static string GlobalizePath(string path)
        {
            if (path == null) return "";
            if (path.StartsWith("user://"))
            {
                string root = Path.Combine(Path.GetTempPath(), "godot-user");
                Directory.CreateDirectory(root);
                return Path.Combine(root, path.Substring(7));
            }
            // Resolves against the process's current directory rather than the project folder.
            if (path.StartsWith("res://")) return Path.Combine(Directory.GetCurrentDirectory(), path.Substring(6));
            return path;
        }
    }

    public class Json : Resource
    {
        public Variant Data { get; set; }

        /// <summary>
        /// keepText is ignored, so the parsed text is not kept as it is in Godot.
        /// </summary>
        public Error Parse(string jsonText, bool keepText = false)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(jsonText ?? "");
                Data = From(doc.RootElement);
                return Error.Ok;
            }
            catch (JsonException) { return Error.ParseError; }
        }

        private static Variant From(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => MakeDict(e),
            JsonValueKind.Array => new Collections.Array(e.EnumerateArray().Select(From)),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => default,
        };

        private static Collections.Dictionary MakeDict(JsonElement e)
        {
            var d = new Collections.Dictionary();
            foreach (JsonProperty p in e.EnumerateObject()) d[p.Name] = From(p.Value);
            return d;
        }
    }
}

namespace Godot.Collections
{
    public sealed class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items = new List<Variant>();
        public Array() { }
        public Array(IEnumerable<Variant> collection) { _items.AddRange(collection); }
        public Array(Variant[] array) { _items.AddRange(array); }
        public int Count => _items.Count;
        public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(Variant item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public Error Resize(int newSize)
        {
            if (newSize < 0) return Error.InvalidParameter;
            if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
            while (_items.Count < newSize) _items.Add(default);
            return Error.Ok;
        }
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        public Array() { }
        public Array(IEnumerable<T> collection) { _items.AddRange(collection); }
        public Array(T[] array) { _items.AddRange(array); }
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private sealed class Cmp : IEqualityComparer<Variant>
        {
            public bool Equals(Variant a, Variant b) => a.Same(b);
            public int GetHashCode(Variant v) => v.Hash();
        }
        /// <summary>
        /// Key order follows .NET's Dictionary, which can reuse freed slots after a Remove, so a
        /// newer key may enumerate before older ones. Godot dictionaries keep insertion order.
        /// </summary>
        private readonly Dictionary<Variant, Variant> _items = new Dictionary<Variant, Variant>(new Cmp());
        public Dictionary() { }
        public int Count => _items.Count;
        public ICollection<Variant> Keys => _items.Keys;
        public ICollection<Variant> Values => _items.Values;
        public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
        public void Add(Variant key, Variant value) => _items.Add(key, value);
        public bool ContainsKey(Variant key) => _items.ContainsKey(key);
        public bool Remove(Variant key) => _items.Remove(key);
        public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
