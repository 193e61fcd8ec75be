/*
 * Holds the spacing used to lay out the card for each presentation. For picks one of three fixed
 * sets, and any presentation other than Minimal or Bracket gets Stock. Minimal and Bracket have
 * zero minimum heights, so their height comes from content alone, while Stock keeps floors of 176
 * and 112.
 */
using TelviVia.Experience.UITheme;

namespace TelviVia.Contracts._Shared;

// Vertical rhythm of the belt card's own box, in the card's units, per presentation.
// Stock keeps the hand-tuned values; Minimal and Bracket use a tight 8 frame.
internal readonly struct ContractHudCardMetrics
{
    internal readonly float SidePadding;
    internal readonly float TopPadding;
    internal readonly float TitleHeight;
    internal readonly float TitleGap;
    internal readonly float BlockGap;
    internal readonly float BottomPadding;
    internal readonly float MinHeight;
    internal readonly float CompactMinHeight;

    /// <summary>
    /// Constants, so the rule size and offset are the same for every presentation.
    /// </summary>
    internal const float RuleThickness = 2f;
    internal const float RuleOffset = 6f;

    private ContractHudCardMetrics(
            float sidePadding, float topPadding, float titleHeight, float titleGap, float blockGap,
            float bottomPadding, float minHeight, float compactMinHeight)
    {
        SidePadding = sidePadding;
        TopPadding = topPadding;
        TitleHeight = titleHeight;
        TitleGap = titleGap;
        BlockGap = blockGap;
        BottomPadding = bottomPadding;
        MinHeight = minHeight;
        CompactMinHeight = compactMinHeight;
    }

    internal static ContractHudCardMetrics For(ContractCardPresentation presentation) => presentation switch
    {
        ContractCardPresentation.Minimal => MinimalMetrics,
        ContractCardPresentation.Bracket => BracketMetrics,
        _ => Stock,
    };

    /// <summary>
    /// The argument order is side, top, title, title gap, block gap, bottom, minimum height and
    /// compact minimum height.
    /// </summary>
    private static readonly ContractHudCardMetrics Stock = new(20f, 16f, 40f, 12f, 10f, 14f, 176f, 112f);
    private static readonly ContractHudCardMetrics MinimalMetrics = new(8f, 8f, 40f, 16f, 10f, 8f, 0f, 0f);
    /// <summary>
    /// Differs from MinimalMetrics only in a title gap of 10 instead of 16.
    /// </summary>
    private static readonly ContractHudCardMetrics BracketMetrics = new(8f, 8f, 40f, 10f, 10f, 8f, 0f, 0f);
}
