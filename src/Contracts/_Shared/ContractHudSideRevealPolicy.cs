using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// The reveal register for a side-objective card refresh: while a reveal is armed, the first
/// progress or reward sample of the armed objective finishes the card in place instead of handing it
/// back to the typewriter, and each objective does so only once.
/// </summary>
internal sealed class ContractHudSideRevealPolicy
{
	private readonly List<SideObjectiveSnapshot> _seen = new(2);
	private SideObjectiveSnapshot _armed;

	/// <summary>
	/// Returns whether this sample finishes the armed reveal: the objective was armed while hidden and
	/// not yet revealed, now shows in its progress or reward phase, and has not been seen before.
	/// </summary>
	internal bool Observe(in SideObjectiveSnapshot snapshot, SideObjectivePhase phase)
	{
		if (!snapshot.HasObjective)
		{
			// A snapshot with no objective forgets the armed objective and every one seen, so the
			// next objective starts fresh.
			_armed = SideObjectiveSnapshot.None;
			_seen.Clear();
			return false;
		}
		if (phase == SideObjectivePhase.Hidden)
		{
			// Arm only an objective that is not revealed yet.
			_armed = snapshot.Revealed ? SideObjectiveSnapshot.None : snapshot;
			return false;
		}
		var matches = Seen(in snapshot);
		var finish = (phase == SideObjectivePhase.Progress || phase == SideObjectivePhase.ClaimReward)
			&& _armed.HasObjective
			&& _armed.SameObjective(in snapshot)
			&& !matches;
		// The arm is spent by any non-Hidden sample, whether or not it finished the reveal.
		_armed = SideObjectiveSnapshot.None;
		if (!matches)
		{
			_seen.Add(snapshot);
		}
		return finish;
	}

	private bool Seen(in SideObjectiveSnapshot snapshot)
	{
		for (var i = 0; i < _seen.Count; i++)
		{
			if (_seen[i].SameObjective(in snapshot))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The card reveal's visible-character cap for a refresh ridden here: held at zero while a reveal
	/// is pending, so the fresh build never flashes the objective early; uncapped (-1) when not typing.
	/// </summary>
	internal static int CardVisibleCharacters(bool revealPending, bool typing, int stockMaxVisible)
	{
		if (revealPending)
		{
			return 0;
		}
		if (!typing)
		{
			return -1;
		}
		// int.MaxValue is the stock value for no cap, so it maps to -1; a negative stock value
		// floors to 0.
		return stockMaxVisible < int.MaxValue ? System.Math.Max(0, stockMaxVisible) : -1;
	}
}
