using TelviVia.Experience.UITheme;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// The colour roles one card skin paints its text, dim text, emphasis, frame and belt frame with.
/// </summary>
internal readonly struct ContractHudCardLook
{
	internal readonly ContractHudColorRole TextRole;
	internal readonly ContractHudColorRole DimRole;
	internal readonly ContractHudColorRole EmphasisRole;
	internal readonly ContractHudColorRole FrameRole;
	internal readonly ContractHudColorRole BeltFrameRole;

	internal ContractHudCardLook(ContractHudColorRole textRole, ContractHudColorRole dimRole, ContractHudColorRole emphasisRole, ContractHudColorRole frameRole, ContractHudColorRole beltFrameRole)
	{
		TextRole = textRole;
		DimRole = dimRole;
		EmphasisRole = emphasisRole;
		FrameRole = frameRole;
		BeltFrameRole = beltFrameRole;
	}
}

/// <summary>
/// The contract card's skin decisions: font sizes, the card look, how a theme change repaints the
/// card, how far the belt is pushed down, and the top the prompt reserves below the card. All
/// decisions live here so the policy tests do not need the scene.
/// </summary>
internal static class ContractHudSkinPolicy
{
	// The scale the card builds at before it settles; the reserved prompt top reads it for an
	// unsettled card.
	internal const float SettledScale = 0.75f;

	// The clock's fallback stroke width and radius factor when the source gave no ring width.
	internal const float ClockFallbackStrokePx = 4.5f;
	internal const float ClockFallbackRadiusFactor = 1.5f;

	internal const float TitleFontSize = 32f;
	internal const float SmallFontSize = 21.333334f;
	internal const float ThemedBodyFontSize = 22f;

	internal static float BodyFontSize(bool stackStyled) => stackStyled ? SmallFontSize : ThemedBodyFontSize;

	/// <summary>
	/// The vanilla look: accent text, dimmed accent for the dim role, accent emphasis, and the HUD frame
	/// colour for both frames.
	/// </summary>
	internal static ContractHudCardLook CardLook => Vanilla;

	/// <summary>
	/// How a built card tracks a theme change when nothing about its text changed: its chrome repaints
	/// in place; a card that is not built has nothing to repaint.
	/// </summary>
	internal static ContractHudSkinRepaint RepaintPath(bool cardBuilt)
		=> cardBuilt ? ContractHudSkinRepaint.Live : ContractHudSkinRepaint.None;

	/// <summary>
	/// How far the belt docks below the card, in canvas units already scaled by <paramref name="scale"/>.
	/// A themed card uses the gap measured under its chrome (<paramref name="measuredAbove"/>), or zero
	/// when none is measured yet, so the value never goes negative on an unbuilt card; the vanilla skin
	/// uses the stock amount and ignores the measurement.
	/// </summary>
	internal static float BeltPushDown(bool themed, float stockUnits, float measuredAbove, float scale)
		=> themed
			? (measuredAbove > 0f ? measuredAbove * scale : 0f)
			: stockUnits * scale;

	/// <summary>
	/// The top the prompt reserves below the card while the card is showing, visible and not fully
	/// faded: the card's top plus its height (the live size and scale once settled, the docked height at
	/// <see cref="SettledScale"/> before), plus <paramref name="clearance"/>, plus the belt's extent below
	/// the card (<paramref name="beltBelowUnits"/>, scaled the same way) when there is one. Otherwise
	/// nothing is reserved.
	/// </summary>
	internal static float ReservedPromptTop(bool showing, bool visible, float alpha, bool settled, float localScaleY, float sizeY, float dockedHeight, float settledTopAbs, float clearance, float beltBelowUnits = 0f)
	{
		// An alpha at or below 0.001 counts as fully faded and reserves nothing.
		if (!showing || !visible || alpha <= 0.001f)
		{
			return 0f;
		}
		// Before the card settles its live scale is not used; the docked height at 0.75 is used
		// instead, so a 100-unit docked card at top 10 with clearance 5 reserves up to 90.
		var scaleY = settled ? localScaleY : SettledScale;
		var headerHeight = (settled ? sizeY : dockedHeight) * scaleY;
		var top = settledTopAbs + headerHeight + clearance;
		return beltBelowUnits > 0f ? top + (beltBelowUnits * scaleY) : top;
	}

	private static readonly ContractHudCardLook Vanilla = new(ContractHudColorRole.HudAccent, ContractHudColorRole.AccentDim, ContractHudColorRole.HudAccent, ContractHudColorRole.HudFrame, ContractHudColorRole.HudFrame);
}
