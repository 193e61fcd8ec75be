using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// One subject's line in a member's picture. Shared with the spectator
/// renderer, which snapshots the same rows.
internal sealed class BlacksiteWorldRow
{
    // The membership mask is 32 bits wide.
    internal const int SlotCount = 32;

    internal ulong Key;
    internal object Subject;
    internal BlacksiteWorldClass Class;
    internal BlacksiteWorldSource Source;
    internal Vector3 Position, Velocity;

    // Whether the subject was last placed outside.
    internal bool Outside;
    internal float SeenAt;
    /// <summary>
    /// Negative infinity means no sample yet, so the first Saw always counts as a new track.
    /// </summary>
    internal float SawAt = float.NegativeInfinity;
    internal ulong SeenBy;
    internal uint SightMask;
    internal uint AnnouncedMask;

    // Bumped when a track starts, the subject changes between inside and
    // outside, or it has moved more than four metres since the last bump.
    internal int Revision;

    private Vector3 _sawPosition;
    private bool _velocitySampled;
    private Vector3 _revisionAnchor;

    // Member slot -> when they last saw it.
    private readonly float[] _memberSawAt = new float[SlotCount];

    internal BlacksiteWorldRow()
    {
        // Every slot starts as never having sampled this subject.
        for (int i = 0; i < SlotCount; i++) _memberSawAt[i] = float.NegativeInfinity;
    }

    internal bool InSight => SightMask != 0;
    internal bool SeenByMember(int slot) => (uint)slot < SlotCount && (SightMask & (1u << slot)) != 0;

    // Negative infinity for a slot out of range or one that never sampled this
    // subject.
    internal float MemberSawAt(int slot) =>
        (uint)slot < (uint)_memberSawAt.Length ? _memberSawAt[slot] : float.NegativeInfinity;
    internal float Age(float now) => now - SeenAt;

    // Live truth is certainty; every other source fades completely over the
    // memory time.
    internal float Confidence(float now)
        => Source == BlacksiteWorldSource.Live ? 1 : Mathf.Clamp01(1 - Age(now) / BlacksiteWorldModel.MemorySeconds);

    /// <summary>
    /// The extrapolation time comes from BlacksiteSightPolicy, not from raw age.
    /// </summary>
    internal Vector3 PredictedPosition(float now) => Position +
        Velocity * BlacksiteSightPolicy.PredictionElapsed(now, SeenAt);

    // True once per member slot, the first time it is announced to them.
    internal bool Announce(int slot)
    {
        if ((uint)slot >= SlotCount) return false;
        uint bit = 1u << slot;
        if ((AnnouncedMask & bit) != 0) return false;
        AnnouncedMask |= bit;
        return true;
    }

    internal void Place(Vector3 position, bool outside, ulong by, float now, bool newTrack)
    {
        // Indoors is a claim about building geometry, not about motion, and a
        // subject that changes their answer mid-report is telling the truth
        // about a change.
        if (newTrack || outside != Outside || (position - _revisionAnchor).sqrMagnitude > 16)
        { Revision++; _revisionAnchor = position; }
        Position = position;
        Outside = outside;
        SeenAt = now;
        SeenBy = by;
    }

    internal void Sample(Vector3 position, int slot, float now, bool newTrack, float smoothing) {
        // dt is infinite on the first sample, but newTrack covers that case.
        float dt = now - SawAt;
        if (newTrack) {
            Velocity = Vector3.zero;
            _velocitySampled = false;
        } else if (dt > 0) {
            Vector3 sample = (position - _sawPosition) / dt;
            // The first sample after a reset is taken as it is; after that the estimate blends.
            // With smoothing 0.5, an estimate of 2 and a sample of 4 give 3.
            Velocity = _velocitySampled ? Velocity + (sample - Velocity) * smoothing : sample;
            _velocitySampled = true;
        }
        _sawPosition = position;
        SawAt = now;
        // An out-of-range slot still updates the motion track but marks no member as seeing it.
        if ((uint)slot >= SlotCount) return;
        SightMask |= 1u << slot;
        _memberSawAt[slot] = now;
    }

    // Nothing anchors a hand-out across checks, so the reporter's own velocity
    // is dropped rather than imputed.
    internal void Unsample() {
        Velocity = Vector3.zero;
        _velocitySampled = false;
    }

    /// <summary>
    /// No range check here: a slot of 32 or more would shift by slot mod 32 and clear some other
    /// member's bit.
    /// </summary>
    internal void Hide(int slot) => SightMask &= ~(1u << slot);

    // The member is gone, so their mask bit is no longer theirs to keep. Left
    // set, the bit would hand everything the departed member saw to whoever
    // fills their slot next.
    internal void ReleaseSlot(int slot)
    {
        uint bit = 1u << slot;
        SightMask &= ~bit;
        // A witness keeps its announced bit, so the member filling the slot is not announced to
        // again.
        if (Class != BlacksiteWorldClass.Witness) AnnouncedMask &= ~bit;
        _memberSawAt[slot] = float.NegativeInfinity;
    }
}

