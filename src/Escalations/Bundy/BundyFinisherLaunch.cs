using System;
using UnityEngine;

namespace TelviVia.Escalations.Bundy;

/// <summary>Unity-free constants for the body-only pair synchronization.</summary>
internal static class BundyFinisherLaunch
{
    internal const float AwaySpeed = 5f;
    internal const float UpSpeed = 2.3f;
    /// <summary>
    /// Magnitude of the launch vector: sqrt(25 + 5.29) ≈ 5.50.
    /// </summary>
    internal static float LevelSpeed => (float)Math.Sqrt(
        (AwaySpeed * AwaySpeed) + (UpSpeed * UpSpeed));
}

/// <summary>Decides how one-shot playback of the paired-finisher victim clip starts.</summary>
internal static class BundyFinisherOneShotPlayback
{
    /// <summary>Lead time added to the offset before it is scaled into a seek position.</summary>
    internal const double SeekLeadSeconds = 0.05;

    /// <summary>
    /// Skips invalid cues and clips, plays from the head for a non-positive offset, and otherwise
    /// seeks to (offset + lead) scaled by the pitch, skipping when that lies past the clip end.
    /// </summary>
    internal static BundyFinisherOneShotStart Start(BundyFinisherCue cue, double offset, double pitch, double clipLength, out double position)
    {
        position = 0d;
        if (cue != BundyFinisherCue.Play
            || double.IsNaN(offset)
            || !BundyFinisherClock.Finite(clipLength)
            || clipLength <= 0d)
        {
            return BundyFinisherOneShotStart.Skip;
        }

        if (offset <= 0d)
        {
            return BundyFinisherOneShotStart.Head;
        }

        double p = BundyFinisherClock.Finite(pitch) && pitch > 0d ? pitch : 1d;
        // Offset is in real seconds and clip time runs at pitch; e.g. offset 0.2 at pitch 1.5
        // seeks to 0.375 s.
        double seek = (offset + SeekLeadSeconds) * p;
        // A seek at or past the end, or NaN, is skipped rather than clamped.
        if (!(seek < clipLength))
        {
            return BundyFinisherOneShotStart.Skip;
        }

        position = seek;
        return BundyFinisherOneShotStart.Seek;
    }
}

/// <summary>
/// Decides the kill cue once per generation. An owner only gets a cue for a generation it
/// reported through <see cref="OwnerKill"/>.
/// </summary>
internal sealed class BundyFinisherKillCueGate
{
    private uint _decided;
    private uint _ownerKill;

    internal BundyFinisherCue Tick(uint generation, bool isOwner, double serverNow, double killAt, out double offset)
    {
        offset = 0d;
        // A generation is decided once; an owner waits until OwnerKill has recorded the same
        // generation.
        if (generation == 0u || generation == _decided || isOwner && generation != _ownerKill)
        {
            return BundyFinisherCue.NotYet;
        }

        BundyFinisherCue cue = BundyFinisherClock.OneShot(serverNow, killAt, 0.35, out offset);
        // NotYet leaves the generation undecided so later ticks can still fire the cue.
        if (cue != BundyFinisherCue.NotYet)
        {
            _decided = generation;
        }

        return cue;
    }

    internal BundyFinisherCue OwnerKill(uint generation, double serverNow, double killAt, out double offset)
    {
        if (generation != 0u)
        {
            _ownerKill = generation;
        }

        return Tick(generation, true, serverNow, killAt, out offset);
    }
}

/// <summary>Rig-scale helpers for placing the finisher pair.</summary>
internal static class BundyFinisherPairFrame
{
    internal static float ResolveRigScale(float lossyScaleX)
    {
        // Scales outside 0.25 to 4, including negative, NaN and infinity, fall back to 1.
        if (float.IsNaN(lossyScaleX) || float.IsInfinity(lossyScaleX) || !(lossyScaleX >= 0.25f) || !(lossyScaleX <= 4f))
        {
            return 1f;
        }

        return lossyScaleX;
    }

    internal static (float, float, float) ScalePlanar(float x, float y, float z, float rigScale)
    {
        // Only the horizontal axes scale; height is kept as authored.
        return (x * rigScale, y, z * rigScale);
    }
}

/// <summary>
/// Samples a finisher animation state from a shared start time so attacker and victim playback
/// stay in step.
/// </summary>
internal sealed class BundyFinisherPlaybackSync
{
    private readonly Track _track;
    private readonly double _start;

    private BundyFinisherPlaybackSync(Track track, double start)
    {
        _track = track;
        _start = start;
    }

