/*
 * Decides whether the server can play a chainsaw finisher, and plays that finisher's gore audio
 * locally. On the server, each clearance refresh predicts where the lunge will put Bundy and the
 * victim. It then tests three body variants against level geometry and caches the results for the
 * current forced-critical generation and victim. Clearance checks and variant selection both read
 * that cache. On the audio side, a begin call builds a schedule from the finisher timeline, and
 * per-frame updates fire the impact, bed and removal beats once each against the shared finisher
 * clock. They also fade the looping bed and move the saw muffle envelope. The kill cue is held
 * back while gore audio is active, and late beats are seeked into using temporary layered sources.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Payload;
using TelviVia.Core;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Loads the material lazily and caches it. It tries the exact address first, then the first
    /// asset name that contains the address ignoring case and actually loads. A material that
    /// cannot be found sets a latch, so later calls return null at once instead of rescanning the
    /// bundle.
    /// </summary>
    private Material ResolveBloodyChainsawMaterial()
    {
        if (_bloodyChainsawMaterial != null)
        {
            return _bloodyChainsawMaterial;
        }

        if (_bloodyChainsawMaterialUnavailable)
        {
            return null;
        }

        var assets = BundyPlugin.ModAssets;
        // A missing bundle warns only once and does not set the unavailable latch, so a later call
        // retries once the bundle is loaded.
        if (assets == null)
        {
            if (!_bloodyChainsawBundleWarned)
            {
                _bloodyChainsawBundleWarned = true;
                LogWarning(
                    $"Bloody chainsaw material unavailable: Bundy's asset bundle is not loaded."
                );
            }

            return null;
        }

        _bloodyChainsawMaterial = assets.LoadAsset<Material>(BloodyChainsawMaterialAddress);
        if (_bloodyChainsawMaterial == null)
        {
            // Fallback scan for when the bundle stores the material under a longer path that
            // contains the address.
            var names = assets.GetAllAssetNames();
            for (var i = 0; i < names.Length; i++)
            {
                if (names[i].IndexOf(
                        BloodyChainsawMaterialAddress,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _bloodyChainsawMaterial = assets.LoadAsset<Material>(names[i]);
                    if (_bloodyChainsawMaterial != null)
                    {
                        break;
                    }
                }
            }
        }

        if (_bloodyChainsawMaterial == null)
        {
            // Latching here keeps the name scan and the warning from repeating every time the
            // material is asked for.
            _bloodyChainsawMaterialUnavailable = true;
            LogWarning(
                $"Bloody chainsaw material unavailable: '{BloodyChainsawMaterialAddress}'" +
                " was not in the bundle."
            );
        }

        return _bloodyChainsawMaterial;
    }

    /// <summary>
    /// Server-only. It refreshes the cached per-variant fit results, then asks the policy for any
    /// variant, passing -1 as the preferred index.
    /// </summary>
    private bool HasChainsawFinisherClearance(PlayerControllerB victim)
    {
        if (!IsServer
            || !IsLivingPlayer(victim))
        {
            return false;
        }

        RefreshChainsawFinisherClearance(victim);
        // A non-negative result is taken to mean at least one variant fits.
        if (BundyFinisherClearancePolicy.SelectVariant(-1, _finisherClearanceFits) >= 0)
        {
            return true;
        }

        // The skip line is written once per forced-critical generation, so repeated checks during
        // one attempt do not flood the log.
        if (_finisherClearanceSkippedGeneration != _forcedCriticalGeneration)
        {
            _finisherClearanceSkippedGeneration = _forcedCriticalGeneration;
            WriteFinisherPlaytestLine(
                $"BundyFinisherClearance skipped: victim={PlayerLabel(victim)}, pin={FormatVector(_finisherClearancePin)}, " +
                $"neck={FinisherClearanceBlockerLabel(0)}, " +
                $"saw={FinisherClearanceBlockerLabel(1)}, " +
                $"stab={FinisherClearanceBlockerLabel(2)}.");
        }

        return false;
    }

    /// <summary>
    /// Uses the plugin logger when it exists; otherwise it falls back to Unity's console, with this
    /// object as context.
    /// </summary>
    private void WriteFinisherPlaytestLine(string message)
    {
        if (BundyPlugin.Log != null)
        {
            BundyPlugin.Log.LogInfo($"[{VariantName}] [BundyFinisherPlaytest] {message}");
        }
        else
        {
            Debug.Log($"[{VariantName}] [BundyFinisherPlaytest] {message}", this);
        }
    }

    /// <summary>
    /// Substitutes a blocked preferred variant by the shared ladder when the
    /// envelope check has run; passes the preferred index through otherwise.
    /// </summary>
    protected int SelectClearChainsawFinisherBodyIndex(int preferred)
    {
        // Clearance is only computed on the server, so clients keep the preferred index untouched.
        if (!IsServer)
        {
            return preferred;
        }

        // The cached fits count as fresh only if they were computed in this generation and within
        // the refresh window; otherwise the policy is told they are stale.
        var refreshed = _finisherClearanceGeneration == _forcedCriticalGeneration &&
                        Time.time - _finisherClearanceCheckedAt < FinisherClearanceRefreshSeconds;
        var accepted = BundyFinisherClearancePolicy.ResolveBeginVariant(preferred, _finisherClearanceFits, refreshed);
        // The log names the blocker of the rejected preferred variant, for example "<no
        // floor>@2.50m".
        if (accepted != preferred)
        {
            WriteFinisherPlaytestLine(
                $"BundyFinisherClearance substituted: preferred={preferred} blocked by " +
                $"{FinisherClearanceBlockerLabel(preferred)} -> {accepted}.");
        }

        return accepted;
    }

    /// <summary>
    /// Recomputes the three variant fits, unless a result for the same generation and player index
    /// is younger than FinisherClearanceRefreshSeconds. The stamp is written before the work, so
    /// calls that follow in the same window reuse this result.
    /// </summary>
    private void RefreshChainsawFinisherClearance(PlayerControllerB victim)
    {
        if (!IsServer
            || !IsLivingPlayer(victim))
        {
            return;
        }

        var playerIndex = GetPlayerIndex(victim);
        if (_finisherClearanceGeneration == _forcedCriticalGeneration
            && _finisherClearancePlayerIndex == playerIndex
            && Time.time - _finisherClearanceCheckedAt < FinisherClearanceRefreshSeconds)
        {
            return;
        }

        _finisherClearanceGeneration = _forcedCriticalGeneration;
        _finisherClearancePlayerIndex = playerIndex;
        _finisherClearanceCheckedAt = Time.time;

        // Preview the swing root and victim rotation for this lunge before
        // committing to it.
        PreviewChainsawFinisherRoot(victim, out var previewRoot, out var previewForward);
        // The victim's pin is derived from the predicted root and facing, not their current
        // transform, so the test matches where the pair will stand.
        var pairedVictimRotation = GetPairedVictimRotation(victim, previewRoot, previewForward);
        var pin = GetPairedVictimOrigin(victim, pairedVictimRotation, previewRoot);
        _finisherClearancePin = pin;

        var mask = PayloadCartGroundSampler.SurfaceMask;
        // Body indices 0, 1 and 2 are logged as neck, saw and stab. Each slot is cleared first so
        // labels never show a blocker from an earlier refresh.
        for (var bodyIndex = 0; bodyIndex < 3; bodyIndex++)
        {
            _finisherClearanceBlockers[bodyIndex] = null;
            _finisherClearanceBlockerDistances[bodyIndex] = 0f;
            _finisherClearanceFailures[bodyIndex] = null;

            var fits = CheckChainsawFinisherEnvelope(bodyIndex, pin, pairedVictimRotation, mask);
            // Geometry alone is not enough: a variant that fits but is not selectable is stored as
            // blocked and tagged "<unavailable>".
            if (fits && !IsChainsawFinisherBodyIndexSelectable(bodyIndex))
            {
                fits = false;
                _finisherClearanceFailures[bodyIndex] = "<unavailable>";
            }

            _finisherClearanceFits[bodyIndex] = fits;
        }
    }

    /// <summary>
    /// Runs three tests in order and stops at the first failure: a standing capsule overlap at the
    /// pin, a capsule sweep along the envelope's offset, and a floor ray under the swept end. Each
    /// failure records a collider, a distance or a tag for the log label.
    /// </summary>
    private bool CheckChainsawFinisherEnvelope(
        int bodyIndex, Vector3 pin, Quaternion rotation, int mask)
    {
        var envelope = BundyFinisherClearancePolicy.GetEnvelope(bodyIndex);

        // Capsule endpoints are sphere centres with a radius of 0.3. The bottom centre at 0.45
        // keeps the capsule 0.15 above the pin's floor. The top centre at Top - 0.3 makes the
        // capsule reach exactly envelope.Top; for example, Top 2.0 gives a centre at 1.7.
        var bottom = pin + Vector3.up * 0.45f;
        var top = pin + Vector3.up * (envelope.Top - 0.3f);
        // CheckCapsule is the cheap yes/no test; the non-alloc overlap runs only on failure, to
        // find a collider to name.
        if (Physics.CheckCapsule(bottom, top, 0.3f, mask, QueryTriggerInteraction.Ignore))
        {
            if (Physics.OverlapCapsuleNonAlloc(
                    bottom, top, 0.3f, _finisherClearanceOverlap, mask, QueryTriggerInteraction.Ignore) > 0)
            {
                _finisherClearanceBlockers[bodyIndex] = _finisherClearanceOverlap[0];
                // Clears the shared buffer slot so it does not keep a collider reference between
                // checks.
                _finisherClearanceOverlap[0] = null;
            }

            // The tag is set even when a collider was found; the label prefers the collider's name
            // whenever one exists.
            _finisherClearanceFailures[bodyIndex] = "<overlap>";
            return false;
        }

        // The envelope's lateral and forward offsets are local to the victim's paired rotation, so
        // x is sideways and z is forward.
        var direction = rotation * new Vector3(
            envelope.Lateral,
            0f,
            envelope.Forward);
        var distance = direction.magnitude;
        // The sweep covers the whole offset; a hit records where along it the blocker sits.
        if (Physics.CapsuleCast(
                bottom,
                top,
                0.3f,
                direction / distance,
                out var hit,
                distance,
                mask,
                QueryTriggerInteraction.Ignore))
        {
            _finisherClearanceBlockers[bodyIndex] = hit.collider;
            _finisherClearanceBlockerDistances[bodyIndex] = hit.distance;
            return false;
        }

        // The far end of the envelope needs a floor under it.
        var north = pin + direction;
        // The ray starts one unit above the far point and reaches 2.5 down, so floor must exist
        // between 1 above and 1.5 below that point.
        if (!Physics.Raycast(
                north + Vector3.up, Vector3.down, 2.5f, mask, QueryTriggerInteraction.Ignore))
        {
            _finisherClearanceFailures[bodyIndex] = "<no floor>";
            _finisherClearanceBlockerDistances[bodyIndex] = 2.5f;
            return false;
        }

        return true;
    }

    private string FinisherClearanceBlockerLabel(int bodyIndex)
    {
        var blocker = _finisherClearanceBlockers[bodyIndex] != null
            ? ColliderLabel(_finisherClearanceBlockers[bodyIndex])
            : _finisherClearanceFailures[bodyIndex];
        return $"{blocker}@{_finisherClearanceBlockerDistances[bodyIndex]:F2}m";
    }

    /// <summary>
    /// Predicts the lunge root as if Bundy turned toward the victim for one frame, at up to 720
    /// degrees per second. It then backs off from the victim along that facing and grounds the
    /// point. The move from the current position is limited to the max snap distance: with maxSnap
    /// 1 and a grounded root 3 m away, root moves 1 m toward it.
    /// </summary>
    private void PreviewChainsawFinisherRoot(
        PlayerControllerB victim,
        out Vector3 root,
        out Vector3 forward)
    {
        root = transform.position;
        var toVictim = victim.transform.position - root;
        toVictim.y = 0f;
        var predictedRotation = transform.rotation;
        // With the victim almost directly over Bundy there is no usable horizontal direction for
        // LookRotation, so the current rotation is kept.
        if (toVictim.sqrMagnitude >= 0.001f)
        {
            predictedRotation = Quaternion.RotateTowards(
                predictedRotation,
                Quaternion.LookRotation(toVictim, Vector3.up),
                Mathf.Max(0f, 720f) * Time.deltaTime);
        }

        forward = predictedRotation * Vector3.forward;
        forward.y = 0f;
        // Two fallbacks keep forward non-zero before it is normalized: first the direction to the
        // victim, then world forward.
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = toVictim;
        }

        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.forward;
        }

        forward.Normalize();
        var groundedRoot = ResolveGroundedPairedRoot(
            victim.transform.position - forward * GetPairedFinisherRootBackoff(),
            victim);
        var offset = groundedRoot - root;
        // A non-finite grounded result leaves the root at Bundy's current position.
        if (IsFinite(offset))
        {
            var maxSnap = Mathf.Max(0.1f, GetPairedFinisherMaxRootSnapDistance());
            root = offset.sqrMagnitude > maxSnap * maxSnap
                ? root + Vector3.ClampMagnitude(offset, maxSnap)
                : groundedRoot;
        }
    }

    /// <summary>
    /// Gain may exceed 1 (the default is 1.8, up to FinisherGoreMaxGain); the seek path handles
    /// values above 1 by stacking sources.
    /// </summary>
    private static float FinisherGoreVolume
    {
        get
        {
            var configured = BundyPlugin.ModConfig?.ChainsawFinisherGoreVolume?.Value ?? 1.8f;
            return Mathf.Clamp(configured * 1f, 0f, FinisherGoreMaxGain);
        }
    }

    /// <summary>
    /// Gore audio needs cutting audio to be enabled and the catalog's gore set to be loaded.
    /// </summary>
    private static bool FinisherGoreAudioEnabled
        => FinisherCuttingAudioEnabled && BundyAudioCatalog.HasFinisherGoreSet;

    /// <summary>The muffle depth, 0 = open, 1 = fully damped, envelope-smoothed.</summary>
    private float SawEngineMuffle01 => _sawMuffleCurrent;

    /// <summary>
    /// One-pole smoothing toward 1 while the saw is cutting with gore audio on, and toward 0
    /// otherwise. The step is 1 - exp(-dt/tau), with the attack time when rising and the release
    /// time when falling; dt equal to tau moves about 63% of the gap. Values below 0.001 snap to
    /// zero so the envelope actually settles.
    /// </summary>
    private void UpdateSawMuffle(float dt)
    {
        var engage = IsSawCuttingActive && FinisherGoreAudioEnabled;
        var target = engage ? 1f : 0f;
        var timeConstant = target > _sawMuffleCurrent ? FinisherGoreMuffleAttackSeconds : FinisherGoreMuffleReleaseSeconds;
        _sawMuffleCurrent = Mathf.Lerp(
            _sawMuffleCurrent,
            target,
            1f - Mathf.Exp(-dt / Mathf.Max(0.01f, timeConstant)));
        if (_sawMuffleCurrent < 0.001f)
        {
            _sawMuffleCurrent = 0f;
        }

        // Logs only on changes between engaged and released, not every frame.
        if (engage != _sawMuffleEngagedLogged)
        {
            _sawMuffleEngagedLogged = engage;
            LogInfo(
                $"FinisherSawMuffle {(engage ? "engaged" : "released")}: depth={_sawMuffleCurrent:F2}, " +
                $"cutoff={FinisherGoreMuffleCutoffHz:F0}Hz, cuttingAudioEnabled={FinisherCuttingAudioEnabled}, " +
                $"goreSetLoaded={BundyAudioCatalog.HasFinisherGoreSet}.");
        }
    }

    /// <summary>
    /// Starts a fresh local gore schedule. Any previous one is hard-stopped and the emitter is
    /// rebuilt at the victim, so a re-entry does not replay beats.
    /// </summary>
    private void BeginFinisherGoreAudioLocal(in BundyFinisherTimeline timeline, int bodyIndex, string pairedActionId, PlayerControllerB victim)
    {
        if (!FinisherGoreAudioEnabled)
        {
            return;
        }

        // A re-entry must start the schedule clean so no beat plays twice.
        EndFinisherGoreAudioLocal("re-entry", hardStop: true);
        DestroyFinisherGoreEmitter();
        EnsureFinisherGoreEmitter(victim);

        // The removal clip is picked before the schedule is built, because the schedule shifts the
        // removal beat by that clip's peak time (removeLead); with no clip the lead is 0.
        _finisherGoreRemoveIndex = BundyAudioCatalog.PickIndex(BundyAudioCue.FinisherGoreRemove, -1);
        var removeLead = _finisherGoreRemoveIndex >= 0
            ? BundyAudioCatalog.GetFinisherGoreRemovePeakSeconds(_finisherGoreRemoveIndex)
            : 0f;
        _finisherGoreSchedule = BundyFinisherGoreSchedule.From(in timeline, removeLead);
        _finisherGoreAudioActive = true;
        _finisherGoreImpactFired = false;
        _finisherGoreBedStarted = false;
        _finisherGoreRemoveFired = false;
        _finisherGoreBedGain = 0f;
        // Positive infinity means no bed fade is scheduled yet.
        _finisherGoreBedFadeOutFrom = double.PositiveInfinity;
        var clockNow = FinisherClockNow();
        var impactAt = _finisherGoreSchedule.ImpactAt;
        LogInfo(
            BundyLogCategory.Audio,
            1,
            $"FinisherGoreAudio begin: bodyIndex={Mathf.Clamp(bodyIndex, 0, 2)}, action='{pairedActionId ?? "<none>"}', " +
            $"elapsed={clockNow - impactAt:F2}s, cut={_finisherGoreSchedule.CutEnd - impactAt:F2}s, " +
            $"bedAt=+{_finisherGoreSchedule.BedStart - impactAt:F2}s, removeAt=+{_finisherGoreSchedule.RemoveAt - impactAt:F2}s " +
            $"(lead={removeLead:F2}s), removeIndex={_finisherGoreRemoveIndex}, " +
            $"gain={FinisherGoreVolume:F2}, emitter={(_finisherGoreEmitter != null ? _finisherGoreEmitter.transform.parent?.name ?? "<root>" : "<blade-fallback>")}, " +
            $"localVictim={_finisherGoreLocalVictim}.");

        // Ticks at once, so a begin that arrives late fires or skips beats that are already due on
        // this same frame.
        TickFinisherGoreSchedule(clockNow);
    }

    /// <summary>Stops the local schedule. An audible bed fades out, faster
    /// with hardStop; a silent one is stopped at once.</summary>
    private void EndFinisherGoreAudioLocal(string reason, bool hardStop)
    {
        // Nothing to end if the schedule is inactive and no bed is sounding.
        if (!_finisherGoreAudioActive && !IsFinisherGoreBedAudible)
        {
            return;
        }

        var wasActive = _finisherGoreAudioActive;
        _finisherGoreAudioActive = false;
        // Marking removal as fired stops a removal beat from playing after the schedule has ended.
        _finisherGoreRemoveFired = true;
        if (IsFinisherGoreBedAudible)
        {
            // Only the first end call sets the fade start; later calls do not restart or lengthen
            // a fade already running.
            if (double.IsPositiveInfinity(_finisherGoreBedFadeOutFrom))
            {
                _finisherGoreBedFadeOutFrom = FinisherClockNow();
                _finisherGoreBedFadeSeconds = hardStop ? FinisherGoreBedInterruptFadeSeconds : FinisherGoreBedFadeOutSeconds;
            }
        }
        else
        {
            // A silent bed is torn down at once, which also destroys the gore emitter.
            StopFinisherGoreBed();
        }

        if (wasActive)
        {
            LogInfo(BundyLogCategory.Audio, 2, $"FinisherGoreAudio end: reason={reason}, hardStop={hardStop}.");
        }
    }

    /// <summary>
    /// Ends without any fade: the bed stops and the muffle snaps to open on this frame.
    /// </summary>
    private void StopFinisherGoreAudioNow(string reason)
    {
        EndFinisherGoreAudioLocal(reason, hardStop: true);
        StopFinisherGoreBed();
        _sawMuffleCurrent = 0f;
    }

    /// <summary>Frame-rate ticks for the finisher gore audio: schedule edges,
    /// bed gain, and the duration-bed fade.</summary>
    private void UpdateFinisherGoreAudio()
    {
        var dt = Time.deltaTime;
        // Skips paused or zero-length frames, so no envelope or gain moves by a zero step.
        if (dt <= 0f)
        {
            return;
        }

        // The saw-motor muffle envelope must close even with no gore beat
        // in flight.
        UpdateSawMuffle(dt);

        if (!_finisherGoreAudioActive && !IsFinisherGoreBedAudible)
        {
            return;
        }

        var now = FinisherClockNow();
        // The schedule only ticks while active, but bed gain keeps updating after the end so a
        // fade-out can finish.
        if (_finisherGoreAudioActive)
        {
            TickFinisherGoreSchedule(now);
        }

        UpdateFinisherGoreBedGain(dt, now);
    }

    /// <summary>The shared finisher-gore plan, played off the stamped clock.</summary>
    private void TickFinisherGoreSchedule(double now)
    {
        // Once the cut window plus a 0.25 s grace has passed, the schedule ends softly and lets
        // the bed fade out.
        if (now >= _finisherGoreSchedule.CutEnd + 0.25)
        {
            EndFinisherGoreAudioLocal("cut window elapsed", hardStop: false);
            return;
        }

        var beatTolerance = BundyFinisherClock.OneShotGraceSeconds;
        // Each beat is resolved once per begin. Its flag is set for any verdict other than NotYet,
        // so a beat judged too late is dropped instead of being retried.
        if (!_finisherGoreImpactFired)
        {
            var impact = BundyFinisherClock.OneShot(
                now,
                _finisherGoreSchedule.ImpactAt,
                beatTolerance,
                out var impactOffset);
            if (impact != BundyFinisherCue.NotYet)
            {
                _finisherGoreImpactFired = true;
                AudioClip clip = null;
                var played = false;
                // Only a Play verdict makes sound; other settled verdicts are just logged with how
                // late they were.
                if (impact == BundyFinisherCue.Play)
                {
                    var impactIndex = BundyAudioCatalog.PickIndex(BundyAudioCue.FinisherGoreImpact, -1);
                    clip = impactIndex >= 0
                        ? BundyAudioCatalog.GetClip(BundyAudioCue.FinisherGoreImpact, impactIndex)
                        : null;
                    played = PlayFinisherGoreOneShot(
                        clip,
                        FinisherGoreVolume,
                        UnityEngine.Random.Range(0.97f, 1.03f),
                        impact,
                        impactOffset);
                }

                LogInfo(
                    BundyLogCategory.Audio,
                    2,
                    $"FinisherGoreAudio impact {impact}: clip={(clip != null ? clip.name : "<none>")}, " +
                    $"late={now - _finisherGoreSchedule.ImpactAt:F2}s, played={played}.");
            }
        }

        if (!_finisherGoreBedStarted)
        {
            // The bed has its own timing rule over the BedStart to CutEnd window; bedOffset is how
            // far into that window playback should enter.
            var bed = BundyFinisherClock.TimedBed(
                now,
                _finisherGoreSchedule.BedStart,
                _finisherGoreSchedule.CutEnd,
                out var bedOffset);
            if (bed != BundyFinisherCue.NotYet)
            {
                _finisherGoreBedStarted = true;
                if (bed == BundyFinisherCue.Play)
                {
                    // A window of at least 0.1 s is passed on, so clip picking never works with a
                    // zero or negative window.
                    StartFinisherGoreBed(
                        Mathf.Max(0.1f, (float)_finisherGoreSchedule.BedWindowSeconds),
                        bedOffset);
                }
            }
        }

        if (!_finisherGoreRemoveFired)
        {
            var remove = BundyFinisherClock.OneShot(
                now,
                _finisherGoreSchedule.RemoveAt,
                beatTolerance,
                out var removeOffset);
            if (remove != BundyFinisherCue.NotYet)
            {
                _finisherGoreRemoveFired = true;
                var played = false;
                if (remove == BundyFinisherCue.Play)
                {
                    var removeClip = _finisherGoreRemoveIndex >= 0
                        ? BundyAudioCatalog.GetClip(BundyAudioCue.FinisherGoreRemove, _finisherGoreRemoveIndex)
                        : null;
                    played = PlayFinisherGoreOneShot(
                        removeClip,
                        FinisherGoreVolume,
                        UnityEngine.Random.Range(0.98f, 1.02f),
                        remove,
                        removeOffset);
                }

                // Only a removal that did not play is logged, including one where no clip was
                // picked.
                if (!played)
                {
                    LogInfo(
                        BundyLogCategory.Audio,
                        2,
                        $"FinisherGoreAudio removal skipped: verdict={remove}, late={now - _finisherGoreSchedule.RemoveAt:F2}s.");
                }
            }
        }

        // The fade is placed so the bed reaches silence at CutEnd. A late tick backdates the
        // start: with CutEnd 5.0, a 0.6 s fade and now 4.5, the start is 4.4 and the target gain
        // is already about 0.83.
        var fadeAt = _finisherGoreSchedule.CutEnd - FinisherGoreBedFadeOutSeconds;
        // An infinite start means no fade is pending, so an interrupt fade that is already set is
        // left alone.
        if (double.IsPositiveInfinity(_finisherGoreBedFadeOutFrom) && now >= fadeAt)
        {
            _finisherGoreBedFadeOutFrom = fadeAt;
            _finisherGoreBedFadeSeconds = FinisherGoreBedFadeOutSeconds;
        }
    }

    private bool IsFinisherGoreBedAudible
        => _finisherGoreBedSource != null && _finisherGoreBedSource.isPlaying;

    /// <summary>
    /// The target gain falls linearly from 1 to 0 across the fade; with a 0.5 s fade, 0.25 s in
    /// gives 0.5. The real gain moves toward the target at 1/rate per second, using the fade-in
    /// time when rising. Volume is the bed level times the gore gain times this gain, clamped to 1.
    /// The bed stops once gain and target are both zero.
    /// </summary>
    private void UpdateFinisherGoreBedGain(float dt, double now)
    {
        if (!IsFinisherGoreBedAudible)
        {
            return;
        }

        float targetGain;
        if (now >= _finisherGoreBedFadeOutFrom)
        {
            var fade = Mathf.Max(0.01f, _finisherGoreBedFadeSeconds);
            targetGain = 1f - Mathf.Clamp01((float)(now - _finisherGoreBedFadeOutFrom) / fade);
        }
        else
        {
            targetGain = 1f;
        }

        var rate = targetGain > _finisherGoreBedGain
            ? FinisherGoreBedFadeInSeconds
            : Mathf.Max(0.01f, _finisherGoreBedFadeSeconds);
        _finisherGoreBedGain = Mathf.MoveTowards(_finisherGoreBedGain, targetGain, dt / rate);
        _finisherGoreBedSource.volume = Mathf.Clamp01(
            FinisherGoreBedVolume * FinisherGoreVolume * _finisherGoreBedGain);
        if (_finisherGoreBedGain <= 0.001f && targetGain <= 0f)
        {
            StopFinisherGoreBed();
        }
    }

    /// <summary>
    /// Picks a clip for the window and hosts the bed on the gore emitter, or else the chainsaw
    /// contact source. The bed source is created once and given the gore spatial profile only when
    /// it sits on the emitter. It then enters the clip at the scheduled offset.
    /// </summary>
    private void StartFinisherGoreBed(float windowSeconds, double offset)
    {
        var bedIndex = PickFinisherGoreBedIndex(windowSeconds, out var audibleTail);
        var clip = bedIndex >= 0
            ? BundyAudioCatalog.GetClip(BundyAudioCue.FinisherGoreDuration, bedIndex)
            : null;
        if (clip == null)
        {
            return;
        }

        var host = EnsureFinisherGoreEmitter(null) ?? ResolveChainsawContactAudioSource();
        if (host == null)
        {
            return;
        }

        // The bed source is reused once created; only the first start creates it.
        if (_finisherGoreBedSource == null)
        {
            EnsureLoopLayerSource(ref _finisherGoreBedSource, host, BundyAudioProfile.SawContact);
            if (_finisherGoreBedSource != null && host == _finisherGoreEmitterSource)
            {
                ApplyFinisherGoreSpatialProfile(_finisherGoreBedSource);
            }
        }

        if (_finisherGoreBedSource == null)
        {
            return;
        }

        var pitch = UnityEngine.Random.Range(0.97f, 1.03f);
        // A clip whose audible tail is shorter than the window loops to fill it.
        var windowed = audibleTail > 0f && audibleTail < windowSeconds;
        // At pitch p the clip advances p seconds per real second, so a 0.5 s late entry at pitch
        // 1.02 seeks to 0.51 s.
        var trackOffset = offset > 0d ? offset * pitch : 0d;
        // Looping clips wrap the entry point; a one-pass clip entered past its end is skipped
        // rather than started silent.
        if (windowed && clip.length > 0f)
        {
            trackOffset %= clip.length;
        }
        else if (trackOffset >= clip.length)
        {
            LogInfo(
                BundyLogCategory.Audio,
                2,
                $"FinisherGoreAudio bed skipped: clip={clip.name}, entry={trackOffset:F2}s is past its {clip.length:F2}s.");
            return;
        }

        // Gain restarts at zero so the bed fades in, and any pending fade from an earlier bed is
        // cleared.
        _finisherGoreBedGain = 0f;
        _finisherGoreBedFadeOutFrom = double.PositiveInfinity;
        _finisherGoreBedFadeSeconds = FinisherGoreBedFadeOutSeconds;
        StartLoopLayer(_finisherGoreBedSource, clip, windowed, true);
        if (_finisherGoreBedSource != null)
        {
            _finisherGoreBedSource.pitch = pitch;
            if (trackOffset > 0d)
            {
                _finisherGoreBedSource.time = (float)trackOffset;
            }
        }

        LogInfo(
            BundyLogCategory.Audio,
            2,
            $"FinisherGoreAudio bed: clip={clip.name}, window={windowSeconds:F2}s, audibleTail={audibleTail:F2}s, " +
            $"loop={windowed}, entry={trackOffset:F2}s.");
    }

    /// <summary>Bed clip picker that prefers clips whose audible tail covers
    /// most of the window; when none does, it falls back to the clip with the
    /// longest audible tail. Returns -1 only on an empty bank.</summary>
    private int PickFinisherGoreBedIndex(float windowSeconds, out float audibleTail)
    {
        // For example, a 3 s window gives a 1.8 s minimum tail. A catalog pick that does not
        // qualify is replaced by the first clip that does. With no clip qualifying, the strict
        // comparison means the earliest clip wins a tie for the longest tail.
        audibleTail = 0f;
        var clips = BundyAudioCatalog.FinisherGoreDurationClips;
        if (clips == null || clips.Length == 0)
        {
            return -1;
        }

        var minTail = windowSeconds * 0.6f;
        var audibleCount = 0;
        for (var i = 0; i < clips.Length; i++)
        {
            if (BundyAudioCatalog.GetFinisherGoreDurationTailSeconds(i) >= minTail)
            {
                audibleCount++;
            }
        }

        int picked;
        if (audibleCount > 0)
        {
            picked = BundyAudioCatalog.PickIndex(BundyAudioCue.FinisherGoreDuration, -1);
            if (picked < 0 || BundyAudioCatalog.GetFinisherGoreDurationTailSeconds(picked) < minTail)
            {
                picked = -1;
                for (var i = 0; i < clips.Length && picked < 0; i++)
                {
                    if (BundyAudioCatalog.GetFinisherGoreDurationTailSeconds(i) >= minTail)
                    {
                        picked = i;
                    }
                }
            }
        }
        else
        {
            picked = 0;
            var best = -1f;
            for (var i = 0; i < clips.Length; i++)
            {
                var tail = BundyAudioCatalog.GetFinisherGoreDurationTailSeconds(i);
                if (tail > best)
                {
                    best = tail;
                    picked = i;
                }
            }
        }

        if (picked < 0 || picked >= clips.Length)
        {
            return -1;
        }

        audibleTail = BundyAudioCatalog.GetFinisherGoreDurationTailSeconds(picked);
        return picked;
    }

    /// <summary>
    /// Stopping the bed also destroys the gore emitter, so one-shots after this fall back to other
    /// sources.
    /// </summary>
    private void StopFinisherGoreBed()
    {
        StopLoopLayer(_finisherGoreBedSource);
        _finisherGoreBedGain = 0f;
        _finisherGoreBedFadeOutFrom = double.PositiveInfinity;
        DestroyFinisherGoreEmitter();
    }

    /// <summary>Plays a finisher-gore one-shot, pitched and scaled, on the
    /// local emitter or a fallback source, from the head or seeked in to
    /// <paramref name="offset"/>.</summary>
    private bool PlayFinisherGoreOneShot(
        AudioClip clip,
        float volume,
        float pitch,
        BundyFinisherCue cue,
        double offset)
    {
        if (clip == null)
        {
            return false;
        }

        // Falls back from the gore emitter to the chainsaw contact source, then to the creature
        // SFX source, then to the voice source.
        var source = _finisherGoreEmitterSource
            ?? ResolveChainsawContactAudioSource()
            ?? creatureSFX
            ?? creatureVoice;
        if (source == null)
        {
            return false;
        }

        // Pitch is clamped to 0.5–1.5 and volume to 0–4. Above 1, volume works as a PlayOneShot
        // scale on the head path and as layered gain on the seek path.
        var clampedPitch = Mathf.Clamp(pitch, 0.5f, 1.5f);
        var clampedVolume = Mathf.Clamp(volume, 0f, 4f);
        switch (BundyFinisherOneShotPlayback.Start(cue, offset, clampedPitch, clip.length, out var entry))
        {
            case BundyFinisherOneShotStart.Head:
                source.pitch = clampedPitch;
                source.PlayOneShot(clip, clampedVolume);
                return true;
            case BundyFinisherOneShotStart.Seek:
                // The seek gain is the host volume times the scale, and it may exceed 1.
                return PlayFinisherOneShotSeek(source, clip, source.volume * clampedVolume, clampedPitch, entry);
            default:
                return false;
        }
    }

    /// <summary>
    /// Plays a clip from a mid-point, which PlayOneShot cannot do. It adds temporary AudioSources
    /// to the host, copying its routing and 3D settings, scheduled together on the DSP clock. Gain
    /// is split over ceil(gain) layers, at most 4: gain 2.5 gives 3 layers of about 0.83 each.
    /// Subtracting 0.001 keeps gain 1.0 at a single layer.
    /// </summary>
    private bool PlayFinisherOneShotSeek(
        AudioSource host,
        AudioClip clip,
        float gain,
        float pitch,
        double entry)
    {
        if (host == null || clip == null || clip.samples <= 0 || clip.frequency <= 0 || gain <= 0f)
        {
            return false;
        }

        const int maxLayers = 4;
        var layers = Mathf.Clamp(Mathf.CeilToInt(gain - 0.001f), 1, maxLayers);
        var layerVolume = Mathf.Clamp01(gain / layers);
        // Entry seconds are converted to a sample index and clamped inside the clip; 0.25 s at
        // 48000 Hz is sample 12000.
        var entrySample = Mathf.Clamp(
            Mathf.RoundToInt((float)(entry * clip.frequency)), 0, clip.samples - 1);
        // Scheduling 0.05 s ahead lets every layer start on the same DSP sample.
        var startAt = AudioSettings.dspTime + 0.05;
        var cueRemaining = clip.length - entry;
        // Each source is destroyed after the start delay plus the remaining clip time at this
        // pitch, plus 0.1 s; 2.0 s length, entry 0.5 and pitch 1 give 1.65 s.
        var lifetime = (float)(0.05 + cueRemaining / pitch) + 0.1f;
        var curve = host.rolloffMode == AudioRolloffMode.Custom
            ? host.GetCustomCurve(AudioSourceCurveType.CustomRolloff)
            : null;
        for (var layer = 0; layer < layers; layer++)
        {
            var source = host.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.outputAudioMixerGroup = host.outputAudioMixerGroup;
            source.spatialBlend = host.spatialBlend;
            source.spread = host.spread;
            source.priority = host.priority;
            source.dopplerLevel = host.dopplerLevel;
            source.rolloffMode = host.rolloffMode;
            source.minDistance = host.minDistance;
            source.maxDistance = host.maxDistance;
            // A Custom rolloff plays flat without its curve.
            if (curve != null)
            {
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
            }

            source.clip = clip;
            source.pitch = pitch;
            source.volume = layerVolume;
            source.timeSamples = entrySample;
            source.PlayScheduled(startAt);
            Destroy(source, lifetime);
        }

        return true;
    }

    private void UpdateFinisherKillCueLocal(double now)
    {
        // Runs only when a damage cue is configured.
        if (!FinisherDamageAudioCue.HasValue)
        {
            return;
        }

        // The kill cue's state is advanced with the presentation generation and owner flag, and
        // timed against the timeline's Kill milestone.
        var cueOffset = _finisherLocalTimeline.At(BundyFinisherMilestone.Kill);
        var verdict = _finisherKillCue.Tick(
            _finisherLocalSnapshot.Generation,
            IsOwner,
            now,
            cueOffset,
            out var playOffset);
        PresentFinisherKillCueLocal(verdict, playOffset, now, cueOffset);
    }

    /// <summary>Owner-side shortcut for the kill cue dispatch.</summary>
    private bool TryPlayOwnerFinisherKillCueLocal()
    {
        // Generation 0 means no local presentation is active; the call then returns false without
        // touching the kill cue state.
        var generation = _finisherLocalPresentationActive
            ? _finisherLocalSnapshot.Generation
            : 0u;
        if (generation == 0)
        {
            return false;
        }

        var now = FinisherClockNow();
        var killAt = _finisherLocalTimeline.At(BundyFinisherMilestone.Kill);
        var verdict = _finisherKillCue.OwnerKill(generation, now, killAt, out var playOffset);
        PresentFinisherKillCueLocal(verdict, playOffset, now, killAt);
        return true;
    }

    private void PresentFinisherKillCueLocal(
        BundyFinisherCue cue, double offset, double now, double killAt)
    {
        if (cue == BundyFinisherCue.NotYet)
        {
            return;
        }

        // The kill cue stays silent while gore audio is active, so the two do not overlap; the
        // verdict is still logged.
        var played = cue == BundyFinisherCue.Play
                     && !_finisherGoreAudioActive
                     && PlayFinisherKillCueLocal(cue, offset);
        LogInfo(
            BundyLogCategory.Audio,
            2,
            $"Finisher kill cue {cue}: generation={_finisherLocalSnapshot.Generation}, owner={IsOwner}, " +
            $"late={now - killAt:F2}s, played={played}, goreActive={_finisherGoreAudioActive}.");
    }

    /// <summary>
    /// A Head start goes through the normal Bundy audio path. A Seek start plays layered from the
    /// entry point and then, itself, applies the loop swell, the saw bog pulse and the audible
    /// noise.
    /// </summary>
    private bool PlayFinisherKillCueLocal(BundyFinisherCue verdict, double offset)
    {
        var damageCue = FinisherDamageAudioCue.Value;
        var index = BundyAudioCatalog.PickIndex(damageCue, -1);
        var clip = index >= 0 ? BundyAudioCatalog.GetClip(damageCue, index) : null;
        if (clip == null)
        {
            return false;
        }

        var pitch = UnityEngine.Random.Range(0.98f, 1.02f);
        switch (BundyFinisherOneShotPlayback.Start(verdict, offset, pitch, clip.length, out var entry))
        {
            case BundyFinisherOneShotStart.Head:
                PlayBundyAudioLocal(damageCue, index, 1f, pitch);
                return true;
            case BundyFinisherOneShotStart.Seek:
            {
                ResolveRuntimeReferences();
                var source = ResolveAudioSourceForCue(damageCue);
                // The cue must be reserved before it plays; a failed reservation, source or
                // playback returns false with no side effects.
                if (source == null
                    || !TryReserveAudioCue(damageCue)
                    || !PlayFinisherOneShotSeek(source, clip, source.volume * Mathf.Clamp01(1f), pitch, entry))
                {
                    return false;
                }

                // The swell is shortened by the lateness so it ends where an on-time cue would
                // have ended; ContactSwellSeconds 1.0 with offset 0.3 swells 0.7 s from now.
                _loopSwellUntil = Mathf.Max(_loopSwellUntil, Time.time + ContactSwellSeconds - (float)offset);
                if (IsSawCuttingActive)
                {
                    // The bog pulse end is measured from the timeline's Kill milestone, not from
                    // Time.time.
                    _sawBogPulseUntil = _finisherLocalTimeline.At(BundyFinisherMilestone.Kill)
                                        + SawBogPulseSeconds;
                }

                if (RoundManager.Instance != null)
                {
                    // Reports the cue to the round's noise system at the source position, with
                    // range 18 and loudness 0.65.
                    RoundManager.Instance.PlayAudibleNoise(
                        source.transform.position,
                        18f,
                        0.65f,
                        0,
                        false,
                        0);
                }

                return true;
            }
            default:
                return false;
        }
    }
}
