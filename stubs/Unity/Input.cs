// Stand-in for UnityEngine.InputSystem (not available here): keyboard and mouse devices whose states the host sets.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public abstract class InputDevice
    {
        /// <summary>Clears the this-frame flags and per-frame deltas; HostLoop.RunFrame calls it at the end of each frame.</summary>
        internal abstract void EndFrame();

        internal static void EndFrameAll() { Keyboard.current?.EndFrame(); Mouse.current?.EndFrame(); }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys =
            System.Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl(k));

        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : new KeyControl(key);
        public IReadOnlyList<KeyControl> allKeys => keys.Values.ToList();

        internal override void EndFrame() { foreach (var key in keys.Values) key.EndFrame(); }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        internal override void EndFrame()
        {
            leftButton.EndFrame();
            delta.Set(Vector2.zero); scroll.Set(Vector2.zero);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button whose state the host sets with Press and Release; the this-frame flags last until the frame ends.</summary>
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public float ReadValue() => isPressed ? 1f : 0f;

        public void Press() { if (!isPressed) wasPressedThisFrame = true; isPressed = true; }
        public void Release() { if (isPressed) wasReleasedThisFrame = true; isPressed = false; }

        internal void EndFrame() { wasPressedThisFrame = false; wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    /// <summary>A two-axis value (mouse position, delta, scroll) that the host sets.</summary>
    public class Vector2Control
    {
        private Vector2 value;
        public Vector2 ReadValue() => value;
        public void Set(Vector2 newValue) => value = newValue;
    }
}
