using System;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// The style pieces' motion as pure rules, so the timings and levels test with no scene: the style
/// flicker on settle, the rule's draw curve, and the bracket's timings. Seconds in, levels out.
/// </summary>
internal static class ContractHudStyleMotion
{
	internal const float FlickerSeconds = 0.10f; // animation-timing-lint: ignore (a style chrome settle flicker's own duration)

	// How far the chrome drops during the settle flicker, in card units.
	internal const float FlickerBlipUnits = 4f;

	// The flicker's beats: dim, dimmer, dim again.
	private const float FlickerFirstKey = 0.025f; // animation-timing-lint: ignore (a style chrome settle flicker's own beat, first frame)
	private const float FlickerSecondKey = 0.05f; // animation-timing-lint: ignore (a style chrome settle flicker's own beat, second frame)
	private const float FlickerThirdKey = 0.075f; // animation-timing-lint: ignore (a style chrome settle flicker's own beat, third frame)

	internal const float RuleDrawSeconds = 0.25f; // animation-timing-lint: ignore (the rule's own draw duration)

	/// <summary>The rule's fill at which a themed minimal card starts typing.</summary>
	internal const float RuleTypewriterFill = 0.4f; // animation-timing-lint: ignore (a themed minimal card's rule starts writing at this fill)

	internal const float BracketLineUnits = 2f;
	internal const float BracketEndTickUnits = 8f;
	internal const float BracketSegmentGapUnits = 6f;
	internal const float BracketTickUnits = 4f;
	internal const float BracketTickSeconds = 0.033333335f; // animation-timing-lint: ignore (the bracket's tick beat)
	internal const float BracketGrowSeconds = 0.3f; // animation-timing-lint: ignore (the bracket's grow duration)
	internal const float BracketTypewriterAt = 0.5f; // animation-timing-lint: ignore (the bracket's typing point)

	internal const float BracketRespanSeconds = 0.24f; // animation-timing-lint: ignore (the bracket's re-span to a settled grow)

	internal const float BracketCollapseSeconds = 0.2f; // animation-timing-lint: ignore (the bracket's shrink on a grow-in-progress cut only)

	/// <summary>How long the rule takes to draw to <see cref="RuleTypewriterFill"/>.</summary>
	internal static readonly float RuleTypewriterDelay = RuleTimeAt(RuleTypewriterFill); // animation-timing-lint: ignore (derived from the rule's draw curve)

	/// <summary>
	/// Whether a card <paramref name="presentation"/> flickers once as it settles: the minimal and
	/// bracket styles do.
	/// </summary>
	internal static bool FlickersOnSettle(ContractCardPresentation presentation)
	{
		return presentation is ContractCardPresentation.Minimal or ContractCardPresentation.Bracket;
	}

	internal static float ChromeStartDelay(ContractCardPresentation presentation)
		=> FlickersOnSettle(presentation) ? FlickerSeconds : 0f; // animation-timing-lint: ignore (the chrome waits out the settle flicker)

	internal static float TypewriterDelay(ContractCardPresentation presentation)
	{
		return presentation switch
		{
			ContractCardPresentation.Minimal => FlickerSeconds + RuleTypewriterDelay, // animation-timing-lint: ignore (typing waits out the flicker and the rule's draw to its typing fill)
			ContractCardPresentation.Bracket => 0.28333336f, // animation-timing-lint: ignore (typing waits out the flicker and the bracket's start)
			_ => 0f, // animation-timing-lint: ignore (vanilla and standalone reveal at once)
		};
	}

	/// <summary>
	/// The gap a card holds its dropped rows before fading: the settle flicker for the minimal style,
	/// the bracket's grow for the bracket style, and none for the others.
	/// </summary>
	internal static float HideDelayBeforeFade(ContractCardPresentation presentation)
	{
		return presentation switch
		{
			ContractCardPresentation.Minimal => FlickerSeconds, // animation-timing-lint: ignore (the settle flicker)
			ContractCardPresentation.Bracket => BracketGrowSeconds, // animation-timing-lint: ignore (the bracket's grow)
			_ => 0f, // animation-timing-lint: ignore (no wait)
		};
	}

	/// <summary>
	/// <c>u^2 * (3 - 2u)</c>, clamped to 0..1.
	/// </summary>
	internal static float Smoothstep(float u)
	{
		// The negated test sends NaN and every value at or below 0 to 0.
		if (!(u > 0f))
		{
			return 0f;
		}
		return u >= 1f ? 1f : u * u * (3f - (2f * u));
	}

	/// <summary>
	/// When the rule has drawn to <paramref name="fill"/>: the closed-form inverse of
	/// <see cref="RuleFill"/>, bumped one float step at a time until the float rounding no longer leaves
	/// it short of the fill.
	/// </summary>
	private static float RuleTimeAt(float fill)
	{
		// The inverse of 1 - (1 - t/0.25)^2: for fill 0.4 this is 0.25 × (1 - √0.6), about 0.0564
		// s.
		var closedForm = (float)((double)RuleDrawSeconds * (1.0 - Math.Sqrt(1.0 - fill)));
		while (RuleFill(closedForm) < fill)
		{
			// Adding one to the float's bits steps to the next larger float, so the loop stops at
			// the first time whose fill reaches the target.
			closedForm = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(closedForm) + 1);
		}
		return closedForm;
	}

	/// <summary>The rule's draw level at one moment inside its run: clamped, easing out.</summary>
	internal static float RuleFill(float seconds)
	{
		if (float.IsNaN(seconds) || seconds <= 0f)
		{
			return 0f;
		}
		var u = Math.Min(1f, seconds / RuleDrawSeconds);
		var remaining = 1f - u;
		return 1f - (remaining * remaining);
	}

	internal static float FlickerAlpha(float seconds)
	{
		// The negated test also returns full alpha for NaN; the beats run 0.025–0.05 s at 0.745,
		// 0.05–0.075 s at 0.545, and 0.075–0.1 s at 0.745.
		if (!(seconds >= FlickerFirstKey) || seconds >= FlickerSeconds)
		{
			return 1f;
		}
		if (seconds < FlickerSecondKey)
		{
			return 0.745f;
		}
		return seconds < FlickerThirdKey ? 0.545f : 0.745f;
	}

	internal static float FlickerOffset(float seconds)
		=> (seconds >= FlickerFirstKey && seconds < FlickerSeconds) ? -FlickerBlipUnits : 0f;

	internal static void BracketJoin(float upperBottom, float lowerTop, out float upperEnd, out float lowerStart)
	{
		// The join point is halfway between the two segments, each ending 3 units short of it,
		// which leaves a 6-unit gap equal to BracketSegmentGapUnits.
		var axis = (upperBottom + lowerTop) * 0.5f;
		upperEnd = axis - 3f;
		lowerStart = axis + 3f;
	}
}
