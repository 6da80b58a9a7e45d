// Stand-in for the Input System's event stream (UnityEngine.InputSystem: InputSystem.onEvent, InputDevice, the
// keyboard's keys; LowLevel: InputEventPtr, StateEvent): each frame's key presses reach the listeners as one keyboard
// state event before the game sees them, and a key in an event a listener marked handled doesn't reach the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class InputDevice { }

    public partial class Keyboard : InputDevice
    {
        KeyControl[] _all;

        public IReadOnlyList<KeyControl> allKeys
            => _all ?? (_all = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None).Select(k => this[k]).ToArray());
    }

    public partial class KeyControl
    {
        // A keyboard state event holds every key: 1 for a key down in it, 0 for the others.
        public bool ReadValueFromEvent(InputEventPtr eventPtr, out float value)
        {
            value = eventPtr.Down != null && eventPtr.Down.Contains(keyCode) ? 1f : 0f;
            return eventPtr.Down != null;
        }
    }

    public static class InputSystem
    {
        public static event Action<InputEventPtr, InputDevice> onEvent;

        // The frame's keyboard state event; the keys it held unless a listener handled it.
        internal static ICollection<Key> Dispatch(ICollection<Key> down)
        {
            if (onEvent == null || down.Count == 0) return down;
            var ptr = new InputEventPtr(typeof(StateEvent), down);
            onEvent(ptr, Keyboard.current);
            return ptr.handled ? (ICollection<Key>)new Key[0] : down;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct StateEvent { }
    public struct DeltaStateEvent { }

    public struct InputEventPtr
    {
        readonly Data _data;

        sealed class Data
        {
            public Type Kind;
            public ICollection<Key> Down;
            public bool Handled;
        }

        internal InputEventPtr(Type kind, ICollection<Key> down) { _data = new Data { Kind = kind, Down = down }; }

        internal ICollection<Key> Down => _data?.Down;

        public bool IsA<TOtherEvent>() where TOtherEvent : struct => _data != null && _data.Kind == typeof(TOtherEvent);

        public bool handled
        {
            get { return _data != null && _data.Handled; }
            set { if (_data != null) _data.Handled = value; }
        }
    }
}
