// Stand-in for UnityEngine's legacy Input class: key presses read from the same keyboard the host
// drives for the Input System.
using System;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        C = 99,
        I = 105,
        R = 114
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            Keyboard keyboard = Keyboard.current;
            switch (key)
            {
                case KeyCode.C: return keyboard.cKey.wasPressedThisFrame;
                case KeyCode.I: return keyboard.iKey.wasPressedThisFrame;
                case KeyCode.R: return keyboard.rKey.wasPressedThisFrame;
                default: throw new NotSupportedException("Key " + key + " is not on the host's keyboard.");
            }
        }
    }
}
