// Stands in for the Unity engine's input package (UnityEngine.InputSystem): actions that keep their state, and no devices attached.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private object m_value;

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        // No device drives the stand-in's actions, so they read their resting value.
        public TValue ReadValue<TValue>() where TValue : struct => m_value is TValue v ? v : default;
        public bool WasPressedThisFrame() => false;

        public struct CallbackContext
        {
            // No device performs an action in the stand-in.
            public bool performed => false;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> m_actions = new List<InputAction>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in m_actions)
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'");
            return null;
        }
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }

    // No keyboard is attached to the stand-in, so current is null.
    public class Keyboard
    {
        public static Keyboard current { get; private set; }

        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl rightCtrlKey { get; } = new KeyControl();
        public KeyControl leftAltKey { get; } = new KeyControl();
        public KeyControl rightAltKey { get; } = new KeyControl();
        public KeyControl f7Key { get; } = new KeyControl();
        public KeyControl f11Key { get; } = new KeyControl();
    }

    // No mouse is attached to the stand-in, so current is null.
    public class Mouse
    {
        public static Mouse current { get; private set; }

        public Vector2Control delta { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> where TValue : struct
    {
        internal TValue m_value;
        public TValue ReadValue() => m_value;
    }

    public class ButtonControl : InputControl<float>
    {
        public bool isPressed => m_value >= 0.5f;
        public bool wasPressedThisFrame => false;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
    }
}
