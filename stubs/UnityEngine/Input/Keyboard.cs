// Stand-in for the Input System package's keyboard (UnityEngine.InputSystem): key state per frame, set by the host's
// key presses through StandIn.Input.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public partial class KeyControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
        public bool isPressed => StandIn.Input.Held.Contains(keyCode);
        public bool wasPressedThisFrame => StandIn.Input.Down.Contains(keyCode);
        public bool wasReleasedThisFrame => StandIn.Input.Up.Contains(keyCode);
    }

    public partial class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Never null here, unlike the Input System, where it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => _keys.TryGetValue(key, out KeyControl k) ? k : _keys[key] = new KeyControl(key);
    }
}

namespace StandIn
{
    // Host-facing: a key pressed for one frame is down in that frame and released in the next.
    public static class Input
    {
        internal static readonly HashSet<UnityEngine.InputSystem.Key> Held = new HashSet<UnityEngine.InputSystem.Key>(),
            Down = new HashSet<UnityEngine.InputSystem.Key>(), Up = new HashSet<UnityEngine.InputSystem.Key>();
        static readonly List<UnityEngine.InputSystem.Key> Queued = new List<UnityEngine.InputSystem.Key>();

        public static void Press(UnityEngine.InputSystem.Key key) { Queued.Add(key); }

        internal static void BeginFrame()
        {
            Up.Clear();
            // A held key is released unless it is pressed again this frame, whereas a real key
            // stays pressed until it is let go.
            foreach (var key in Held) if (!Queued.Contains(key)) Up.Add(key);
            foreach (var key in Up) Held.Remove(key);
            Down.Clear();
            foreach (var key in UnityEngine.InputSystem.InputSystem.Dispatch(Queued)) { Down.Add(key); Held.Add(key); }
            Queued.Clear();
        }
    }
}
