using UnityEngine;
using UnityEngine.InputSystem;
using ZENRIRIXCore.Bindings;

namespace TelviVia.Contracts.ContractList;

/// <summary>
/// Writes "verb : key" prompts for the vanilla Interact binding onto a trigger's hover
/// tip or a grabbable's grab tooltip, and rewrites them when the binding label changes.
/// </summary>
internal sealed class InteractPrompt : MonoBehaviour
{
    private static InputAction? s_interact;

    // Serialized so a recreated component can rebuild the prompt on its next repaint.
    [SerializeField]
    private string? _verb;

    [SerializeField]
    private bool _hold;

    private InteractTrigger? _trigger;
    private GrabbableObject? _grab;
    private string? _token;
    private string? _text;

    /// <summary>
    /// Resolved once and cached for every prompt.
    /// </summary>
    internal static InputAction Action => s_interact ??= BindingLabel.Vanilla("Interact");

    internal static void Set(InteractTrigger trigger, string verb, bool hold = false)
    {
        // Reuses an existing component so repeated Set calls don't stack prompts.
        InteractPrompt prompt = For(trigger.gameObject);
        prompt._trigger = trigger;
        trigger.hoverTip = prompt.Compose(verb, hold);
    }

    internal static void Set(GrabbableObject grab, string verb)
    {
        InteractPrompt prompt = For(grab.gameObject);
        prompt._grab = grab;
        grab.customGrabTooltip = prompt.Compose(verb, false);
    }

    private static InteractPrompt For(GameObject target)
    {
        return target.TryGetComponent(out InteractPrompt prompt)
            ? prompt
            : target.AddComponent<InteractPrompt>();
    }

    private string Compose(string verb, bool hold)
    {
        string token = BindingLabel.Token(Action);
        // Tokens are compared by reference, so a new label instance counts as a change even with
        // equal text.
        if (_text == null || _verb != verb || _hold != hold || !ReferenceEquals(_token, token))
        {
            _verb = verb;
            _hold = hold;
            _token = token;
            // Example: verb "Sign", hold true gives "Sign : Hold " plus the key token.
            _text = verb + (hold ? " : Hold " : " : ") + token;
        }

        return _text;
    }

    private void Awake()
    {
        // Fills the targets on a recreated component, where Set has not run.
        _trigger ??= GetComponent<InteractTrigger>();
        _grab ??= GetComponent<GrabbableObject>();
    }

    private void Update()
    {
        // Runs each frame but rebuilds only when the binding token changes.
        if (ReferenceEquals(_token, BindingLabel.Token(Action)))
        {
            return;
        }

        // Update can run before any Compose, leaving _text and _verb unset.
        string stale = _text!;
        string current = Compose(_verb!, _hold);

        // Only overwrite a hover tip that still carries the text this component last wrote.
        if (_trigger != null && ReferenceEquals(_trigger.hoverTip, stale))
        {
            _trigger.hoverTip = current;
        }
        else if (_grab != null)
        {
            // The grab tooltip is overwritten without checking that it still holds the old text.
            _grab.customGrabTooltip = current;
        }
    }
}
