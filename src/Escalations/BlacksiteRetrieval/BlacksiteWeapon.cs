using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using GameNetcodeStuff;
using Unity.Netcode;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Caps warning fire: each member fires at most two bursts per contact, and no member fires at a
/// contact that has attacked the squad. Both sets are bounded, so memory stays fixed however many
/// contacts appear.
/// </summary>
internal sealed class BlacksiteWarningFireMemo
{
    internal const int WarningBurstsPerEncounter = 2;
    internal const int MaxTrackedRows = 256;
    private readonly struct Pair : IEquatable<Pair>
    {
        private readonly ulong _contact, _owner;

        internal Pair(ulong contact, ulong owner)
        {
            _contact = contact; _owner = owner;
        }

        public bool Equals(Pair other) => _contact == other._contact && _owner == other._owner;

        public override bool Equals(object obj) => obj is Pair pair && Equals(pair);

        public override int GetHashCode() => _contact.GetHashCode() * 397 ^ _owner.GetHashCode();
    }

    private readonly Dictionary<Pair, int> _bursts = new();
    private readonly HashSet<Pair> _attacked = new();

    internal int TrackedCount => _bursts.Count + _attacked.Count;

    /// <summary>
    /// A pair never seen before may fire only while the burst table has room. Once 256 pairs are
    /// tracked, new pairs are refused while existing pairs keep their remaining count.
    /// </summary>
    internal bool MayFire(ulong contact, ulong member, ulong squad) =>
        !WasAttacked(contact, squad) &&
        (_bursts.TryGetValue(new Pair(contact, member), out int bursts)
            ? bursts < WarningBurstsPerEncounter : _bursts.Count < MaxTrackedRows);

    internal bool WasAttacked(ulong contact, ulong squad) => _attacked.Contains(new Pair(contact, squad));

    /// <summary>Count actual discharged warning salvos by a member at a distinct fleshy contact.</summary>
    internal int RecordBurst(ulong contact, ulong member)
    {
        Pair key = new(contact, member);
        _bursts.TryGetValue(key, out int current);
        // When the table is full, a new pair is reported as already at the limit instead of being
        // stored, so callers treat it as spent.
        if (current == 0 && _bursts.Count >= MaxTrackedRows) return WarningBurstsPerEncounter;
        _bursts[key] = ++current; return current;
    }

    /// <summary>
    /// Returns false both for a duplicate and when the set is full. After 256 rows, further attacks
    /// are not remembered, so MayFire may permit warning fire at those contacts.
    /// </summary>
    internal bool RecordAttack(ulong contact, ulong squad) =>
        _attacked.Count < MaxTrackedRows && _attacked.Add(new Pair(contact, squad));

    internal void Reset() { _bursts.Clear(); _attacked.Clear(); }
}

internal struct BlacksiteWeaponSnapshot : INetworkSerializable, IEquatable<BlacksiteWeaponSnapshot>
{
    internal BlacksiteWeaponState State;
    internal byte Magazine;
    internal byte Grenades;
    internal ushort Sequence;
    /// <summary>
    /// Values are clamped to 0..255 before the byte cast. For example, 300 grenades becomes 255,
    /// not 44. Sequence starts at 1, so a default snapshot, whose sequence is 0, never equals a
    /// created one.
    /// </summary>
    internal static BlacksiteWeaponSnapshot CreateReady(int magazine, int grenades) => new()
    {
        State = BlacksiteWeaponState.Ready,
        Magazine = (byte)Math.Max(0, Math.Min(byte.MaxValue, magazine)),
        Grenades = (byte)Math.Max(0, Math.Min(byte.MaxValue, grenades)),
        Sequence = 1
    };
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        // The enum goes on the wire as a single byte. Field order must match on both ends, and
        // State is written back only when reading.
        byte state = (byte)State;
        serializer.SerializeValue(ref state);
        serializer.SerializeValue(ref Magazine);
        serializer.SerializeValue(ref Grenades);
        serializer.SerializeValue(ref Sequence);
        if (serializer.IsReader) State = (BlacksiteWeaponState)state;
    }

    public bool Equals(BlacksiteWeaponSnapshot other) =>
        State == other.State && Magazine == other.Magazine && Grenades == other.Grenades && Sequence == other.Sequence;

    public override bool Equals(object obj) => obj is BlacksiteWeaponSnapshot other && Equals(other);

    public override int GetHashCode() => ((((byte)State * 397) ^ Magazine) * 397 ^ Grenades) * 397 ^ Sequence;
}

