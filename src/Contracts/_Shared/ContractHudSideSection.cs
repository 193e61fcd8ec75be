using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// One optional objective or failure riding the contract card as its own bracketed section: the concrete
/// side body behind <see cref="ContractCardLayout.Optional"/> and
/// <see cref="ContractCardLayout.Fault"/>. Each section resets with its own lane instead of lingering
/// until the whole card is rebuilt.
/// </summary>
internal sealed class ContractHudSideSection
{
	// A completed row lingers briefly, dimmed, before fading away, so the completion register has
	// somewhere to land.
	internal const float RecoveredHoldSeconds = 3f;                          // animation-timing-lint: ignore (how long a completed objective row lingers before it fades; an idle hold)
	internal const float FadeSeconds = 0.35f;                                // animation-timing-lint: ignore (how long a completed objective row takes to fade; an idle transition)
	// The optional side prefix names what the bracket carries. A failure uses the FAILURE header; an
	// optional card with a title shows that title, and without one the neutral OPTIONAL prefix remains.
	internal const string OptionalHeaderPrefix = "OPTIONAL";
	internal const string FaultHeaderPrefix = "FAILURE";

	private readonly MoonContractObjective[] _row = new MoonContractObjective[1];
	private float _recoveredAt;

	internal ContractHudSideStage Stage { get; private set; }

	internal SideObjectivePhase Phase { get; private set; }

	internal ContractHudSideKind Kind { get; private set; }

	internal string Title { get; private set; } = string.Empty;

	internal MoonContractObjective Row => _row[0];

	internal bool Active => Stage != ContractHudSideStage.Hidden && Stage != ContractHudSideStage.Collapsed;

	/// <summary>
	/// The body still occupies the card: the held states, whose rows stay on the card so the typing
	/// register can land on them. <see cref="Active"/> minus the fade, which holds nothing.
	/// </summary>
	internal bool HoldsCard => Stage is ContractHudSideStage.Shown or ContractHudSideStage.Recovered;

	internal bool Dimmed => Stage is ContractHudSideStage.Recovered or ContractHudSideStage.Fading;

	/// <summary>
	/// What the card shows while this section holds its room, for the cues and their smear masks. A
	/// hidden or collapsed section has nothing to cue over, so it answers empty.
	/// </summary>
	internal System.Collections.Generic.IReadOnlyList<MoonContractObjective> CueRows => Reserved ? _row : NoRows;

	/// <summary>
	/// The section takes its room as soon as its phase asks, so a typing reveal can wait on a card that
	/// already has its height, and keeps it through the fade; only collapsing or hiding gives it back.
	/// </summary>
	internal bool Reserved => Stage is ContractHudSideStage.Shown or ContractHudSideStage.Recovered or ContractHudSideStage.Fading;

	internal float Alpha(float now)
	{
		if (Stage == ContractHudSideStage.Fading)
		{
			// The fade starts RecoveredHoldSeconds after completion, so elapsed counts fade
			// lengths: 0.175 s into a 0.35 s fade gives alpha 0.5.
			var elapsed = (now - _recoveredAt - RecoveredHoldSeconds) / FadeSeconds;
			return elapsed <= 0f ? 1f : elapsed >= 1f ? 0f : 1f - elapsed;
		}
		return Reserved ? 1f : 0f;
	}

	/// <summary>
	/// Routes one objective snapshot. Returns whether anything the section shows moved: its phase,
	/// kind, title, row or stage, which is what asks for a card refresh.
	/// </summary>
	internal bool Observe(SideObjectivePhase phase, ContractHudSideKind kind, string title, in MoonContractObjective row, float now)
	{
		var cleared = phase == SideObjectivePhase.Hidden;
		// A Hidden phase blanks the title and row whatever was passed, so a cleared section keeps
		// no stale text.
		var nextTitle = cleared ? string.Empty : title ?? string.Empty;
		var nextRow = cleared ? default : row;
		var before = Stage;
		var changed = phase != Phase
			|| (!cleared && kind != Kind)
			|| !string.Equals(nextTitle, Title, StringComparison.Ordinal)
			|| !SideObjectivePublication.SameRow(in nextRow, in _row[0]);
		// State is stored before the stage switch, which reads Stage as it stood before this
		// snapshot.
		Phase = phase;
		Kind = kind;
		Title = nextTitle;
		_row[0] = nextRow;
		switch (phase)
		{
			case SideObjectivePhase.Progress:
			case SideObjectivePhase.ClaimReward:
				Stage = ContractHudSideStage.Shown;
				break;
			// A Recovered snapshot on a section already Recovered, Fading or Collapsed leaves its
			// stage and its completion time alone, so repeats do not restart the hold.
			case SideObjectivePhase.Recovered:
				// A row that was shown dims and holds; a row that arrives already recovered never shows.
				if (Stage == ContractHudSideStage.Shown)
				{
					Stage = ContractHudSideStage.Recovered;
					_recoveredAt = now;
				}
				else if (Stage == ContractHudSideStage.Hidden)
				{
					Stage = ContractHudSideStage.Collapsed;
				}
				break;
			default:
				Stage = ContractHudSideStage.Hidden;
				break;
		}
		return changed || Stage != before;
	}

