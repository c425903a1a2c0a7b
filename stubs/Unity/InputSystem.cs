// Stand-in for Unity's Input System (UnityEngine.InputSystem): the keyboard as the player loop
// holds it for one frame, and action maps that can be switched off and on.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        private readonly HashSet<Key> pending = new HashSet<Key>();
        private readonly HashSet<Key> pressed = new HashSet<Key>();
        private readonly HashSet<Key> held = new HashSet<Key>();

        /// <summary>
        /// Always present here, while Unity's Keyboard.current is null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl(() => pressed.Contains(key), () => held.Contains(key) || pressed.Contains(key));
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];

        /// <summary>The player presses a key: it counts as pressed during the next frame.</summary>
        public void Press(Key key) => pending.Add(key);
        public void Hold(Key key) => held.Add(key);
        public void Release(Key key) => held.Remove(key);

        internal void BeginFrame()
        {
            pressed.UnionWith(pending);
            pending.Clear();
        }

        internal void EndFrame() => pressed.Clear();
    }

    public sealed class InputActionMap
    {
        /// <summary>
        /// Action maps start enabled here; in Unity's Input System a new map stays disabled until
        /// Enable is called.
        /// </summary>
        public bool enabled { get; private set; } = true;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        private readonly Func<bool> pressedThisFrame, down;

        internal KeyControl(Func<bool> pressedThisFrame, Func<bool> down)
        {
            this.pressedThisFrame = pressedThisFrame;
            this.down = down;
        }

        public bool wasPressedThisFrame => pressedThisFrame();
        public bool isPressed => down();
    }
}