    // Fin_StabLift / Fin_NeckSlash / Fin_SawMiddle — the attacker finisher states keyed
    // by the body index.
    internal static bool TryCreateAttacker(
        Animator attacker, int bodyIndex, double start, out BundyFinisherPlaybackSync sync, out string reason)
    {
        sync = null;
        string variant = VariantName(bodyIndex);
        Track track;
        if (!Track.TryCreate(attacker, 0, "Fin_" + variant, "Paired_Chainsaw_" + variant + "_Att",
                "DoFinisher", out track, out reason))
        {
            return false;
        }

        sync = new BundyFinisherPlaybackSync(track, start);
        reason = "attacker variant=" + variant + ", duration="
                 + track.Duration.ToString("F3") + "s";
        return true;
    }

    // BundyVictim_* — the one-shot reaction states keyed by the same variant, on a separate
    // full-body layer; an animator without that layer has no victim clip.
    internal static bool TryCreateVictim(
        Animator victim, int bodyIndex, double start, out BundyFinisherPlaybackSync sync, out string reason)
    {
        sync = null;
        string variant = VariantName(bodyIndex);
        int layer = victim != null ? victim.GetLayerIndex("BundyVictimFullBody") : -1;
        Track track;
        if (!Track.TryCreate(victim, layer, "BundyVictim_" + variant, "BundyVictim_" + variant,
                "BundyVictim_" + variant, out track, out reason))
        {
            return false;
        }

        sync = new BundyFinisherPlaybackSync(track, start);
        reason = "victim variant=" + variant + ", duration="
                 + track.Duration.ToString("F3") + "s";
        return true;
    }

    private static string VariantName(int bodyIndex)
    {
        // Body index 0 is NeckSlash and 1 SawMiddle; all others, including negatives, use
        // StabLift.
        switch (bodyIndex)
        {
            case 1:
                return "SawMiddle";
            case 0:
                return "NeckSlash";
            default:
                return "StabLift";
        }
    }

    /// <summary>
    /// Samples the track at the current time; false once the animator is gone, disabled or rebound.
    /// </summary>
    internal bool Tick(double now)
    {
        if (!_track.IsValid)
        {
            return false;
        }

        _track.Sample(now, _start);
        return true;
    }

    /// <summary>A single authored clip on one animator layer.</summary>
    private sealed class Track
    {
        private Animator _animator;
        private RuntimeAnimatorController _controller;
        private int _layer;
        private int _state;
        private string _trigger;
        internal float Duration;

        /// <summary>
        /// A controller swap means the cached state hash may no longer be valid, so the track is
        /// dropped.
        /// </summary>
        internal bool IsValid => _animator != null && _animator.isActiveAndEnabled &&
                                 _animator.runtimeAnimatorController == _controller;

        internal static bool TryCreate(
            Animator animator, int layer, string state, string clipName, string trigger, out Track track, out string reason)
        {
            track = null;
            reason = "animator/state unavailable: " + state;
            if (animator == null || !animator.isActiveAndEnabled || layer < 0
                                 || layer >= animator.layerCount || animator.runtimeAnimatorController == null)
            {
                return false;
            }

            // Full-path hash "Layer.State" is what HasState and Play expect for the layer.
            int hash = Animator.StringToHash(animator.GetLayerName(layer) + "." + state);
            if (!animator.HasState(layer, hash))
            {
                return false;
            }

            AnimationClip clip = null;
            foreach (AnimationClip candidate in animator.runtimeAnimatorController.animationClips)
            {
                // Also matches clips with a prefix before an underscore; the first match in
                // controller order wins.
                if (candidate != null && (candidate.name == clipName || candidate.name.EndsWith("_" + clipName, StringComparison.Ordinal)))
                {
                    clip = candidate;
                    break;
                }
            }

            if (clip == null || clip.length <= 0f)
            {
                reason = "clip unavailable: " + clipName;
                return false;
            }

            track = new Track
            {
                _animator = animator,
                _controller = animator.runtimeAnimatorController,
                _layer = layer,
                _state = hash,
                _trigger = trigger,
                Duration = clip.length
            };
            return true;
        }

        internal void Sample(double now, double start)
        {
            // The trigger is cleared every sample so the animator's own transition cannot fight
            // the forced playback.
            _animator.ResetTrigger(_trigger);
            float normalized = BundyFinisherClock.NormalizedSample(now, start, Duration);
            // Plays by normalized time from the shared start, so both animators land on the same
            // frame however often Tick runs.
            _animator.Play(_state, _layer, normalized);
        }
    }
}
