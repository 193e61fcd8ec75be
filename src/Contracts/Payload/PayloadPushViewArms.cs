/*
 * Saves, poses and restores the local player's first-person arm bones for a cart push. Take must
 * come first: it records the bones under either shoulder and resolves the body rig. LateApply then
 * poses the arms each late update only in first-person view. Release writes the saved rotations
 * back and drops the rig, after which Take can run again.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Payload;

/*
 * First-person arms while pushing: saves the arm bone rotations on take,
 * poses the arms on the cart grips through the body rig, and restores the
 * saved rotations on release.
 */
internal sealed class PayloadPushViewArms
{
    /// <summary>
    /// Holds each arm bone with the local rotation it had at Take.
    /// </summary>
    private readonly List<BonePair> _pairs = new List<BonePair>();
    private PayloadPushBodyRig _rig;
    /// <summary>
    /// Makes Take and Release single-shot until they are paired.
    /// </summary>
    private bool _taken;

    internal void Take(PlayerControllerB player)
    {
        if (_taken || player == null)
        {
            return;
        }

        SkinnedMeshRenderer arms = player.thisPlayerModelArms;
        if (arms == null)
        {
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload] First-person push arms skipped: player arms model missing.");
            return;
        }

        // Keeps only bones that have a shoulder.L or shoulder.R in their parent chain, so head and
        // torso bones are never restored.
        foreach (Transform bone in arms.bones)
        {
            if (bone != null && IsInArmChain(bone))
            {
                _pairs.Add(new BonePair { View = bone, SavedLocalRotation = bone.localRotation });
            }
        }

        _rig = PayloadPushBodyRig.ResolveViewArms(player);
        _taken = true;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] First-person push arms taken: {_pairs.Count} bone(s), usableArms={_rig.HasUsableArms}.");
    }

    // Seats the first-person arms on the grips unless in third person.
    internal void LateApply(PlayerControllerB player, bool thirdPerson, Transform leftGrip, Transform rightGrip)
    {
        if (!thirdPerson && _rig != null)
        {
            _rig.ApplyLate(player, leftGrip, rightGrip, false);
        }
    }

    // Restores the saved arm bone rotations.
    internal void Release()
    {
        if (!_taken)
        {
            return;
        }

        int restored = _pairs.Count;
        foreach (BonePair pair in _pairs)
        {
            if (pair.View != null)
            {
                pair.View.localRotation = pair.SavedLocalRotation;
            }
        }

        _pairs.Clear();
        // Safe to call without a null check, because Take sets _rig whenever it sets _taken.
        _rig.ReleaseReachShift();
        _rig = null;
        _taken = false;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Payload] First-person push arms released: restored {restored} bone(s).");
    }

    private static bool IsInArmChain(Transform bone)
    {
        // The walk starts at the bone itself, so a shoulder bone counts as part of its own chain.
        for (Transform t = bone; t != null; t = t.parent)
        {
            if (t.name == "shoulder.L" || t.name == "shoulder.R")
            {
                return true;
            }
        }

        return false;
    }

    private struct BonePair
    {
        public Transform View;
        public Quaternion SavedLocalRotation;
    }
}