/// The shared picture of the situation. Pure data: no game objects, so the
/// revision and hand-out rules are testable on their own.
internal sealed class BlacksiteWorldModel
{
    // How long a hand-out keeps saying anything at all. A stale row is rendered
    // dim and aged rather than dropped.
    internal const float MemorySeconds = 14f;

    // Gun reports and the ping are situations, not enemies.
    internal const ulong StimulusKey = ulong.MaxValue;
    /// <summary>
    /// These reserved keys sit at the top of the range, apart from subject keys.
    /// </summary>
    internal const ulong DroneKey = StimulusKey - 1;

    // A position only has to be believed to within a few metres.
    internal const float RevisionMoveMetres = 4f;

    // Weight a new velocity sample gets against the running estimate.
    private const float VelocitySmoothing = 0.5f;

    // Per-kind decay: Live is authoritative; every other provenance dims out
    // over MemorySeconds.
    internal static bool Expired(BlacksiteWorldSource source, float seenAt, float now)
        => source != BlacksiteWorldSource.Live && now - seenAt > MemorySeconds;

    private readonly List<BlacksiteWorldRow> _rows = new();
    private readonly Dictionary<ulong, BlacksiteWorldRow> _byKey = new();

    internal IReadOnlyList<BlacksiteWorldRow> Rows => _rows;

    // Strictly rises whenever a threat-class row is added, reacquired, lost,
    // reclassified or forgotten.
    internal int ChangeCount { get; private set; }

    internal bool TryGet(ulong key, out BlacksiteWorldRow row) => _byKey.TryGetValue(key, out row);

    // Whether anyone's picture holds a person or thing to fear. A world of only
    // witnesses and a landing crate is still one nobody needs answers from.
    internal bool HasThreat {
        get {
            for (int i = 0; i < _rows.Count; i++) if (IsThreat(_rows[i].Class)) return true;
            return false;
        }
    }

    // The newest threat row, as long as this member sees none of the threat
    // rows themselves.
    internal bool TryGetAlert(int slot, out BlacksiteWorldRow alert)
    {
        alert = null;
        for (int i = 0; i < _rows.Count; i++) {
            BlacksiteWorldRow row = _rows[i];
            if (!IsThreat(row.Class)) continue;
            // As soon as this member sees any threat row, there is no alert, even if a newer one
            // was found earlier.
            if (row.SeenByMember(slot)) { alert = null; return false; }
            if (alert == null || row.SeenAt > alert.SeenAt) alert = row;
        }
        return alert != null;
    }

    // Monster-kind, never just non-townsperson: the loading bay holds crates.
    private static bool IsThreat(BlacksiteWorldClass cls)
        => cls == BlacksiteWorldClass.Player || cls == BlacksiteWorldClass.Monster ||
           cls == BlacksiteWorldClass.Unknown || cls == BlacksiteWorldClass.Drone;

    /// A member expressed their own knowledge. Direct perception outranks
    /// every report.
    internal BlacksiteWorldChange Saw(
        ulong key,
        object subject,
        BlacksiteWorldClass cls,
        Vector3 position,
        bool outside,
        ulong observer,
        int observerSlot,
        float now)
    {
        if (!_byKey.TryGetValue(key, out var row))
        {
            row = Add(key, subject, cls, BlacksiteWorldSource.Saw, position, outside, observer, now);
            row.Sample(position, observerSlot, now, true, VelocitySmoothing);
            return BlacksiteWorldChange.New;
        }
        // Only a subject out of everyone's sight for more than 0.35 s starts a new track. This
        // resets its velocity and bumps ChangeCount for a threat.
        bool newTrack = !row.InSight && now - row.SawAt > 0.35f;
        Adopt(row, subject, cls);
        // A Live row keeps its Live source even when it is also seen.
        if (row.Source != BlacksiteWorldSource.Live) row.Source = BlacksiteWorldSource.Saw;
        row.Sample(position, observerSlot, now, newTrack, VelocitySmoothing);
        row.Place(position, outside, observer, now, newTrack);
        if (newTrack) { if (IsThreat(row.Class)) ChangeCount++; return BlacksiteWorldChange.Reacquired; }
        return BlacksiteWorldChange.Refreshed;
    }

    internal void Unseen(ulong key, int observerSlot, float now) {
        if (!_byKey.TryGetValue(key, out var row) || !row.SeenByMember(observerSlot)) return;
        // A sighting within the last 0.35 s holds, so a one-frame occlusion does not flicker
        // sight.
        if (now - row.MemberSawAt(observerSlot) <= 0.35f) return;
        row.Hide(observerSlot);
        // Counts as a change only when the last member loses sight of a threat.
        if (!row.InSight && IsThreat(row.Class)) ChangeCount++;
    }

