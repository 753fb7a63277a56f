// Stand-in for the Input System package (UnityEngine.InputSystem): the keyboard and mouse that the
// host drives from its typed commands; no gamepad is plugged in, so Gamepad.current is null.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal static readonly List<ButtonControl> All = new List<ButtonControl>();
        private bool down;
        private bool downLastFrame;

        internal ButtonControl()
        {
            All.Add(this);
        }

        public bool isPressed => down;
        public bool wasPressedThisFrame => down && !downLastFrame;

        internal void Set(bool pressed) => down = pressed;

        /// <summary>Released and pressed again between two frames: this frame sees a new press.</summary>
        internal void Repress()
        {
            down = true;
            downLastFrame = false;
        }

        /// <summary>Called at the end of each frame: this frame's state becomes the previous one.</summary>
        internal static void EndFrame()
        {
            foreach (ButtonControl control in All) control.downLastFrame = control.down;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 Value;

        public Vector2 ReadValue() => Value;
    }

    public sealed class StickControl
    {
        /// <summary>
        /// Always zero in this stub, unlike the Input System, where a stick reports its current
        /// position.
        /// </summary>
        public Vector2 ReadValue() => Vector2.zero;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only these keys exist in this stub, while the Input System's Keyboard has a control for
    /// every key.
    /// </summary>
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl cKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl iKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();
        public KeyControl vKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
    }

    /// <summary>
    /// In this stub the mouse has only a delta and two buttons, while the Input System's Mouse also
    /// has position, scroll and more buttons.
    /// </summary>
    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    /// <summary>No pad is plugged in: no Gamepad is ever made, so its members are never reached.</summary>
    public sealed class Gamepad
    {
        private Gamepad() { }

        public static Gamepad current => null;

        public readonly StickControl leftStick;
        public readonly StickControl rightStick;
        public readonly ButtonControl buttonSouth;
        public readonly ButtonControl buttonEast;
        public readonly ButtonControl buttonWest;
        public readonly ButtonControl buttonNorth;
        public readonly ButtonControl leftStickButton;
        public readonly ButtonControl leftTrigger;
        public readonly ButtonControl rightTrigger;

        /// <summary>
        /// Throws in this stub, unlike the Input System, where it sets the pad's rumble motor
        /// speeds.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) => throw new System.NotSupportedException();
        public void ResetHaptics() => throw new System.NotSupportedException();
    }
}