	internal bool Tick(float now)
	{
		// Each call advances at most one stage, so a long gap between ticks still passes through
		// Fading for one tick before collapsing.
		if (Stage == ContractHudSideStage.Recovered && now - _recoveredAt >= RecoveredHoldSeconds)
		{
			Stage = ContractHudSideStage.Fading;
			return true;
		}
		if (Stage == ContractHudSideStage.Fading && now - _recoveredAt >= RecoveredHoldSeconds + FadeSeconds)
		{
			Stage = ContractHudSideStage.Collapsed;
			return true;
		}
		return false;
	}

	internal void Reset()
	{
		// _recoveredAt is not cleared; it is set again before any stage that reads it.
		Stage = ContractHudSideStage.Hidden;
		Phase = SideObjectivePhase.Hidden;
		Title = string.Empty;
		_row[0] = default;
	}

	/// <summary>
	/// The edge the "Recovered" header fades on: the row was still on, and is on no more. Every other
	/// exit into a hold is a fresh row and stays silent.
	/// </summary>
	internal static bool CompletedEdge(ContractHudSideStage before, ContractHudSideStage after)
		=> before == ContractHudSideStage.Shown && after == ContractHudSideStage.Recovered;

	/// <summary>
	/// <see cref="CompletedEdge"/>, but held back while the main objective is still typing its reveal;
	/// with no reveal underway the completion is announced immediately.
	/// </summary>
	internal static bool AnnouncedCompletion(ContractHudSideStage before, ContractHudSideStage after, bool revealUnderway)
		=> !revealUnderway && CompletedEdge(before, after);

	/// <summary>
	/// The header one side fault or optional card announces itself with: the FAILURE header when the
	/// source is a fault (followed by its title when it has one), otherwise its title, or the neutral
	/// OPTIONAL header when it has none.
	/// </summary>
	internal static string Header(ContractHudSideKind kind, string title)
	{
		if (kind == ContractHudSideKind.Fault)
		{
			// Titles are upper-cased with the invariant culture, so the header is the same in any
			// locale.
			return string.IsNullOrEmpty(title) ? FaultHeaderPrefix : $"{FaultHeaderPrefix} · {title.ToUpperInvariant()}";
		}
		return string.IsNullOrEmpty(title) ? OptionalHeaderPrefix : title.ToUpperInvariant();
	}

	/// <summary>
	/// What to do when the main objective publishes Hidden while it is typing, without completing
	/// (the same-tick completion-then-drop race): a fault or optional row on the card keeps the card
	/// showing and owns the close; a Fading row fades the sections alone so the card survives;
	/// otherwise the main cut finishes it Immediate.
	/// </summary>
	internal static ContractHudSectionsOnlyClose CloseSectionsOnlyCard(System.Collections.Generic.IReadOnlyList<ContractHudSideSection> sections)
	{
		var fading = false;
		for (var i = 0; i < sections.Count; i++)
		{
			// One section that holds the card decides the result at once; only when none holds
			// does a fading section give Fade.
			if (sections[i].HoldsCard)
			{
				return ContractHudSectionsOnlyClose.Keep;
			}
			fading |= sections[i].Stage == ContractHudSideStage.Fading;
		}
		return fading ? ContractHudSectionsOnlyClose.Fade : ContractHudSectionsOnlyClose.Immediate;
	}

	private static readonly MoonContractObjective[] NoRows = System.Array.Empty<MoonContractObjective>();
}
