/*
 * Wires a keypad model to the component that owns it. EnsureBuilt must run first: it finds the
 * client up the hierarchy and attaches interact triggers to named or fallback button objects. It
 * then picks or creates a display and shows the client's locked text. After that, Update copies
 * interactability and tips from the client to every trigger each frame. Each trigger forwards its
 * button code and player to the client, and the client can push new text through SetDisplayText.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace TelviVia.Facility.Stash
{
    /// <summary>
    /// Picks the display colour in SetDisplayText: Success is blue, Failed red, anything else
    /// green.
    /// </summary>
    internal enum CompanyStashKeypadDisplayState
    {
        Normal,
        Success,
        Failed
    }

    /// <summary>
    /// The object a keypad serves: it decides when the keypad can be used, what each button says
    /// and does, and what the display shows while it is locked. Button 0 to 9 are digits, -1
    /// clears and -2 enters.
    /// </summary>
    internal interface ICompanyStashKeypadClient
    {
        bool IsKeypadInteractable();
        bool HasLocalKeypadInput { get; }
        string GetKeypadButtonTip(int button);
        string GetKeypadDisabledTip();
        void PressKeypadButtonLocally(int button, PlayerControllerB player);
        string GetKeypadLockedDisplayText();
        CompanyStashKeypadDisplayState GetKeypadLockedDisplayState();
        /// <summary>
        /// This and AllowsFallbackButtonVisuals are read once in EnsureBuilt to decide whether a
        /// text object or cube buttons are created when the model lacks them.
        /// </summary>
        bool AllowsFallbackDisplayText { get; }
        bool AllowsFallbackButtonVisuals { get; }
        /// <summary>
        /// Logged only when no button transform was found and fallback cubes are not allowed.
        /// </summary>
        string MissingButtonVisualsWarning { get; }
    }

    /// <summary>
    /// Turns a keypad model into working buttons for the client found above it: every button
    /// transform (bttn0 to bttn9, bttnClear, bttnEnter) gets an interact trigger, and the first
    /// text under the keypad is its display. Without button transforms the client decides
    /// whether plain cube buttons are built.
    /// </summary>
    internal sealed class CompanyStashKeypadInteractor : MonoBehaviour
    {
        private const string ButtonPrefix = "bttn";
        private static readonly Color NormalColor = new Color(0.55f, 1f, 0.55f, 1f);
        private static readonly Color SuccessColor = new Color(0.3f, 0.85f, 1f, 1f);
        private static readonly Color FailedColor = new Color(1f, 0.25f, 0.2f, 1f);

        private readonly List<KeyValuePair<int, InteractTrigger>> _buttons = new List<KeyValuePair<int, InteractTrigger>>();
        private ICompanyStashKeypadClient _client;
        private TMP_Text _display;
        /// <summary>
        /// Set only once a client is found, so EnsureBuilt keeps retrying on later calls until one
        /// appears.
        /// </summary>
        private bool _built;

        internal void EnsureBuilt()
        {
            if (_built)
            {
                return;
            }

            // Searches this object and its ancestors, inactive ones included; the first behaviour
            // found that implements the client interface wins.
            foreach (MonoBehaviour behaviour in GetComponentsInParent<MonoBehaviour>(true))
            {
                if (behaviour is ICompanyStashKeypadClient client)
                {
                    _client = client;
                    break;
                }
            }

            if (_client == null)
            {
                return;
            }

            _built = true;
            // Every matching descendant gets a trigger, so two transforms with the same button
            // name both press that button.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (TryParseButton(child.name, out int button))
                {
                    AddButton(child.gameObject, button);
                }
            }

            // Fallback cubes are built only when the model yielded no button at all.
            if (_buttons.Count == 0)
            {
                if (_client.AllowsFallbackButtonVisuals)
                {
                    BuildFallbackButtons();
                }
                else
                {
                    Plugin.Log?.LogWarning(_client.MissingButtonVisualsWarning);
                }
            }

            _display = GetComponentInChildren<TMP_Text>(true);
            if (_display == null && _client.AllowsFallbackDisplayText)
            {
                var displayObject = new GameObject("KeypadDisplay");
                displayObject.transform.SetParent(transform, false);
                displayObject.transform.localPosition = new Vector3(0f, 0.12f, -0.02f);
                TextMeshPro text = displayObject.AddComponent<TextMeshPro>();
                text.fontSize = 1f;
                text.alignment = TextAlignmentOptions.Center;
                _display = text;
            }

            // Shows the client's locked text right away, so the display is set before any input.
            SetDisplayText(_client.GetKeypadLockedDisplayText(), _client.GetKeypadLockedDisplayState());
        }

        internal void SetDisplayText(string text, CompanyStashKeypadDisplayState state)
        {
            if (_display == null)
            {
                return;
            }

            // A null text clears the display.
            _display.text = text ?? string.Empty;
            _display.color = state == CompanyStashKeypadDisplayState.Success
                ? SuccessColor
                : state == CompanyStashKeypadDisplayState.Failed ? FailedColor : NormalColor;
        }

        private void Update()
        {
            if (_client == null)
            {
                return;
            }

            // Triggers are refreshed every frame from the client, so interactability and tips
            // follow its state without the client calling back; until a client is found, nothing
            // here runs.
            bool interactable = _client.IsKeypadInteractable();
            string disabledTip = _client.GetKeypadDisabledTip();
            for (int i = 0; i < _buttons.Count; i++)
            {
                InteractTrigger trigger = _buttons[i].Value;
                if (trigger == null)
                {
                    continue;
                }

                trigger.interactable = interactable;
                trigger.hoverTip = _client.GetKeypadButtonTip(_buttons[i].Key);
                trigger.disabledHoverTip = disabledTip;
            }
        }

        private void AddButton(GameObject host, int button)
        {
            // An existing trigger on the button object is reused and gets one more listener.
            InteractTrigger trigger = host.GetComponent<InteractTrigger>() ?? host.AddComponent<InteractTrigger>();
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            // The lambda captures this button's code, so each trigger reports its own button to
            // the client along with the pressing player.
            trigger.onInteract.AddListener(player => _client?.PressKeypadButtonLocally(button, player));
            _buttons.Add(new KeyValuePair<int, InteractTrigger>(button, trigger));
        }

        /// <summary>
        /// A 3 x 4 grid of small cubes: 1 to 9, then clear, 0 and enter.
        /// </summary>
        private void BuildFallbackButtons()
        {
            int[] layout = { 1, 2, 3, 4, 5, 6, 7, 8, 9, -1, 0, -2 };
            for (int i = 0; i < layout.Length; i++)
            {
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = ButtonPrefix + ButtonName(layout[i]);
                cube.transform.SetParent(transform, false);
                cube.transform.localScale = new Vector3(0.05f, 0.05f, 0.02f);
                // Three columns 0.07 m apart are centred on the keypad, with rows going down: i =
                // 4 (button 5) sits at (0, -0.07) and i = 9 (clear) at (-0.07, -0.21).
                cube.transform.localPosition = new Vector3((i % 3 - 1) * 0.07f, -(i / 3) * 0.07f, 0f);
                AddButton(cube, layout[i]);
            }
        }

        private static string ButtonName(int button)
        {
            // Inverse of TryParseButton, so fallback cube names parse back to the same codes.
            return button == -1 ? "Clear" : button == -2 ? "Enter" : button.ToString();
        }

        private static bool TryParseButton(string name, out int button)
        {
            button = 0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(ButtonPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string key = name.Substring(ButtonPrefix.Length);
            if (string.Equals(key, "Enter", StringComparison.OrdinalIgnoreCase))
            {
                button = -2;
                return true;
            }

            if (string.Equals(key, "Clear", StringComparison.OrdinalIgnoreCase))
            {
                button = -1;
                return true;
            }

            // Only one digit may follow the prefix: bttn7 gives 7, while bttn12 or a bare bttn is
            // rejected; Enter and Clear match in any case.
            return key.Length == 1 && char.IsDigit(key[0]) && int.TryParse(key, out button);
        }
    }
}