/// <summary>
/// The one place that decides whether two things stand in the same world place.
/// 
/// A world place is not a coordinate: two points close together may still be one inside the
/// building and one outside it. Comparing co-ordinates is the defect this class forbids.
/// </summary>
internal static class BlacksiteWorld
{
    // Every place the mission compares - an enemy, a prop, a player, a cart - states which side it
    // stands on through its own indoor/outdoor flag.
    internal static bool Outside(EnemyAI enemy) => enemy.isOutside;

    internal static bool Outside(GrabbableObject prop) => !prop.isInFactory;

    internal static bool Outside(PlayerControllerB player) => !player.isInsideFactory;

    internal static bool Outside(PayloadCartController cart) => cart.IsOutside;

    /// <summary>
    /// Checks components in a fixed order, cart then enemy then prop. An object with none of these,
    /// or a null object, returns the caller's fallback. Players are not resolved through this path.
    /// </summary>
    internal static bool Outside(NetworkObject obj, bool unknown) =>
        obj == null ? unknown :
        obj.GetComponent<PayloadCartController>() is { } cart ? Outside(cart) :
        obj.GetComponent<EnemyAI>() is { } enemy ? Outside(enemy) :
        obj.GetComponent<GrabbableObject>() is { } prop ? Outside(prop) :
        unknown;

    /// <summary>
    /// Whether a party using this entrance ends up outside: an entrance into the building leaves it
    /// inside, an exit leaves it outside.
    /// </summary>
    internal static bool AfterUsing(EntranceTeleport entrance) => !entrance.isEntranceToBuilding;

    internal static bool Same(EnemyAI a, EnemyAI b) => Outside(a) == Outside(b);

    internal static bool Same(PlayerControllerB player, EnemyAI enemy) =>
        Outside(player) == Outside(enemy);
}

/// <summary>
/// A terrain ladder the assault can be made to read as what it is: a way up and a way down, fixed in
/// place. It is authored from the markers on its mould -- its bottom, its top, and the plane the
/// climb rises out of.
/// </summary>
internal sealed class BlacksiteWorldLadder
{
    private readonly Transform _bottom;
    private readonly Transform _top;
    private readonly Transform _plane;
    private readonly Func<bool> _occupied;
    private Vector3[] _cached;
    private bool _checked;
    private bool _valid;
    private string _reason;

    internal BlacksiteWorldLadder(Transform bottom, Transform top, Transform plane, Func<bool> occupied = null)
    {
        _bottom = bottom; _top = top; _plane = plane; _occupied = occupied;
    }

    /// <summary>Whether somebody is climbing it now.</summary>
    internal bool Occupied => _occupied?.Invoke() ?? false;

    /// <summary>
    /// The passage queue for this ladder. Everything that climbs it registers on it.
    /// </summary>
    internal readonly BlacksitePassageQueue Queue = new(0.6f);

    /// <summary>
    /// The occupancy model. Two bodies cannot share a head-height stretch of column, so the number of
    /// bodies this ladder holds at once is bounded by its metres of rise.
    /// </summary>
    internal readonly BlacksiteWorldLadderColumn Column = new();

    /// <summary>
    /// Inactive or destroyed markers make the ladder unusable. Transform nulls use Unity's
    /// destroyed-object equality.
    /// </summary>
    internal bool Active => _bottom != null && _top != null && _plane != null && _bottom.gameObject.activeInHierarchy;

    internal Vector3 RungFacing { get; private set; }

    /// <param name="mask">The world-terrain mask navigation surfaces are raycast against.</param>
    internal bool TryPoints(int mask, out Vector3[] points, out string reason)
    {
        // Validation runs once and is cached, even when it fails, but Active is rechecked on every
        // call. A ladder that validated while inactive stays invalid.
        if (!_checked)
        {
            _checked = true;
            _valid = Validate(mask, out _cached, out _reason);
        }
        // Hands out a copy so that callers reversing or editing the points never corrupt the
        // cache.
        points = _cached == null ? null : (Vector3[])_cached.Clone();
        reason = _reason;
        return Active && _valid;
    }

