namespace TelviVia.Contracts._Shared;

/// <summary>
/// The local claim sensing's reveal release: the edge into a progress or reward phase, once the
/// seeded time has passed, is the single edge a locally claimed objective's animation is released on.
/// </summary>
internal sealed class ContractHudLocalRevealPolicy
{
	/// <summary>
	/// NegativeInfinity lets the first edge release before any reseed.
	/// </summary>
	private float _seedUntil = float.NegativeInfinity;
	private bool _armed;

	internal void Reseed(float until) => _seedUntil = until;

	internal bool Observe(SideObjectivePhase phase, float now)
	{
		var progressing = phase == SideObjectivePhase.Progress || phase == SideObjectivePhase.ClaimReward;
		var edge = progressing && _armed && now >= _seedUntil;
		// Arming happens on any non-progress sample, so only a transition into progress is an
		// edge; staying in progress never releases again.
		_armed = !progressing;
		return edge;
	}
}
