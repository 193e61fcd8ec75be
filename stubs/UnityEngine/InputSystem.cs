// Stands in for the Unity engine's input package (UnityEngine.InputSystem): actions that read the controls they are bound to, and the devices the host adds.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        internal readonly List<string> m_bindings = new List<string>();

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        // The value of the first bound control of that type on an attached device; the resting value without one.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            foreach (string path in m_bindings)
                if (InputSystem.FindControl(path) is InputControl<TValue> control) return control.ReadValue();
            return default;
        }
        /// <summary>
        /// This is false in every case here, whereas Unity reports whether a bound control was
        /// pressed during the current frame.
        /// </summary>
        public bool WasPressedThisFrame() => false;

        public struct CallbackContext
        {
            // No device performs an action in the stand-in.
            public bool performed => false;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputAction> m_actions = new List<InputAction>();

        /// <summary>
        /// Only a case-insensitive match on the action name is found here, whereas Unity also
        /// accepts a "map/action" path or the action's ID.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in m_actions)
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'");
            return null;
        }
    }

    public sealed class InputActionMap
    {
        internal InputActionAsset m_asset;

        public string name { get; internal set; }
    }

    public enum InputActionType
    {
        Value = 0,
        Button = 1,
        PassThrough = 2,
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name) => new InputActionMap { name = name, m_asset = asset };

        /// <summary>
        /// The type argument is ignored here, whereas Unity uses it to set whether the action
        /// behaves as a value, a button or a pass-through.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name);
            if (binding != null) action.m_bindings.Add(binding);
            map.m_asset.m_actions.Add(action);
            return action;
        }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> s_devices = new List<InputDevice>();

        public static InputActionAsset actions { get; set; }

        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            s_devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            s_devices.Remove(device);
            device.OnRemoved();
        }

        // A path "<Layout>/control": the control of that name on an attached device of that layout.
        public static object FindControl(string path)
        {
            int slash = path.IndexOf('/');
            if (!path.StartsWith("<") || slash < 0) return null;
            string layout = path.Substring(1, path.IndexOf('>') - 1), control = path.Substring(slash + 1);
            foreach (InputDevice device in s_devices)
                if (device.GetType().Name == layout)
                    return device.GetType().GetProperty(control, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(device);
            return null;
        }
    }

    public abstract class InputDevice
    {
        public virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }

        public Vector2Control leftStick { get; } = new Vector2Control();

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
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

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        // The device reports a new state for the control.
        public static void Change<TState>(Controls.InputControl<TState> control, TState state) where TState : struct => control.m_value = state;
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
        /// <summary>
        /// This is false in every case here, whereas Unity reports whether the button went down
        /// during the current frame.
        /// </summary>
        public bool wasPressedThisFrame => false;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
    }
}
