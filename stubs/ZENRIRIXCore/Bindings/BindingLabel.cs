// Stands in for the ZENRIRIXCore shared library: the game's own input actions and the on-screen label of their current binding.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace ZENRIRIXCore.Bindings
{
    public static class BindingLabel
    {
        private static readonly Dictionary<InputAction, KeyValuePair<string, string>> Labels = new Dictionary<InputAction, KeyValuePair<string, string>>();

        /// <summary>The game's action of that name from the player's input settings; null before they exist.</summary>
        public static InputAction Vanilla(string actionName)
        {
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            PlayerInput input = settings != null ? settings.playerInput : null;
            InputActionAsset asset = input != null ? input.actions : null;
            return asset != null ? asset.FindAction(actionName, false) : null;
        }

        /// <summary>
        /// The action as a bracketed token, e.g. "[Interact]". The same string instance comes back
        /// while the action's label is unchanged, so callers can detect a change by reference.
        /// </summary>
        public static string Token(InputAction action)
        {
            if (action == null) return "[?]";
            string display = action.name;
            if (string.IsNullOrEmpty(display)) display = "?";
            if (Labels.TryGetValue(action, out KeyValuePair<string, string> cached) && cached.Key == display) return cached.Value;
            string token = "[" + display + "]";
            Labels[action] = new KeyValuePair<string, string>(display, token);
            return token;
        }
    }
}