    internal BlacksiteWorldChange Heard(
        ulong key,
        object subject,
        BlacksiteWorldClass cls,
        Vector3 position,
        bool outside,
        ulong observer,
        float now)
        => Report(key, subject, cls, BlacksiteWorldSource.Heard, position, outside, observer, now);

    internal BlacksiteWorldChange Told(
        ulong key,
        object subject,
        BlacksiteWorldClass cls,
        Vector3 position,
        bool outside,
        ulong observer,
        float now)
        => Report(key, subject, cls, BlacksiteWorldSource.Told, position, outside, observer, now);

    // Authoritative truth from the platform. Never overwritten by a hand-out.
    internal void Live(
        ulong key,
        object subject,
        BlacksiteWorldClass cls,
        Vector3 position,
        bool outside,
        float now)
    {
        if (!_byKey.TryGetValue(key, out var row))
        {
            Add(key, subject, cls, BlacksiteWorldSource.Live, position, outside, 0, now);
            return;
        }
        row.Subject = subject;
        Reclass(row, cls);
        row.Source = BlacksiteWorldSource.Live;
        // Live truth never starts a new track, so only real movement or a flip between inside and
        // outside bumps Revision.
        row.Place(position, outside, 0, now, false);
    }

    /// Removes one row; returns whether there was one.
    internal bool Forget(ulong key)
    {
        if (!_byKey.TryGetValue(key, out var row)) return false;
        _byKey.Remove(key);
        _rows.Remove(row);
        if (IsThreat(row.Class)) ChangeCount++;
        return true;
    }

    // Clears every row. If any row was threat-class, the count steps so waiting
    // reveals repaint.
    internal void Reset()
    {
        if (HasThreat) ChangeCount++;
        _rows.Clear();
        _byKey.Clear();
    }

    internal int Expire(float now, List<BlacksiteWorldRow> expired) {
        int removed = 0;
        // Iterates backwards so RemoveAt does not skip rows. Expired rows go to the caller's list,
        // which is not cleared here.
        for (int i = _rows.Count - 1; i >= 0; i--) {
            var row = _rows[i];
            if (!Expired(row.Source, row.SeenAt, now)) continue;
            _rows.RemoveAt(i);
            _byKey.Remove(row.Key);
            expired.Add(row);
            if (IsThreat(row.Class)) ChangeCount++;
            removed++;
        }
        return removed;
    }

    internal void ReleaseSlot(int slot)
    {
        if ((uint)slot >= BlacksiteWorldRow.SlotCount) return;
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].ReleaseSlot(slot);
    }

    // A report never overrides a subject someone has in sight, nor Live truth.
    private BlacksiteWorldChange Report(
        ulong key,
        object subject,
        BlacksiteWorldClass cls,
        BlacksiteWorldSource source,
        Vector3 position,
        bool outside,
        ulong observer,
        float now)
    {
        if (!_byKey.TryGetValue(key, out var row))
        {
            Add(key, subject, cls, source, position, outside, observer, now);
            return BlacksiteWorldChange.New;
        }
        // Reports return None rather than touching a sighted or Live row.
        if (row.InSight || row.Source == BlacksiteWorldSource.Live) return BlacksiteWorldChange.None;
        Adopt(row, subject, cls);
        row.Source = source;
        // Whatever velocity the last account had is now too stale to anchor the
        // next hand-out, so it is dropped.
        row.Unsample();
        row.Place(position, outside, observer, now, false);
        return BlacksiteWorldChange.Refreshed;
    }

    private BlacksiteWorldRow Add(
        ulong key,
        object subject,
        BlacksiteWorldClass cls,
        BlacksiteWorldSource source,
        Vector3 position,
        bool outside,
        ulong observer,
        float now)
    {
        var row = new BlacksiteWorldRow
        {
            Key = key, Subject = subject, Class = cls, Source = source
        };
        // The first placement always bumps Revision from its default of 0.
        row.Place(position, outside, observer, now, true);
        _rows.Add(row);
        _byKey.Add(key, row);
        if (IsThreat(cls)) ChangeCount++;
        return row;
    }

    private void Adopt(BlacksiteWorldRow row, object subject, BlacksiteWorldClass cls)
    {
        if (row.Subject == null) row.Subject = subject;
        // An unclassified row takes the class of the account that names it.
        if (row.Class == BlacksiteWorldClass.Unknown) Reclass(row, cls);
    }

    private void Reclass(BlacksiteWorldRow row, BlacksiteWorldClass cls)
    {
        if (row.Class == cls) return;
        // A change between two non-threat classes leaves the count alone.
        if (IsThreat(row.Class) || IsThreat(cls)) ChangeCount++;
        row.Class = cls;
    }
}
