using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// Gives a Masked that a soldier turned into that soldier's look. A request is
/// held until the Masked with the requested network id updates on this peer,
/// then the pose is built; requests whose Masked never shows up are dropped
/// after PendingGiveUpSeconds.
internal static class MaskedSoldierLook
{
    internal const float PendingGiveUpSeconds = 30f;

    // Requests waiting for their Masked to spawn on this peer. A member that
    // keeps the vanilla look is logged once a session rather than per
    // occurrence.
    private static readonly List<PendingLook> Pending = new();
    private static bool _fallbackLogged;
    private static readonly List<MaskedSoldierLookPose> Looks = new();
    internal static int PendingCount => Pending.Count;
    internal static int LookCount => Looks.Count;
    private static bool _giveUpLogged;

    private struct PendingLook
    {
        internal BlacksiteSoldierAI Soldier;
        internal ulong MaskedId;
        internal float Since;
    }

    // First pick for a soldier wins: a soldier that already has a look or a
    // pending request is ignored.
    internal static void Request(BlacksiteSoldierAI soldier, ulong maskedId)
    {
        // Network id 0 is treated as no Masked.
        if (soldier == null || maskedId == 0) return;
        for (int i = 0; i < Looks.Count; i++)
            if (Looks[i] != null && ReferenceEquals(Looks[i].Soldier, soldier)) return;
        for (int i = 0; i < Pending.Count; i++)
            if (ReferenceEquals(Pending[i].Soldier, soldier)) return;
        Pending.Add(new PendingLook {
            Soldier = soldier, MaskedId = maskedId, Since = Time.realtimeSinceStartup
        });
    }

    // Called after a Masked has updated.
    internal static void AfterMaskedUpdate(MaskedPlayerEnemy masked) {
        // There is nothing to do on the common path, where no soldier has turned.
        if (Pending.Count == 0 && Looks.Count == 0) return;
        Tick(masked, Time.realtimeSinceStartup);
    }

    internal static void Tick(MaskedPlayerEnemy masked, float now)
    {
        // Looks whose soldier is destroyed are torn down before any new one is built.
        for (int i = Looks.Count - 1; i >= 0; i--) {
            MaskedSoldierLookPose pose = Looks[i];
            if (pose == null) Looks.RemoveAt(i);
            else if (pose.Soldier == null) { pose.Teardown(); Looks.RemoveAt(i); }
        }
        if (Pending.Count == 0 || masked == null) return;
        ulong id = masked.NetworkObjectId;

        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            var request = Pending[i];
            // Destroyed soldiers are compared with Unity's null check and drop their requests.
            if (request.Soldier == null) { Pending.RemoveAt(i); continue; }
            if (request.MaskedId != id) continue;
            Pending.RemoveAt(i);
            // Every request naming this id is built. The look is not keyed by Masked, only by
            // soldier.
            Build(request.Soldier, masked, id);
        }

        // Expiry runs even when this Masked matched nothing, but only after a Masked updates; the
        // early return above skips it.
        ExpirePending(now);
    }

    // Separate from Tick so it can also run in frames where no Masked is up.
    internal static void ExpirePending(float now)
    {
        if (Pending.Count == 0) return;
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            var request = Pending[i];
            if (request.Soldier == null) { Pending.RemoveAt(i); continue; }
            if (now - request.Since <= PendingGiveUpSeconds) continue;
            Pending.RemoveAt(i);
            // Only the first give-up in a session is logged; later ones are dropped silently.
            if (!_giveUpLogged)
            {
                _giveUpLogged = true;
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] #1788 Masked turn keeps the vanilla look for member {request.Soldier.MemberIndex}: " +
                    $"Masked id {request.MaskedId} did not spawn on this peer within {PendingGiveUpSeconds:0} s.");
            }
        }
    }

    // Drops the soldier's pending request and tears down its look.
    internal static void Forget(BlacksiteSoldierAI soldier)
    {
        for (int i = Pending.Count - 1; i >= 0; i--)
            if (ReferenceEquals(Pending[i].Soldier, soldier)) Pending.RemoveAt(i);
        for (int i = Looks.Count - 1; i >= 0; i--)
        {
            MaskedSoldierLookPose pose = Looks[i];
            if (pose == null) Looks.RemoveAt(i);
            else if (ReferenceEquals(pose.Soldier, soldier)) { pose.Teardown(); Looks.RemoveAt(i); }
        }
    }

    internal static void Reset()
    {
        // Teardown runs before the lists are cleared, so no pose outlives a reset.
        for (int i = 0; i < Looks.Count; i++) if (Looks[i] != null) Looks[i].Teardown();
        Looks.Clear();
        Pending.Clear();
        // Resetting the flags lets the next session log its first fallback and give-up again.
        _fallbackLogged = false;
        _giveUpLogged = false;
    }

    private static void Build(BlacksiteSoldierAI soldier, MaskedPlayerEnemy masked, ulong id)
    {
        BlacksiteSoldierRigBinding binding = soldier.RigBinding;
        Transform visual = binding != null ? binding.VisualRoot : null;
        string reason;
        MaskedSoldierLookPose pose = null;
        if (visual == null)
            reason = "the soldier has no bound visual root";
        else
            pose = MaskedSoldierLookPose.TryCreate(soldier, visual, binding.WeaponRoot, masked, out reason);

        // A failed build removes the request anyway; it is not retried, and the Masked keeps the
        // vanilla look.
        if (pose == null)
        {
            if (_fallbackLogged) return;
            _fallbackLogged = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] #1788 Masked turn keeps the vanilla look for member {soldier.MemberIndex}: {reason}.");
            return;
        }

        Looks.Add(pose);
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] #1788 Masked id {id} wears member {soldier.MemberIndex}'s look: " +
            $"{pose.CopiedBones} bones copied a frame, {pose.MaskCount} mask objects {pose.MaskRule}.");
    }
}