    internal bool Validate(int mask, out Vector3[] points, out string reason)
    {
        points = null;
        reason = "ladder endpoint has no supported navigation";
        if (!Active || !BlacksiteLandingGeometry.TryFloorNav(_bottom.position, mask, out Vector3 bottom, 1.5f) ||
            !BlacksiteLandingGeometry.TryFloorNav(_top.position, mask, out Vector3 top, 1.5f))
            return false;
        // The rise must be between 1 m and 35 m inclusive. The pattern fails when top is below
        // bottom.
        if (top.y - bottom.y is < 1f or > 35f) { reason = "ladder height outside authored climb bounds"; return false; }

        // The plane marker gives the foot of the climb at the bottom's height and the platform above it
        // at the top's height.
        Vector3 foot = new(_plane.position.x, bottom.y, _plane.position.z);
        Vector3 platform = new(foot.x, top.y, foot.z);
        RungFacing = Vector3.ProjectOnPlane(_plane.forward, Vector3.up);
        // When the plane marker faces straight up or down, its flattened forward vector is near
        // zero, so the facing falls back to the bottom-to-foot direction.
        if (RungFacing.sqrMagnitude < .0001f) RungFacing = foot - bottom;
        RungFacing = RungFacing.normalized;
        points = [bottom, foot, platform, top];

        // Prove several discrete samples rather than only the two caps. This keeps the mould entirely
        // free of surrounding solids and rejects unstable placement before any member may use it.
        Transform body = BlacksitePhysicalStep.ProbeTransform;
        for (int i = 0; i < points.Length; i++)
        {
            if (!BlacksitePhysicalStep.CanOccupy(body, points[i], mask, out Collider hit))
            {
                reason = "ladder body blocked by " + hit?.name + " at " + points[i];
                return false;
            }
            if (i == 0) continue;
            // Segments are swept in steps of at most 12 cm. For example, 3 m becomes 25 steps.
            // Each step is tested in both directions, so a collider entered from either side is
            // caught.
            int steps = Mathf.CeilToInt(Vector3.Distance(points[i - 1], points[i]) / .12f);
            Vector3 previous = points[i - 1];
            for (int s = 1; s <= steps; s++)
            {
                Vector3 next = Vector3.Lerp(points[i - 1], points[i], s / (float)steps);
                if (!BlacksitePhysicalStep.ClearSegment(body, previous, next, mask, null, out hit) ||
                    !BlacksitePhysicalStep.ClearSegment(body, next, previous, mask, null, out hit))
                { reason = "ladder sweep blocked by " + hit?.name + " at " + next; return false; }
                previous = next;
            }
        }
        // The span is recorded only once the whole climb has proved clear. Until then the column
        // keeps no rise and allows only one occupant.
        Column.SetSpan(points[0].y, points[points.Length - 1].y);
        reason = null; return true;
    }

    // A navigation route names no rungs, and its elevation change is one long walk from one end of
    // the ladder to the other. Recognising a route as one of these ladders is how that stretch is
    // replaced by the ladder's own points.

    internal static readonly List<BlacksiteWorldLadder> All = [];

    /// <summary>
    /// The ladder, if any, a route between these two points is for: each point lies within three
    /// metres of one of the ladder's ends. Going down, the returned points are reversed.
    /// </summary>
    internal static bool TryMatch(Vector3 from, Vector3 to, int mask, out BlacksiteWorldLadder ladder,
        out Vector3[] points)
    {
        ladder = null;
        points = null;
        // Routes with less than 1 m of height change are never treated as ladder climbs.
        if (Mathf.Abs(to.y - from.y) < 1f) return false;
        foreach (BlacksiteWorldLadder candidate in All)
        {
            if (!candidate.Active) continue;
            bool rising = to.y > from.y;
            Vector3 lower = rising ? candidate._bottom.position : candidate._top.position;
            Vector3 upper = rising ? candidate._top.position : candidate._bottom.position;
            // Both route ends must lie within 3 m of the raw marker positions, not the snapped
            // navigation points. The first active match in list order wins.
            if (Vector3.Distance(from, lower) > 3f || Vector3.Distance(to, upper) > 3f) continue;
            if (!candidate.TryPoints(mask, out points, out _)) continue;
            if (!rising) Array.Reverse(points);
            ladder = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces the ends of every stretch of a queued route between a ladder's two ends with the
    /// ladder's own end points.
    /// </summary>
    internal static void ExpandRoute(Vector3[] corners, int mask)
    {
        // Edits corners in place and keeps the array length. Only the two ends of a matched
        // stretch move, not the inner points of the climb.
        for (int i = 1; i < corners.Length; i++)
        {
            if (TryMatch(corners[i - 1], corners[i], mask, out _, out Vector3[] points))
            {
                corners[i - 1] = points[0];
                corners[i] = points[points.Length - 1];
            }
        }
    }
}
