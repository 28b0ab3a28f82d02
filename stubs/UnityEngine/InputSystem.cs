// Stand-in for the Unity Input System's keyboard (UnityEngine.InputSystem): Keyboard.current, its keys and
// their per-frame state. The host presses a key for one frame. No devices.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // The Input System's key codes, with its values and aliases.
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl,
        LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected,
    }

    public class InputDevice
    {
        public string displayName { get; set; }
    }

    public class Keyboard : InputDevice
    {
        public const int KeyCount = (int)Key.IMESelected;

        private readonly KeyControl[] _keys = new KeyControl[KeyCount];

        public Keyboard()
        {
            displayName = "Keyboard";
            for (int i = 0; i < KeyCount; i++) _keys[i] = new KeyControl((Key)(i + 1));
            shiftKey = new AnyOfButtons(_keys[(int)Key.LeftShift - 1], _keys[(int)Key.RightShift - 1]);
            ctrlKey = new AnyOfButtons(_keys[(int)Key.LeftCtrl - 1], _keys[(int)Key.RightCtrl - 1]);
            altKey = new AnyOfButtons(_keys[(int)Key.LeftAlt - 1], _keys[(int)Key.RightAlt - 1]);
        }

        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key - 1;
                if (index < 0 || index >= _keys.Length) throw new ArgumentOutOfRangeException(nameof(key));
                return _keys[index];
            }
        }

        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        // Host hook: holds the key down during the current frame (Time.frameCount) only; call it after
        // Time.Advance and before the frame's Update. Press Shift too for a Shift+key.
        public void Press(Key key) => this[key].PressedFrame = Time.frameCount;

        private sealed class AnyOfButtons : ButtonControl
        {
            private readonly ButtonControl _a, _b;
            internal AnyOfButtons(ButtonControl a, ButtonControl b) { _a = a; _b = b; }
            public override bool isPressed => _a.isPressed || _b.isPressed;
            public override bool wasPressedThisFrame => _a.wasPressedThisFrame || _b.wasPressedThisFrame;
            public override bool wasReleasedThisFrame => _a.wasReleasedThisFrame || _b.wasReleasedThisFrame;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        // The frame the button was held in; a press lasts one frame.
        internal int PressedFrame = int.MinValue;

        public virtual bool isPressed => PressedFrame == Time.frameCount;
        public virtual bool wasPressedThisFrame => PressedFrame == Time.frameCount;
        public virtual bool wasReleasedThisFrame => PressedFrame == Time.frameCount - 1;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }

        public Key keyCode { get; }
    }
}
