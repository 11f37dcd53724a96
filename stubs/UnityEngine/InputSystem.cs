// Engine stand-in (not Unity): the input devices (Keyboard, Mouse; no touch screen on this desktop player) holding what the
// player feeds them. Presses take effect at the start of the next frame, so wasPressedThisFrame is true for one frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

[assembly: InternalsVisibleTo("UnityPlayer")]

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }

    public class Keyboard
    {
        /// <summary>
        /// Keyboard.current always holds a keyboard in this stub, while Unity gives null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly KeyControl[] m_Keys = new KeyControl[(int)Key.IMESelected + 1];

        Keyboard()
        {
            for (int i = 1; i < m_Keys.Length; i++) m_Keys[i] = new KeyControl((Key)i);
            allKeys = System.Array.AsReadOnly(m_Keys[1..]);
        }

        public KeyControl this[Key key] => m_Keys[(int)key];
        public IReadOnlyList<KeyControl> allKeys { get; }
        public ButtonControl anyKey { get; } = new ButtonControl();
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl qKey => this[Key.Q];
    }

    /// <summary>The pointing device: on this desktop player, the mouse (its press is the left button).</summary>
    public abstract class Pointer
    {
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public abstract ButtonControl press { get; }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; } = new Mouse();
        public override ButtonControl press => leftButton;
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }

    public class Touchscreen
    {
        /// <summary>This player runs on a desktop: there is no touch screen.</summary>
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
        public IReadOnlyList<TouchControl> touches { get; } = new TouchControl[0];
    }

    /// <summary>What the player feeds the devices: a key pressed for one frame or held for a time, and the pointer's place.</summary>
    internal static class InputFeed
    {
        sealed class Press { public ButtonControl control; public float seconds; public bool down; public int frame; public float at; }
        static readonly List<Press> s_Pending = new List<Press>();

        static InputFeed() { EngineHost.FrameStarting += Step; }

        internal static void PressKey(Key key, float seconds)
        {
            s_Pending.Add(new Press { control = Keyboard.current[key], seconds = seconds });
        }
        /// <summary>The pointer moves there and its button is pressed for one frame, then released.</summary>
        internal static void Tap(Vector2 position)
        {
            MovePointer(position);
            s_Pending.Add(new Press { control = Mouse.current.leftButton });
        }
        internal static void MovePointer(Vector2 position)
        {
            var m = Mouse.current;
            m.delta.m_Value = position - m.position.m_Value;
            m.position.m_Value = position;
        }

        static void Step()
        {
            Mouse.current.delta.m_Value = Vector2.zero;
            foreach (var p in s_Pending.ToArray())
            {
                if (!p.down) { p.down = true; p.frame = Time.frameCount; p.at = Time.unscaledTime; p.control.Set(true); }
                else if (Time.frameCount > p.frame && Time.unscaledTime - p.at >= p.seconds) { p.control.Set(false); s_Pending.Remove(p); }
            }
            var kb = Keyboard.current;
            bool any = false;
            foreach (var k in kb.allKeys) any |= k.isPressed;
            kb.anyKey.Set(any);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool m_Pressed;
        int m_PressFrame = -1, m_ReleaseFrame = -1;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;
        public float ReadValue() => m_Pressed ? 1f : 0f;
        internal void Set(bool down)
        {
            if (down == m_Pressed) return;
            m_Pressed = down;
            if (down) m_PressFrame = Time.frameCount; else m_ReleaseFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        internal Vector2 m_Value;
        public Vector2 ReadValue() => m_Value;
    }

    public class IntegerControl
    {
        /// <summary>
        /// This stub always reads 0, while the Input System reads the integer held in the device's
        /// current state.
        /// </summary>
        public int ReadValue() => 0;
    }

    public class DoubleControl
    {
        /// <summary>
        /// This stub always reads 0, while the Input System reads the value held in the device's
        /// current state, such as a touch's start time.
        /// </summary>
        public double ReadValue() => 0.0;
    }

    public class TouchControl
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control startPosition { get; } = new Vector2Control();
        public DoubleControl startTime { get; } = new DoubleControl();
        public ButtonControl press { get; } = new ButtonControl();
        public IntegerControl touchId { get; } = new IntegerControl();
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module: present so the event system has one; the player's commands deliver the pointer events.</summary>
    public class InputSystemUIInputModule : UIBehaviour { }
}
