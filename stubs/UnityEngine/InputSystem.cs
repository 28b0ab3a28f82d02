// Stand-in for the Unity Input System's keyboard (UnityEngine.InputSystem): Keyboard.current, its keys and
// their per-frame state. The host presses a key for one frame. No devices.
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

    public class Keyboard
    {
        public const int KeyCount = (int)Key.IMESelected;

        private readonly ButtonControl[] _keys = new ButtonControl[KeyCount];

        public Keyboard()
        {
            for (int i = 0; i < KeyCount; i++) _keys[i] = new ButtonControl();
            shiftKey = new AnyOfButtons(_keys[(int)Key.LeftShift - 1], _keys[(int)Key.RightShift - 1]);
        }

        public static Keyboard current { get; set; } = new Keyboard();

        public string displayName => "Keyboard";

        // A key's button; Key.None, which no key is, is out of range.
        public ButtonControl this[Key key] => _keys[(int)key - 1];

        public ButtonControl shiftKey { get; }

        // Host hook: holds the key down during the current frame (Time.frameCount) only; call it after
        // Time.Advance and before the frame's Update. Press Shift too for a Shift+key.
        public void Press(Key key) => this[key].PressedFrame = Time.frameCount;

        private sealed class AnyOfButtons : ButtonControl
        {
            private readonly ButtonControl _a, _b;
            internal AnyOfButtons(ButtonControl a, ButtonControl b) { _a = a; _b = b; }
            public override bool isPressed => _a.isPressed || _b.isPressed;
            public override bool wasPressedThisFrame => _a.wasPressedThisFrame || _b.wasPressedThisFrame;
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
    }
}
