/*
 * Holds the pure rules and bookkeeping for a blacksite raid, along with its diagnostic logging.
 * Custody rules turn escort and witness flags into a break cause, a release behaviour and a stage,
 * and a per-frame queue admits at most one member per frame. Deployment rules split members into
 * raiders and ship guards. For logs, formatting helpers build the text, and change, window and
 * detail-capture gates decide when a line is worth writing. Every log line goes through
 * BlacksiteDiagnostics, which checks the enable and mute settings, may hand the line to
 * BlacksiteHitchTracer to hold, and rate-limits by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteCustodyPolicy
{
    /// <summary>
    /// The checks run in a fixed priority: witness death, then knockdown (only when
    /// breakOnKnockdown is set), then escort death, then stun. For example, a knocked-down witness
    /// with breakOnKnockdown false and a dead escort gives EscortDead.
    /// </summary>
    internal static BlacksiteCustodyBreak Decide(bool escortAlive, bool escortStunned, bool knockedDown, bool witnessDead, bool breakOnKnockdown)
    {
        if (witnessDead) return BlacksiteCustodyBreak.WitnessDead;
        if (knockedDown && breakOnKnockdown) return BlacksiteCustodyBreak.Knockdown;
        if (!escortAlive) return BlacksiteCustodyBreak.EscortDead;
        return escortStunned ? BlacksiteCustodyBreak.EscortStunned : BlacksiteCustodyBreak.None;
    }

    /// <summary>
    /// Only witness death is special-cased, so every other cause, None included, picks Hiding
    /// inside the facility and Cower outside.
    /// </summary>
    internal static BlacksiteCustodyRelease Release(BlacksiteCustodyBreak cause, bool insideFacility)
    {
        if (cause == BlacksiteCustodyBreak.WitnessDead) return BlacksiteCustodyRelease.DeathOwnsBody;
        return insideFacility ? BlacksiteCustodyRelease.Hiding : BlacksiteCustodyRelease.Cower;
    }

    /// <summary>
    /// An assigned escort means Held whatever the last break was. Without one, a recorded break
    /// keeps the stage Broken for 15 seconds: 14.9 gives Broken, and 15.0 gives Free.
    /// </summary>
    internal static BlacksiteCustodyStage Stage(bool escortAssigned, BlacksiteCustodyBreak lastBreak, float secondsSinceBreak)
    {
        if (escortAssigned) return BlacksiteCustodyStage.Held;
        return lastBreak != BlacksiteCustodyBreak.None && secondsSinceBreak < 15f ? BlacksiteCustodyStage.Broken : BlacksiteCustodyStage.Free;
    }

    /// <summary>
    /// Custody can begin only from Free, and the 1.2 m take distance is inclusive.
    /// </summary>
    internal static bool CanBegin(BlacksiteCustodyStage stage, bool witnessAlive, bool escortAlive, float takeDistanceMetres)
    {
        return stage == BlacksiteCustodyStage.Free && witnessAlive && escortAlive && takeDistanceMetres <= 1.2f;
    }

    internal static bool CanApproachEscort(BlacksiteCustodyStage stage, bool escortEnabled, bool ableToWalk, bool playerAtHand)
    {
        return escortEnabled && ableToWalk && !playerAtHand && stage == BlacksiteCustodyStage.Free;
    }

    /// <summary>
    /// Any cause not listed, None included, maps to "none".
    /// </summary>
    internal static string BreakToken(BlacksiteCustodyBreak cause)
    {
        switch (cause)
        {
            case BlacksiteCustodyBreak.WitnessDead: return "witnessDead";
            case BlacksiteCustodyBreak.Knockdown: return "knockdown";
            case BlacksiteCustodyBreak.EscortDead: return "escortDead";
            case BlacksiteCustodyBreak.EscortStunned: return "escortStunned";
            case BlacksiteCustodyBreak.Cleanup: return "cleanup";
            default: return "none";
        }
    }
}
internal readonly struct BlacksiteMemberIntent
{
    internal readonly BlacksiteBehaviour Intent; internal readonly string Reason; internal readonly float Since; internal BlacksiteMemberIntent(BlacksiteBehaviour intent, string reason, float since) { Intent = intent; Reason = reason; Since = since; }
}

/// <summary>
/// Admits at most one member per frame. A member refused in the last frame that called Admit gets
/// the next frame's single slot ahead of everyone else. Example: in frame 10, A is admitted and B
/// is refused. In frame 11, B is reserved, so A is refused and B is admitted.
/// </summary>
internal sealed class BlacksiteDecisionQueue
{
    readonly System.Collections.Generic.List<ulong> _pending = new System.Collections.Generic.List<ulong>();
    readonly System.Collections.Generic.List<ulong> _reserved = new System.Collections.Generic.List<ulong>();
    readonly System.Collections.Generic.List<ulong> _refused = new System.Collections.Generic.List<ulong>();
    readonly System.Collections.Generic.List<ulong> _admitted = new System.Collections.Generic.List<ulong>();
    internal int Pending => _pending.Count;
    /// <summary>
    /// _frame starts at int.MinValue so the first Admit always starts a frame, and _free counts the
    /// unreserved slots left in that frame.
    /// </summary>
    int _frame = int.MinValue, _free;
    internal void Mark(ulong member) { if (!_pending.Contains(member)) _pending.Add(member); }
    internal bool Admit(ulong member, int frame)
    {
        if (frame != _frame) BeginFrame(frame);
        // A second Admit for the same member in the same frame returns false, even though the
        // member was admitted.
        if (_admitted.Contains(member)) return false;
        int reserved = _reserved.IndexOf(member);
        if (reserved >= 0) _reserved.RemoveAt(reserved);
        else if (_free > 0) _free--;
        else { Mark(member); if (!_refused.Contains(member)) _refused.Add(member); return false; }
        _admitted.Add(member); _pending.Remove(member); return true;
    }
    /// <summary>
    /// _admitted is left alone, so a member admitted this frame stays blocked until the frame
    /// changes.
    /// </summary>
    internal void Remove(ulong member) { _pending.Remove(member); _reserved.Remove(member); _refused.Remove(member); }
    /// <summary>
    /// Resetting _frame makes the next Admit start a fresh frame.
    /// </summary>
    internal void Clear() { _pending.Clear(); _reserved.Clear(); _refused.Clear(); _admitted.Clear(); _frame = int.MinValue; _free = 0; }
    void BeginFrame(int frame)
    {
        _frame = frame; _reserved.Clear();
        // Scans pending members in the order they were marked and reserves the first one refused
        // last frame, if any.
        for (int i = 0; i < _pending.Count && _reserved.Count < 1; i++)
            if (_refused.Contains(_pending[i])) _reserved.Add(_pending[i]);
        // _refused may only be cleared after the scan, because the scan reads it. _free then
        // becomes 0 when a slot is reserved and 1 otherwise.
        _refused.Clear(); _admitted.Clear(); _free = 1 - _reserved.Count;
    }
}

internal static class BlacksiteDeploymentPolicy
{
    internal const float GuardLeash = 12f; internal const byte BatonEquipment = 1, RifleEquipment = 2;
    /// <summary>
    /// A single member (or fewer) gets no guard, 2–3 members get one and 4 or more get two.
    /// </summary>
    internal static int GuardCount(int members) => members <= 1 ? 0 : members <= 3 ? 1 : 2;
    /// <summary>
    /// The last GuardCount indices are guards. With 5 members, indices 0–2 are raiders and indices
    /// 3–4 are ship guards.
    /// </summary>
    internal static BlacksiteDeploymentDuty Duty(int index, int members) => index < members - GuardCount(members) ? BlacksiteDeploymentDuty.Raider : BlacksiteDeploymentDuty.ShipGuard;
    /// <summary>
    /// Raiders always get the baton, and a ship guard gets the rifle only when one is available.
    /// </summary>
    internal static byte Equipment(BlacksiteDeploymentDuty duty, bool rifleAvailable) => duty == BlacksiteDeploymentDuty.ShipGuard && rifleAvailable ? RifleEquipment : BatonEquipment;
    internal static bool CanClaimObjective(bool objectiveOutside, bool enteredFacility) => !objectiveOutside || enteredFacility;
    /// <summary>
    /// The 12 m leash from the ship is inclusive, and pursuit needs the target to be outside.
    /// </summary>
    internal static bool CanGuardPursue(bool targetOutside, float distanceFromShip) => targetOutside && distanceFromShip <= GuardLeash;
    internal static bool LeashesDuty(BlacksiteJobKind kind) => kind == BlacksiteJobKind.Guard;
    /// <summary>
    /// Only guard jobs held by an outside ship guard are redirected, switching to the waypoint when
    /// BlacksitePatrolPolicy.InsideLeash rejects the route length.
    /// </summary>
    internal static Vector3 LeashedGoal(BlacksiteJobKind kind, bool outsideShipGuard, float routeMetres, Vector3 goal, Vector3 waypoint)
        => outsideShipGuard && LeashesDuty(kind) && !BlacksitePatrolPolicy.InsideLeash(routeMetres) ? waypoint : goal;
}
internal static class BlacksiteDiagnosticFormat
{
    internal const string None = "none", DroneTarget = "drone";
    internal static string V(Vector3 value) => value.ToString("0.00");
    internal static string B(Bounds value) => V(value.min) + "-" + V(value.max);
    /// <summary>
    /// Prepends each ancestor name and a slash, so the result reads root first, e.g.
    /// "Root/Child/Leaf", and a null transform gives "none".
    /// </summary>
    internal static string Path(Transform transform)
    {
        if (transform == null) return None; var text = new StringBuilder(transform.name);
        for (Transform parent = transform.parent; parent != null; parent = parent.parent) text.Insert(0, '/').Insert(0, parent.name);
        return text.ToString();
    }
    internal static string Blocker(Collider collider)
    {
        if (collider == null) return "blockerPath=none, layer=none, colliderType=none, convex=none, bounds=none";
        // Convexity only exists on MeshCollider, and every other collider type reports "none".
        string convex = (collider as MeshCollider) is MeshCollider mesh ? mesh.convex.ToString() : None;
        return $"blockerPath={Path(collider.transform)}, layer={collider.gameObject.layer}, " + "colliderType=" + collider.GetType().Name + ", convex=" + convex + ", bounds=" + B(collider.bounds);
    }
    /// <summary>
    /// A negative value is shown as "none" rather than a number.
    /// </summary>
    internal static string Seconds(float value) => value < 0f ? None : value.ToString("0.00");
    internal static string Target(PlayerControllerB player) => player == null ? None : "player:" + player.actualClientId;
    internal static string Target(EnemyAI enemy) => enemy == null ? None : "monster:" + enemy.GetType().Name;
}

// --- Diagnostic loggers --------------------------------------------------------------------
internal sealed class BlacksiteChangeGate
{
    /// <summary>
    /// Reports a slot only when its state string differs from the last reported one, and counts the
    /// suppressed repeats in between. Example: "a" is reported, two more "a" are folded, then "b"
    /// is reported with foldedSinceLast 2 and the counter resets.
    /// </summary>
    readonly Dictionary<(int Key, string SubKey), string> _last = new Dictionary<(int, string), string>();
    readonly Dictionary<(int Key, string SubKey), int> _folded = new Dictionary<(int, string), int>();
    /// <summary>
    /// A null subKey is its own slot, separate from any named subKey under the same key.
    /// </summary>
    internal bool ShouldReport(int key, string state, out int foldedSinceLast) => ShouldReport(key, null, state, out foldedSinceLast);
    internal bool ShouldReport(int key, string subKey, string state, out int foldedSinceLast)
    {
        var slot = (key, subKey);
        _folded.TryGetValue(slot, out foldedSinceLast);
        if (_last.TryGetValue(slot, out var last) && string.Equals(last, state, StringComparison.Ordinal))
        {
            _folded[slot] = foldedSinceLast + 1;
            // The out value is zero whenever the report is suppressed, so the count only surfaces
            // on the next reported change.
            foldedSinceLast = 0;
            return false;
        }
        _last[slot] = state;
        _folded[slot] = 0;
        return true;
    }
    internal void Reset() { _last.Clear(); _folded.Clear(); }
}

/// <summary>
/// Time-based gate, where the first occurrence of a key passes. Example with a 5 s interval: t=0 is
/// reported, t=2 and t=4 are folded, and t=5 is reported with foldedSinceLast 2 and the next slot
/// at 10.
/// </summary>
internal sealed class BlacksiteWindowGate
{
    readonly float _intervalSeconds;
    readonly Dictionary<int, float> _nextAt = new Dictionary<int, float>();
    readonly Dictionary<int, int> _folded = new Dictionary<int, int>();
    internal BlacksiteWindowGate(float intervalSeconds) { _intervalSeconds = intervalSeconds; }
    internal bool ShouldReport(int key, float now, out int foldedSinceLast)
    {
        _folded.TryGetValue(key, out foldedSinceLast);
        if (_nextAt.TryGetValue(key, out var at) && now < at)
        {
            _folded[key] = foldedSinceLast + 1;
            foldedSinceLast = 0;
            return false;
        }
        _nextAt[key] = now + _intervalSeconds;
        _folded[key] = 0;
        return true;
    }
    internal void Reset() { _nextAt.Clear(); _folded.Clear(); }
}

internal sealed class BlacksiteDetailCapture
{
    readonly Dictionary<int, float> _windowClosesAt = new Dictionary<int, float>();
    readonly Dictionary<int, float> _windowOpenedAt = new Dictionary<int, float>();
    readonly Dictionary<int, float> _capHitAt = new Dictionary<int, float>();
    float _configuredSeconds;
    internal float ConfiguredSeconds => _configuredSeconds;
    /// <summary>
    /// A negative value is clamped to zero, which disables opening, checking and closing windows.
    /// </summary>
    internal void Configure(float seconds) => _configuredSeconds = seconds < 0f ? 0f : seconds;
    internal bool IsOpen(int memberIndex, float now) => _configuredSeconds > 0f && _windowClosesAt.TryGetValue(memberIndex, out var until) && now < until;
    /// <summary>
    /// Returns whether the window is open after the call, and firstOpen is true only when a new
    /// window starts. With 2 s configured: opened at t=0 until 2, extended at 1.5 to 3.5 and at 3
    /// to 5. At 4.5 the extension is capped to 6 and reports "capped".
    /// </summary>
    internal bool Open(int memberIndex, string reason, float now, out bool firstOpen, out string capEvent)
    {
        firstOpen = false;
        capEvent = null;
        if (_configuredSeconds <= 0f) return false;
        // For one configured period after a cap, further calls leave the window alone. With the
        // trace above, a call at 5 is still open but not extended, and a window cannot reopen
        // before 6.5.
        if (_capHitAt.TryGetValue(memberIndex, out var hit) && now - hit < _configuredSeconds) return IsOpen(memberIndex, now);
        if (!_windowClosesAt.TryGetValue(memberIndex, out var until) || now >= until)
        {
            _windowClosesAt[memberIndex] = now + _configuredSeconds;
            _windowOpenedAt[memberIndex] = now;
            _capHitAt.Remove(memberIndex);
            firstOpen = true;
            return true;
        }
        var opened = _windowOpenedAt.TryGetValue(memberIndex, out var start) ? start : now;
        var extended = now + _configuredSeconds;
        var cap = opened + _configuredSeconds * 3f;
        if (extended > cap)
        {
            extended = cap;
            _capHitAt[memberIndex] = now;
            capEvent = "capped";
        }
        _windowClosesAt[memberIndex] = extended;
        return true;
    }
    /// <summary>
    /// Closing only happens when this is called after expiry, and the duration runs from the
    /// window's opening to now, not to its scheduled close.
    /// </summary>
    internal bool TryCloseExpired(int memberIndex, float now, out float duration)
    {
        duration = 0f;
        if (_configuredSeconds <= 0f) return false;
        if (!_windowClosesAt.TryGetValue(memberIndex, out var until)) return false;
        if (now < until) return false;
        // If the opening time is missing, it is taken as one configured period before the close
        // time.
        var opened = _windowOpenedAt.TryGetValue(memberIndex, out var start) ? start : until - _configuredSeconds;
        duration = now - opened;
        _windowClosesAt.Remove(memberIndex);
        _windowOpenedAt.Remove(memberIndex);
        return true;
    }
    internal void Reset() { _windowClosesAt.Clear(); _windowOpenedAt.Clear(); _capHitAt.Clear(); }
}

internal static class BlacksiteDiagnostics
{
    /// <summary>
    /// Missing configuration entries count as disabled and unmuted.
    /// </summary>
    internal static bool Enabled => TelviVia.Bootstrap.ContractsBootstrap.ShadowRaidDebugEnabled != null && TelviVia.Bootstrap.ContractsBootstrap.ShadowRaidDebugEnabled.Value;
    internal static bool OutputMuted => TelviVia.Bootstrap.ContractsBootstrap.BlacksiteUatOutputMuted != null && TelviVia.Bootstrap.ContractsBootstrap.BlacksiteUatOutputMuted.Value;
    internal static bool AllowLine()
    {
        if (!Enabled) return false;
        // Muted lines are still counted, so the tracer sees the volume that muting hides.
        if (OutputMuted) { BlacksiteHitchTracer.CountUatLine(); return false; }
        return true;
    }
    static readonly Dictionary<string, float> NextAllowedAt = new Dictionary<string, float>(StringComparer.Ordinal);

    internal static readonly BlacksiteDetailCapture DetailCapture = new BlacksiteDetailCapture();
    internal static void Reset() { NextAllowedAt.Clear(); DetailCapture.Reset(); }
    internal static bool IsDetailOpen(int diagnosticKey) => DetailCapture.IsOpen(diagnosticKey, Time.time);
    /// <summary>
    /// diagnosticKey selects the capture window, and memberIndex only appears in the text. Plain
    /// extensions log nothing, only a first open or a cap.
    /// </summary>
    internal static void OpenDetailWindow(int diagnosticKey, int memberIndex, string reason)
    {
        var now = Time.time;
        if (!DetailCapture.Open(diagnosticKey, reason, now, out var firstOpen, out var capEvent))
            return;

        if (firstOpen)
        {
            if (AllowLine()) Log("Capture", $"open member={memberIndex}, id={diagnosticKey}, reason={reason}, seconds={DetailCapture.ConfiguredSeconds:0.0}");
        }
        else if (capEvent != null)
        {
            if (AllowLine()) Log("Capture", $"open member={memberIndex}, id={diagnosticKey}, reason={reason}, seconds={DetailCapture.ConfiguredSeconds:0.0}, cap={capEvent}");
        }
    }

    internal static void CloseExpiredDetailWindow(int diagnosticKey, int memberIndex)
    {
        if (DetailCapture.TryCloseExpired(diagnosticKey, Time.time, out var duration) && AllowLine())
            Log("Capture", $"close member={memberIndex}, id={diagnosticKey}, seconds={duration:0.0}");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Log(string area, string message) => Write(area, message, hold: true);

    internal static void LogNow(string area, string message) => Write(area, message, hold: false);

    /// <summary>
    /// Every enabled, non-blank line is counted before the mute check. Log lets the tracer hold a
    /// line, and LogNow skips that step.
    /// </summary>
    static void Write(string area, string message, bool hold)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(message)) return;
        BlacksiteHitchTracer.CountUatLine();
        // Cost lines stay visible while output is muted.
        if (OutputMuted && !string.Equals(area, "Cost", StringComparison.Ordinal)) return;
        var source = area ?? "General";
        // Time.time becomes the era stamp passed to both the hold and the sink formatter.
        var era = Time.time;
        if (hold && BlacksiteHitchTracer.TryHold(source, era, message)) return;

        using (BlacksiteHitchTracer.Scope(BlacksiteHitchScope.UatSink))
        {
            var logger = TelviVia.Bootstrap.ContractsBootstrap.Log;
            // Without a logger the line is dropped silently.
            if (logger == null) return;
            logger.LogInfo(BlacksiteUatSink.Format(source, era, message));
        }
    }

    // Shared per-key rate limiter; the caller decides the format.
    internal static void LogRateLimited(string key, float minimumIntervalSeconds, string area, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // A blank message returns before the limiter, so it does not use up the key's interval.
        if (AllowRateLimited(string.IsNullOrWhiteSpace(key) ? area : key, minimumIntervalSeconds)) Log(area, message);
    }

    // Shared per-key rate-limit gate. The first qualifying occurrence passes immediately.
    internal static bool AllowRateLimited(string key, float minimumIntervalSeconds)
    {
        if (!Enabled) return false;
        var name = string.IsNullOrWhiteSpace(key) ? "General" : key;
        // Uses real time since startup, so unlike the capture windows, which use Time.time, the
        // interval is unaffected by time scale.
        var now = Time.realtimeSinceStartup;
        if (NextAllowedAt.TryGetValue(name, out var next) && now < next)
            return false;

        NextAllowedAt[name] = now + Mathf.Max(0.1f, minimumIntervalSeconds);
        return true;
    }
}
