using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// The side-body stack's vertical arithmetic: the combined height the card grows by, and each body's
/// distance from the card's bottom edge (sections ordered fault first), kept apart from Unity
/// transforms so it tests without a scene.
/// </summary>
internal static class ContractHudSideSectionLayout
{
	internal static float StackHeight(IReadOnlyList<float> heights)
	{
		var total = 0f;
		for (var i = 0; i < heights.Count; i++)
		{
			// Negative heights count as zero, so a collapsing body cannot shrink the stack below
			// its other sections.
			total += System.Math.Max(0f, heights[i]);
		}
		return total;
	}

	/// <summary>
	/// One body's distance from the card's bottom edge: fault first means the section below (the
	/// optional) is at a smaller distance, so this is its padding plus every section after it.
	/// </summary>
	internal static float SectionBottom(float bottomPadding, IReadOnlyList<float> heights, int index)
	{
		var bottom = bottomPadding;
		// Only sections after index add to the offset: with padding 4 and heights [10, 20], index
		// 0 sits at 24 and index 1 at 4.
		for (var i = index + 1; i < heights.Count; i++)
		{
			bottom += System.Math.Max(0f, heights[i]);
		}
		return bottom;
	}

	/// <summary>
	/// The resting body's distance from the card's bottom edge: the padding plus the stack's height,
	/// never less than the padding.
	/// </summary>
	internal static float BodyBottom(float bottomPadding, float stackHeight)
	{
		return bottomPadding + System.Math.Max(0f, stackHeight);
	}

	internal static float SectionsOnlyHeight(float bottomPadding, float stackHeight)
		=> BodyBottom(bottomPadding, stackHeight);

	/// <summary>
	/// Whether the hairline above this body draws: always when the main objective is shown, otherwise
	/// when any section before it has height.
	/// </summary>
	internal static bool Divider(bool mainObjectiveShown, IReadOnlyList<float> heights, int index)
	{
		if (mainObjectiveShown)
		{
			return true;
		}
		// index past the end of heights is bounded by the list's count.
		for (var i = 0; i < index && i < heights.Count; i++)
		{
			if (heights[i] > 0f)
			{
				return true;
			}
		}
		return false;
	}
}
