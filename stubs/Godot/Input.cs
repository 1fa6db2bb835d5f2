// Stand-in for the Godot engine's C# API (GodotSharp 4.4): input events and the Input singleton, with only the members this mod, the game stand-in and the example host call; no renderer.
using System.Collections.Generic;

namespace Godot
{
    public enum Key : long
    {
        None = 0, Space = 32, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9, Equal = 61,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309, Delete = 4194312,
        Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Shift = 4194325, Ctrl = 4194326, Alt = 4194328,
        F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }

    [System.Flags]
    public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256 }

    public class InputEvent : Resource
    {
    }

    public class InputEventWithModifiers : InputEvent
    {
        public bool ShiftPressed { get; set; }
        public bool CtrlPressed { get; set; }
        public bool AltPressed { get; set; }
    }

    public class InputEventKey : InputEventWithModifiers
    {
        public InputEventKey() { }
        public Key Keycode { get; set; }
        public Key PhysicalKeycode { get; set; }
        public bool Pressed { get; set; }
    }

    public class InputEventMouse : InputEventWithModifiers
    {
        public MouseButtonMask ButtonMask { get; set; }
        public Vector2 Position { get; set; }
        public Vector2 GlobalPosition { get; set; }
    }

    public class InputEventMouseButton : InputEventMouse
    {
        public InputEventMouseButton() { }
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
        public bool DoubleClick { get; set; }
    }

    public class InputEventMouseMotion : InputEventMouse
    {
        public InputEventMouseMotion() { }
        public Vector2 Relative { get; set; }
    }

    /// <summary>Key state comes from events fed to ParseInputEvent (a key event counts for its PhysicalKeycode,
    /// or its Keycode when that is None).</summary>
    public static class Input
    {
        private static readonly HashSet<Key> Physical = new HashSet<Key>(), Logical = new HashSet<Key>();
        internal static Vector2 MousePosition;

        /// <summary>
        /// Godot also dispatches the event to the scene tree and updates input actions and the rest
        /// of the Input state. This stub only records pressed keys and the mouse position, and
        /// ignores every other kind of event.
        /// </summary>
        public static void ParseInputEvent(InputEvent @event)
        {
            switch (@event)
            {
                case InputEventKey k:
                    Key phys = k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode, key = k.Keycode != Key.None ? k.Keycode : k.PhysicalKeycode;
                    if (k.Pressed) { Physical.Add(phys); Logical.Add(key); }
                    else { Physical.Remove(phys); Logical.Remove(key); }
                    break;
                case InputEventMouse m:
                    MousePosition = m.Position;
                    break;
            }
        }

        /// <summary>Moves the mouse (what CanvasItem.GetLocalMousePosition measures from).</summary>
        public static void WarpMouse(Vector2 position) => MousePosition = position;

        public static bool IsPhysicalKeyPressed(Key keycode) => Physical.Contains(keycode);
        public static bool IsKeyPressed(Key keycode) => Logical.Contains(keycode);
    }
}
