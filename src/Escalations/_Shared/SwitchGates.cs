/*
 * Finds and presses the interact controls that animate doorway leaves, so a navmesh-driven body
 * can open a shut gate that blocks its route. A lazily built index maps each animator transform to
 * bindings, one for each control whose persistent onInteract events call TriggerAnimation or
 * TriggerAnimationNonPlayer on a trigger driving that animator. The index is rebuilt whenever the
 * RoundManager instance or the round key changes, and the rebuild also drops claims, backoffs and
 * cached exclusions. Route probing sweeps spheres along path corners and hands colliders to a
 * reader; TryClassify turns a tall leaf collider into a Gate, Refusal vets it and picks the
 * nearest reachable control and stand, Claim and Release guard the control, Operate presses it,
 * and LeafCleared judges whether the passage opened. Candidates, Obstacles and ShutObstacles are
 * shared static scratch lists, so these calls are not reentrant and each caller must read a list's
 * contents before the next call overwrites them.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// Operates the spawned control that opens a facility doorway so a body can pass.
    /// </summary>
    internal static class SwitchGates
    {
        /// <summary>
        /// One edge from a control to an animator it drives: the control, that animator, the call
        /// that drives it, and the control's whole call array, which is shared by every binding
        /// built from the same control.
        /// </summary>
        internal sealed class Binding
        {
            internal InteractTrigger Control;
            internal Animator Animator;
            internal AnimatedObjectTrigger Trigger;
            internal AnimatedObjectTrigger[] Calls;
        }
        /// <summary>
        /// A classified leaf; a null Lead means more than one operation could move the leaf and
        /// none was singled out, which Refusal reports as "ambiguous".
        /// </summary>
        internal struct Gate
        {
            internal Collider Leaf;
            internal Binding Lead;
            internal Animator Animator;
            internal Vector3 ProbePoint;
            internal float ProbeRadius;
        }
        /// <summary>
        /// A claim on a control; Token is compared by reference so that Release only removes the
        /// claim it was given for.
        /// </summary>
        private struct Operator { internal ISwitchOperator Actor; internal object Token; }
        /// <summary>
        /// A snapshot of a leaf's obstacles and their world positions at the time it was taken,
        /// which ObstaclesGone later compares against.
        /// </summary>
        internal struct LeafObstacles
        {
            internal NavMeshObstacle[] Obstacles;
            internal Vector3[] At;
            internal bool Carving;
        }

        /// <summary>
        /// HasArrived compares the squared horizontal distance against 0.36 (0.6 squared), so
        /// height differences never stop an arrival.
        /// </summary>
        internal const float StandArrivalMetres = 0.6f;
        internal const float StandIssueSeconds = 0.22f;
        internal const float ApproachSeconds = 20f;
        internal const float ConfirmSeconds = 10f;
        /// <summary>
        /// HoldSeconds returns this for controls that are not hold interactions.
        /// </summary>
        private const float PressSeconds = 0.4f;
        private const float MaxHoldSeconds = 3f;
        /// <summary>
        /// Colliders shorter than this in world bounds height are not treated as leaves.
        /// </summary>
        private const float MinLeafHeight = 1.5f;
        private const float StandSampleMetres = 1.5f;
        /// <summary>
        /// An obstacle farther than this from its snapshot position counts as moved out of the
        /// doorway.
        /// </summary>
        private const float ObstacleMovedMetres = 1f;
        /// <summary>
        /// World-space slack; Covers divides it by each axis of lossy scale so that it stays 0.5
        /// metre after the test moves into local space.
        /// </summary>
        private const float CarveBoundsSlack = 0.5f;
        private const float BackoffSeconds = 30f;

        // Openers whose animator, or any parent of it, carries one of these names are never operated.
        private static readonly string[] ExcludedOpenerNames =
        {
            "VaultChamberContainer",
        };
        /// <summary>
        /// Keyed by the animator's transform so CollectBindings can match it while walking up from
        /// a leaf collider through its parents.
        /// </summary>
        private static readonly Dictionary<Transform, List<Binding>> ByAnimator = new Dictionary<Transform, List<Binding>>();
        private static readonly Dictionary<InteractTrigger, Operator> Operators = new Dictionary<InteractTrigger, Operator>();
        /// <summary>
        /// Filled by CollectBindings and read by FirstOfOperation, OperationOpens and TryClassify
        /// before the next collection.
        /// </summary>
        private static readonly List<Binding> Candidates = new List<Binding>(8);
        /// <summary>
        /// Scratch for CollectObstacles and CarvesAt; callers count or copy its contents, then
        /// clear it.
        /// </summary>
        private static readonly List<NavMeshObstacle> Obstacles = new List<NavMeshObstacle>(4);
        private static readonly List<AnimatedObjectTrigger> CallBuffer = new List<AnimatedObjectTrigger>(4);
        /// <summary>The shut obstacles behind the pass being sought. Set for exactly the duration of
        /// the one route search that looked for one, and cleared before it returns.</summary>
        private static readonly List<NavMeshObstacle> ShutObstacles = new List<NavMeshObstacle>(4);
        /// <summary>
        /// Corner buffer for CrossesShutLeaf; only the first 64 corners of a path are tested.
        /// </summary>
        private static readonly Vector3[] StandCorners = new Vector3[64];
        /// <summary>
        /// The round the index was built for; a mismatch with either value triggers a rebuild.
        /// </summary>
        private static RoundManager _indexRound;
        private static int _indexRoundKey = int.MinValue;
        /// <summary>
        /// Time.time until which an animator is refused; expired entries stay in place but compare
        /// as not backed off.
        /// </summary>
        private static readonly Dictionary<Animator, float> BackoffUntil = new Dictionary<Animator, float>();
        private static readonly Dictionary<Animator, bool> ExcludedAnimators = new Dictionary<Animator, bool>();
        internal const float PathProbeRadius = 0.34f;
        /// <summary>Hips height, from which route segments are swept.</summary>
        internal const float PathProbeHeight = 1.05f;
        /// <summary>
        /// Sweep hit buffer; hits beyond 24 are dropped by SphereCastNonAlloc.
        /// </summary>
        private static readonly RaycastHit[] PathHits = new RaycastHit[24];
        private static readonly Collider[] TailHits = new Collider[64];
        /// <summary>
        /// Used only when NameToLayer cannot find the named layer.
        /// </summary>
        private const int InteractableObjectLayerFallback = 9;
        /// <summary>
        /// Negative means the layer has not been looked up yet.
        /// </summary>
        private static int _interactableObjectLayer = -1;

        /// <summary>
        /// Whether <paramref name="trigger"/> is a press on its own leaf: it either wires no events or
        /// calls an animation trigger on <paramref name="owner"/>.
        /// </summary>
        internal static bool IsOwnOpener(AnimatedObjectTrigger owner, InteractTrigger trigger)
        {
            if (owner == null || trigger == null)
            {
                return false;
            }
            // A missing event list counts as zero events, and a control with no events is treated
            // as pressing its own leaf.
            int events = trigger.onInteract == null ? 0 : trigger.onInteract.GetPersistentEventCount();
            if (events == 0)
            {
                return true;
            }
            // Touch, ladder and special-animation triggers never count, even when one of their
            // events targets the owner.
            if (trigger.touchTrigger || trigger.isLadder || trigger.specialCharacterAnimation)
            {
                return false;
            }
            // One matching persistent call on the owner is enough; other events on the same
            // control are ignored.
            for (int i = 0; i < events; i++)
            {
                if (trigger.onInteract.GetPersistentTarget(i) == owner
                    && IsTriggerAnimation(trigger.onInteract.GetPersistentMethodName(i)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the animator is driven by at least one indexed control.
        /// </summary>
        internal static bool HasControls(Animator animator)
        {
            if (animator == null)
            {
                return false;
            }
            // The index may belong to a previous round, so it is brought up to date before the
            // lookup.
            EnsureIndex();
            if (!ByAnimator.TryGetValue(animator.transform, out List<Binding> bindings))
            {
                return false;
            }
            for (int i = 0; i < bindings.Count; i++)
            {
                // Destroyed controls or triggers compare equal to null through Unity's equality,
                // so bindings whose objects are gone are ignored.
                if (bindings[i].Control != null && bindings[i].Trigger != null)
                {
                    return true;
                }
            }
            return false;
        }
        private static void EnsureIndex()
        {
            // Clearing the claims, backoffs and exclusion cache together with the index drops
            // entries that refer to objects from the previous round.
            RoundManager current = RoundManager.Instance;
            int roundKey = BlacksiteEntranceInteraction.GetRoundKey();
            if (ReferenceEquals(current, _indexRound) && roundKey == _indexRoundKey)
            {
                return;
            }
            _indexRound = current;
            _indexRoundKey = roundKey;
            ByAnimator.Clear();
            Operators.Clear();
            BackoffUntil.Clear();
            ExcludedAnimators.Clear();

            // Inactive objects are included, so controls that are enabled later are already
            // indexed; IsUsable checks activity when a control is used.
            InteractTrigger[] triggers = UnityEngine.Object.FindObjectsOfType<InteractTrigger>(true);
            for (int i = 0; i < triggers.Length; i++)
            {
                Index(triggers[i]);
            }
        }

        private static void Index(InteractTrigger control)
        {
            // One-shot, random-chance, touch, ladder and special-animation controls are never
            // indexed, so they can never be operated.
            if (control == null || control.onInteract == null
                || control.touchTrigger || control.isLadder || control.specialCharacterAnimation
                || control.triggerOnce || control.RandomChanceTrigger)
            {
                return;
            }
            CallBuffer.Clear();
            int events = control.onInteract.GetPersistentEventCount();
            for (int e = 0; e < events; e++)
            {
                if (control.onInteract.GetPersistentTarget(e) is AnimatedObjectTrigger called
                    && called != null && IsTriggerAnimation(control.onInteract.GetPersistentMethodName(e)))
                {
                    CallBuffer.Add(called);
                }
            }
            if (CallBuffer.Count == 0)
            {
                return;
            }
            // The array is stored in every binding as Calls, so Operate later presses all of the
            // control's calls, including calls on other animators.
            AnimatedObjectTrigger[] calls = CallBuffer.ToArray();
            for (int c = 0; c < calls.Length; c++)
            {
                AnimatedObjectTrigger call = calls[c];
                // Repeated entries are skipped by Array.IndexOf; for example, calls [A, B, A] give
                // bindings for A at c=0 and B at c=1, while c=2 finds A first at 0 and is skipped.
                if (call.triggerAnimator == null || call.triggerByChance
                    || Array.IndexOf(calls, call) < c)
                {
                    continue;
                }
                // Triggers that drive the same animator share one list, which is what lets
                // SameOperation and IsBusy compare controls across that animator.
                Transform root = call.triggerAnimator.transform;
                if (!ByAnimator.TryGetValue(root, out List<Binding> bindings))
                {
                    ByAnimator[root] = bindings = new List<Binding>(2);
                }
                bindings.Add(new Binding { Control = control, Animator = call.triggerAnimator, Trigger = call, Calls = calls });
            }
        }

        private static bool IsTriggerAnimation(string method)
        {
            return method == "TriggerAnimation" || method == "TriggerAnimationNonPlayer";
        }

        private static bool IsLeafShape(Collider collider, int interactableLayer)
        {
            // The interactable layer is excluded so that a control's own collider is not taken for
            // the leaf it opens.
            return collider != null && collider.gameObject.layer != interactableLayer
                && collider.bounds.size.y >= MinLeafHeight;
        }

        private static bool CollectBindings(Collider collider, bool usableOnly)
        {
            Candidates.Clear();
            // Every ancestor of the collider that is an indexed animator contributes its bindings,
            // so a leaf nested under several animators gathers candidates from all of them.
            Transform check = collider.transform;
            while (check != null)
            {
                if (ByAnimator.TryGetValue(check, out List<Binding> bindings))
                {
                    int obstacles = -1;
                    bool carves = false;
                    for (int b = 0; b < bindings.Count; b++)
                    {
                        Binding binding = bindings[b];
                        if (binding.Trigger == null || binding.Animator == null
                            || (usableOnly ? !IsUsable(binding.Control) : binding.Control == null))
                        {
                            continue;
                        }
                        // Obstacles are gathered at most once per ancestor, and only when a
                        // binding has passed the filter; just their count is kept.
                        if (obstacles < 0)
                        {
                            carves = CollectObstacles(collider, check);
                            obstacles = Obstacles.Count;
                            Obstacles.Clear();
                        }
                        // No leaf obstacle means no binding of this animator operates a doorway here.
                        if (obstacles == 0)
                        {
                            break;
                        }
                        // A pulse trigger holds no open or shut state, so it is accepted only when
                        // the leaf carves, since CarvesAt is then how shut is judged; a bool
                        // trigger reports its own state.
                        if (carves || binding.Trigger.isBool)
                        {
                            Candidates.Add(binding);
                        }
                    }
                }
                check = check.parent;
            }
            return Candidates.Count > 0;
        }

        private static bool CollectObstacles(Collider leaf, Transform animator)
        {
            Obstacles.Clear();
            // Search order: a carving obstacle on the leaf itself, then every obstacle (inactive
            // ones included) under the leaf's parent when that parent sits inside the animator,
            // then the leaf's own non-carving obstacle.
            Transform parent = leaf.transform.parent;
            NavMeshObstacle direct = leaf.GetComponent<NavMeshObstacle>();
            if (direct != null && direct.carving)
            {
                Obstacles.Add(direct);
                return true;
            }
            if (animator != null && parent != null && parent.IsChildOf(animator))
            {
                parent.GetComponentsInChildren(true, Obstacles);
            }
            else if (direct != null)
            {
                Obstacles.Add(direct);
            }

            // If any obstacle carves, only carving ones are kept; for example, carving X and
            // non-carving Y give [X] and true, while two non-carving ones are both kept and give
            // false.
            bool carving = false;
            for (int i = 0; i < Obstacles.Count && !carving; i++)
            {
                carving = Obstacles[i].carving;
            }
            for (int i = Obstacles.Count - 1; i >= 0; i--)
            {
                if (Obstacles[i].carving != carving)
                {
                    Obstacles.RemoveAt(i);
                }
            }
            return carving;
        }

        private static bool IsUsable(InteractTrigger control)
        {
            return control != null && control.interactable && control.gameObject.activeInHierarchy;
        }

        private static bool IsShut(AnimatedObjectTrigger trigger)
        {
            // Pulse triggers always pass here; whether their leaf is really shut is decided by
            // CarvesAt.
            return !trigger.isBool || !trigger.boolValue;
        }

        private static bool CarvesAt(Collider leaf, Animator animator, Vector3 point)
        {
            if (leaf == null)
            {
                return false;
            }
            // Uses the same search order as CollectObstacles but asks whether any obstacle's carve
            // volume contains the point, then leaves Obstacles empty.
            NavMeshObstacle direct = leaf.GetComponent<NavMeshObstacle>();
            if (direct != null && direct.carving)
            {
                return Covers(direct, point);
            }
            Transform parent = leaf.transform.parent;
            if (animator == null || parent == null || !parent.IsChildOf(animator.transform))
            {
                return false;
            }
            parent.GetComponentsInChildren(true, Obstacles);
            bool covered = false;
            for (int i = 0; i < Obstacles.Count && !covered; i++)
            {
                covered = Obstacles[i] != null && Covers(Obstacles[i], point);
            }
            Obstacles.Clear();
            return covered;
        }

        private static bool Covers(NavMeshObstacle obstacle, Vector3 point)
        {
            if (!obstacle.isActiveAndEnabled || !obstacle.carving)
            {
                return false;
            }
            Transform transform = obstacle.transform;
            Vector3 scale = transform.lossyScale;
            float scaleX = Mathf.Abs(scale.x);
            float scaleY = Mathf.Abs(scale.y);
            float scaleZ = Mathf.Abs(scale.z);
            // A near-zero scale axis would make the slack division blow up, so such obstacles
            // never cover.
            if (scaleX < 0.0001f || scaleY < 0.0001f || scaleZ < 0.0001f)
            {
                return false;
            }
            // A capsule is tested as its bounding box: radius across, half height up.
            Vector3 extents = obstacle.shape == NavMeshObstacleShape.Box
                ? obstacle.size * 0.5f
                : new Vector3(obstacle.radius, obstacle.height * 0.5f, obstacle.radius);
            // Example: lossy scale 2 and box half width 0.5 accept |local.x| up to 0.75, which is
            // 1.5 world metres from the centre, the 1 metre half width plus 0.5 of slack.
            Vector3 local = transform.InverseTransformPoint(point) - obstacle.center;
            return Mathf.Abs(local.x) <= Mathf.Abs(extents.x) + CarveBoundsSlack / scaleX
                && Mathf.Abs(local.y) <= Mathf.Abs(extents.y) + CarveBoundsSlack / scaleY
                && Mathf.Abs(local.z) <= Mathf.Abs(extents.z) + CarveBoundsSlack / scaleZ;
        }

        private static bool IsStill(Animator animator)
        {
            // An animator that is missing, disabled or has no controller counts as still.
            if (!IsPlaying(animator))
            {
                return true;
            }
            // Layer 0 must be outside a transition and at or past the end of its state; a looping
            // state counts as still once its first cycle has finished.
            return !animator.IsInTransition(0)
                && animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f;
        }

        private static bool IsPlaying(Animator animator)
        {
            return animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null;
        }

        /// <summary>
        /// The operation one press does: the same animator, the same animation kind and string.
        /// </summary>
        private static bool FirstOfOperation(int index)
        {
            // Only the first candidate of each operation returns true, so callers count each
            // distinct operation once.
            for (int i = 0; i < index; i++)
            {
                if (SameOperation(Candidates[i], Candidates[index]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool SameOperation(Binding a, Binding b)
        {
            // Controls that fire the same kind of trigger with the same string on the same
            // animator are treated as interchangeable presses.
            return a.Animator == b.Animator && a.Trigger.isBool == b.Trigger.isBool
                && string.Equals(a.Trigger.animationString, b.Trigger.animationString, StringComparison.Ordinal);
        }

        private static bool OperationOpens(Binding operation)
        {
            // One control of the operation with an opening hover tip makes the whole operation an
            // opener.
            for (int i = 0; i < Candidates.Count; i++)
            {
                if (SameOperation(Candidates[i], operation) && Opens(Candidates[i].Control.hoverTip))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Opens(string hoverTip)
        {
            // Example: "Open door" passes, while "Open/Close" fails because it contains "close"; a
            // null tip fails.
            return hoverTip != null
                && hoverTip.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0
                && hoverTip.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0
                && hoverTip.IndexOf("shut", StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal static bool IsExcluded(Animator animator)
        {
            if (animator == null)
            {
                return false;
            }
            EnsureIndex();
            if (ExcludedAnimators.TryGetValue(animator, out bool cached))
            {
                return cached;
            }
            bool excluded = false;
            // Walks from the animator up through its parents; any ancestor with an excluded name
            // excludes it, and the result is cached until the next index rebuild.
            for (Transform current = animator.transform; current != null && !excluded; current = current.parent)
            {
                string name = current.name;
                for (int e = 0; e < ExcludedOpenerNames.Length && !excluded; e++)
                {
                    excluded = string.Equals(name, ExcludedOpenerNames[e], StringComparison.Ordinal);
                }
            }
            ExcludedAnimators[animator] = excluded;
            return excluded;
        }

        internal static bool IsControlLeaf(Collider collider, int interactableLayer)
        {
            if (!IsLeafShape(collider, interactableLayer))
            {
                return false;
            }
            EnsureIndex();
            // Unlike TryClassify, this needs neither a usable control nor a shut, still leaf; any
            // indexed control over the leaf is enough.
            return ByAnimator.Count > 0 && CollectBindings(collider, false);
        }

        internal static bool TryClassify(Collider collider, int interactableLayer, Vector3 probePoint, out Gate gate)
        {
            gate = new Gate();
            if (!IsLeafShape(collider, interactableLayer))
            {
                return false;
            }
            EnsureIndex();
            if (ByAnimator.Count == 0 || !CollectBindings(collider, true))
            {
                return false;
            }
            Binding candidate = null;
            int distinct = 0;
            Binding onlyOpener = null;
            // Counts distinct operations and remembers the last one seen as the candidate.
            for (int i = 0; i < Candidates.Count; i++)
            {
                if (!FirstOfOperation(i))
                {
                    continue;
                }
                distinct++;
                candidate = Candidates[i];
            }
            // With several operations, the one whose controls read as opening is chosen; for
            // example, an "Open" trigger and a "Close" trigger on one animator resolve to the
            // "Open" one.
            if (distinct > 1)
            {
                candidate = null;
                int openers = 0;
                for (int i = 0; i < Candidates.Count; i++)
                {
                    if (!FirstOfOperation(i) || !OperationOpens(Candidates[i]))
                    {
                        continue;
                    }
                    openers++;
                    onlyOpener = Candidates[i];
                }
                // With no opener, or more than one, a Gate is still returned so that the caller
                // knows a control leaf was found, but its null Lead makes Refusal answer
                // "ambiguous".
                if (openers != 1)
                {
                    gate = new Gate { Leaf = collider, Animator = Candidates[0].Animator, ProbePoint = probePoint };
                    return true;
                }
                candidate = onlyOpener;
            }
            Binding lead = null;
            // Among shut bindings of the chosen operation, the first spawned one wins; otherwise
            // the first shut one is kept, and Refusal will then reject it as not spawned.
            for (int i = 0; i < Candidates.Count; i++)
            {
                Binding binding = Candidates[i];
                if (!SameOperation(binding, candidate) || !IsShut(binding.Trigger))
                {
                    continue;
                }
                if (lead == null)
                {
                    lead = binding;
                }
                if (IsSpawned(binding.Trigger))
                {
                    lead = binding;
                    break;
                }
            }
            // A leaf that is open, moving, or has no usable lead yields no gate at all.
            if (lead == null || !IsOperableNow(lead, collider, probePoint))
            {
                return false;
            }
            gate = new Gate { Leaf = collider, Lead = lead, Animator = lead.Animator, ProbePoint = probePoint };
            return true;
        }

        /// <summary>
        /// Whether the leaf is an operable shut gate, at this instant: the control is usable, the leaf
        /// is shut, and its animator rests still.
        /// </summary>
        internal static bool IsOperableNow(Binding binding, Collider leaf, Vector3 probePoint)
        {
            // A bool trigger is shut while its value is false; a pulse trigger counts as shut
            // while a carving obstacle covers the probe point.
            return binding != null && binding.Trigger != null && binding.Animator != null
                && IsUsable(binding.Control)
                && (binding.Trigger.isBool ? !binding.Trigger.boolValue
                    : CarvesAt(leaf, binding.Animator, probePoint))
                && IsStill(binding.Animator);
        }

        internal static bool IsSpawned(AnimatedObjectTrigger trigger)
        {
            return trigger != null && trigger.IsSpawned;
        }

        internal static void BackOff(Animator animator)
        {
            if (animator != null)
            {
                // Each call restarts the window from now rather than extending the previous one.
                BackoffUntil[animator] = Time.time + BackoffSeconds;
            }
        }
        internal static bool IsBackedOff(Animator animator)
        {
            return animator != null && BackoffUntil.TryGetValue(animator, out float until)
                && Time.time < until;
        }

        /// <summary>
        /// Why the gate cannot be operated for this asker now, or null with the chosen control and the
        /// place to stand at it.
        /// </summary>
        internal static string Refusal(
            in Gate gate, ISwitchOperator asker, NavMeshAgent agent, NavMeshPath path,
            out Binding control, out Vector3 stand)
        {
            control = null;
            stand = Vector3.zero;
            // Checks run from cheapest to dearest, so a path search happens only once every state
            // check has passed.
            if (IsExcluded(gate.Animator))
            {
                return "excluded";
            }
            if (gate.Lead == null)
            {
                return "ambiguous";
            }
            if (!IsSpawned(gate.Lead.Trigger))
            {
                return "notSpawned";
            }
            if (IsBackedOff(gate.Animator))
            {
                return "backoff";
            }
            if (IsBusy(gate.Lead, asker))
            {
                return "controlBusy";
            }
            return TryPickControl(in gate, agent, path, out control, out stand)
                ? null : "controlUnreachable";
        }

        internal static void Claim(Binding binding, ISwitchOperator actor, object token)
        {
            if (binding != null && binding.Control != null)
            {
                // Overwrites any existing claim on the control, whichever actor holds it.
                Operators[binding.Control] = new Operator { Actor = actor, Token = token };
            }
        }
        internal static void Release(Binding binding, object token)
        {
            // The token comparison is by reference, so a release with an earlier claim's token
            // leaves a newer claim in place.
            if (binding == null || binding.Control == null
                || !Operators.TryGetValue(binding.Control, out Operator held) || held.Token != token)
            {
                return;
            }
            Operators.Remove(binding.Control);
        }

        internal static float HoldSeconds(InteractTrigger control)
        {
            // Example: a hold control with timeToHold 5 gives 3, a negative time gives 0, and a
            // plain press gives 0.4.
            if (!control.holdInteraction)
            {
                return PressSeconds;
            }
            return Mathf.Clamp(control.timeToHold, 0f, MaxHoldSeconds);
        }

        internal static Vector3 ControlPoint(InteractTrigger control)
        {
            // Uses the first Collider on the control; a missing or disabled one falls back to the
            // transform position.
            Collider collider = control.GetComponent<Collider>();
            if (collider == null || !collider.enabled)
            {
                return control.transform.position;
            }
            return collider.bounds.center;
        }

        internal static float ControlMetres(InteractTrigger control, Vector3 body)
        {
            if (control == null)
            {
                // NaN makes every distance comparison by the caller false.
                return float.NaN;
            }
            Vector3 offset = ControlPoint(control) - body;
            offset.y = 0f;
            return offset.magnitude;
        }

        internal static bool HasArrived(Vector3 body, Vector3 stand)
        {
            float dx = body.x - stand.x;
            float dz = body.z - stand.z;
            return dx * dx + dz * dz <= StandArrivalMetres * StandArrivalMetres;
        }

        private static bool IsBusy(Binding lead, ISwitchOperator asker)
        {
            // Another actor's claim on any control of the same operation on this animator blocks
            // the gate, as long as that actor still holds it; the asker's own claims are ignored.
            if (lead == null || lead.Animator == null
                || !ByAnimator.TryGetValue(lead.Animator.transform, out List<Binding> bindings))
            {
                return false;
            }
            for (int b = 0; b < bindings.Count; b++)
            {
                Binding binding = bindings[b];
                if (binding.Control == null || binding.Trigger == null
                    || !SameOperation(binding, lead)
                    || !Operators.TryGetValue(binding.Control, out Operator held) || held.Actor == asker)
                {
                    continue;
                }
                if (Holds(in held))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Holds(in Operator held)
        {
            UnityEngine.Object unity = held.Actor as UnityEngine.Object;
            // A destroyed Unity object keeps a non-null reference but compares equal to null
            // through Unity's overloaded equality, so such an actor holds nothing; other actors
            // are checked by plain reference.
            if (!ReferenceEquals(unity, null) ? unity == null : held.Actor == null)
            {
                return false;
            }
            return held.Actor.HoldsSwitchClaim(held.Token);
        }

        /// <summary>
        /// The nearest reachable, usable, shut and spawned control of the lead's operation, with a
        /// stand whose path does not cross the gate's own shut leaf.
        /// </summary>
        private static bool TryPickControl(
            in Gate gate, NavMeshAgent agent, NavMeshPath path, out Binding chosen, out Vector3 stand)
        {
            chosen = null;
            stand = Vector3.zero;
            Binding group = gate.Lead;
            if (group == null || group.Animator == null || agent == null
                || !ByAnimator.TryGetValue(group.Animator.transform, out List<Binding> bindings))
            {
                return false;
            }
            // Only non-carving leaf obstacles are recorded, because carving ones already cut the
            // navmesh and a complete path cannot pass through them, while non-carving ones have no
            // effect on pathfinding and must be tested against the path.
            ShutObstacles.Clear();
            if (gate.Leaf != null && !CollectObstacles(gate.Leaf, group.Animator.transform))
            {
                ShutObstacles.AddRange(Obstacles);
            }
            Obstacles.Clear();
            // nextPosition is the agent's simulated position, which is the start of every
            // candidate path.
            Vector3 body = agent.nextPosition;
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < bindings.Count; i++)
            {
                Binding candidate = bindings[i];
                if (candidate.Trigger == null || !IsUsable(candidate.Control)
                    || !SameOperation(candidate, group) || !IsShut(candidate.Trigger)
                    || !IsSpawned(candidate.Trigger) || IsExcluded(candidate.Animator))
                {
                    continue;
                }
                // Candidates are ranked by squared distance to the control's transform, and stand
                // searches run only for controls nearer than the best found so far.
                float distance = (candidate.Control.transform.position - body).sqrMagnitude;
                if (distance >= nearest
                    || !TryFindStand(candidate.Control, body, filter, path, out Vector3 placed))
                {
                    continue;
                }
                nearest = distance;
                chosen = candidate;
                stand = placed;
            }
            // Clearing here keeps CrossesShutLeaf inert for any search other than this one.
            ShutObstacles.Clear();
            return chosen != null;
        }

        /// <summary>
        /// Presses every call of the binding once the body has arrived at its stand.
        /// </summary>
        internal static bool Operate(Binding binding, Vector3 body, Vector3 stand, ref int calls)
        {
            if (!HasArrived(body, stand))
            {
                return false;
            }
            // Presses every call the control makes, not just the lead's, as the control itself
            // would; a bool call that is already true is skipped so that an open leaf is not
            // toggled shut.
            foreach (AnimatedObjectTrigger call in binding.Calls)
            {
                if (call == null || call.triggerAnimator == null || call.triggerByChance
                    || !IsSpawned(call) || IsExcluded(call.triggerAnimator))
                {
                    continue;
                }
                if (!call.isBool || !call.boolValue)
                {
                    call.TriggerAnimationNonPlayer(false, true, false);
                    calls++;
                }
            }
            // Returns true once arrived, even if no call was pressed; calls counts only the
            // presses actually made.
            return true;
        }

        internal static LeafObstacles ObstaclesOf(Collider leaf, Animator animator)
        {
            Obstacles.Clear();
            bool carving = leaf != null && CollectObstacles(leaf, animator != null ? animator.transform : null);
            // Copied to an array because Obstacles is shared scratch; the positions are recorded
            // as the baseline for ObstaclesGone.
            var found = new LeafObstacles { Obstacles = Obstacles.ToArray(), Carving = carving };
            Obstacles.Clear();
            found.At = new Vector3[found.Obstacles.Length];
            for (int i = 0; i < found.Obstacles.Length; i++)
            {
                found.At[i] = found.Obstacles[i].transform.position;
            }
            return found;
        }

        internal static bool LeafCleared(
            Collider leaf, Animator animator, Vector3 probePoint, float probeRadius, in LeafObstacles obstacles)
        {
            // The leaf counts as cleared when it is disabled or inactive, when its bounds lie
            // farther than probeRadius from the probe point (for example, farther than 0.5 metre
            // with a 0.5 radius), or when its obstacles are gone; its animator must also be out of
            // transition.
            bool cleared = leaf == null || !leaf.enabled || !leaf.gameObject.activeInHierarchy
                || leaf.bounds.SqrDistance(probePoint) > probeRadius * probeRadius
                || ObstaclesGone(in obstacles);
            return cleared && (!IsPlaying(animator) || !animator.IsInTransition(0));
        }

        private static bool ObstaclesGone(in LeafObstacles found)
        {
            // An empty snapshot says nothing about movement, so it never counts as gone and
            // clearing must come from the other tests.
            if (found.Obstacles == null || found.Obstacles.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < found.Obstacles.Length; i++)
            {
                NavMeshObstacle obstacle = found.Obstacles[i];
                // Destroyed or disabled obstacles, and carving ones that stopped carving, are
                // skipped and so count as gone.
                if (obstacle == null || !obstacle.isActiveAndEnabled
                    || (!obstacle.carving && found.Carving))
                {
                    continue;
                }
                // Any obstacle still within 1 metre of its snapshot keeps the doorway blocked; for
                // example, a shift of 0.8 metre keeps it blocked and a shift of 1.2 metres does
                // not.
                if ((obstacle.transform.position - found.At[i]).sqrMagnitude <= ObstacleMovedMetres * ObstacleMovedMetres)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryFindStand(InteractTrigger control, Vector3 body, NavMeshQueryFilter filter, NavMeshPath path, out Vector3 stand)
        {
            Vector3 target = ControlPoint(control);
            // The body's own level first, then the control's own point.
            return TryStandAt(new Vector3(target.x, body.y, target.z), body, filter, path, out stand)
                || TryStandAt(target, body, filter, path, out stand);
        }

        private static bool TryStandAt(
            Vector3 near, Vector3 body, NavMeshQueryFilter filter, NavMeshPath path, out Vector3 stand)
        {
            stand = near;
            // The navmesh is sampled within 1.5 metres of the point; the path buffer is
            // overwritten on every attempt, so it holds the last route tried.
            if (!NavMesh.SamplePosition(near, out NavMeshHit hit, StandSampleMetres, filter))
            {
                return false;
            }
            stand = hit.position;
            return NavMesh.CalculatePath(body, stand, filter, path)
                && path.status == NavMeshPathStatus.PathComplete
                && !CrossesShutLeaf(path);
        }

        private static bool CrossesShutLeaf(NavMeshPath path)
        {
            if (ShutObstacles.Count == 0)
            {
                return false;
            }
            // Each corner is moved into the obstacle's local space relative to its centre, and
            // each segment is tested against the half extents by PlanGeometry.SegmentCrossesBox,
            // with none of the slack that Covers adds.
            int corners = path.GetCornersNonAlloc(StandCorners);
            for (int o = 0; o < ShutObstacles.Count; o++)
            {
                NavMeshObstacle obstacle = ShutObstacles[o];
                if (obstacle == null || !obstacle.isActiveAndEnabled)
                {
                    continue;
                }
                Transform transform = obstacle.transform;
                Vector3 scale = transform.lossyScale;
                if (Mathf.Abs(scale.x) < 0.0001f || Mathf.Abs(scale.y) < 0.0001f || Mathf.Abs(scale.z) < 0.0001f)
                {
                    continue;
                }
                Vector3 extents = obstacle.shape == NavMeshObstacleShape.Box
                    ? obstacle.size * 0.5f
                    : new Vector3(obstacle.radius, obstacle.height * 0.5f, obstacle.radius);
                for (int i = 1; i < corners; i++)
                {
                    if (PlanGeometry.SegmentCrossesBox(
                        transform.InverseTransformPoint(StandCorners[i - 1]) - obstacle.center,
                        transform.InverseTransformPoint(StandCorners[i]) - obstacle.center,
                        extents))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static int PhysicalMask
        {
            get
            {
                // Without a StartOfRound instance the mask is -1, which matches every layer.
                return StartOfRound.Instance == null ? -1 : StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            }
        }
        internal static int InteractableObjectLayer
        {
            get
            {
                if (_interactableObjectLayer < 0)
                {
                    int layer = LayerMask.NameToLayer("InteractableObject");
                    _interactableObjectLayer = layer >= 0 ? layer : InteractableObjectLayerFallback;
                }
                return _interactableObjectLayer;
            }
        }
        internal static bool TryFindGateOnRoute(
            Vector3[] corners, int count, bool partial, float reach, IRouteGateReader reader)
        {
            if (count == 0)
            {
                return false;
            }
            // along holds the route length before the current segment, and probing stops once it
            // exceeds reach.
            float along = 0f;
            for (int i = 1; i < count && along <= reach; along += Vector3.Distance(corners[i - 1], corners[i]), i++)
            {
                if (TryProbeSegment(corners[i - 1], corners[i], reader, out float hitAlong))
                {
                    // The first segment with a hit decides the result; example: reach 10 and
                    // segments of 6 and 6 give a hit 3 into the second segment at 9, which returns
                    // true, while a hit at 5 gives 11 and returns false without probing further.
                    return along + hitAlong <= reach;
                }
            }
            // Only a partial route that ran out of corners within reach gets the tail check.
            if (along > reach || !partial)
            {
                return false;
            }
            // A partial route's tail is covered by an overlap around its last corner.
            Vector3 endpoint = corners[count - 1] + Vector3.up * PathProbeHeight;
            int interactableLayer = InteractableObjectLayer;
            // The radius covers the remaining reach plus the probe radius; for example, reach 10
            // with along 7 gives 3.34.
            int tail = Physics.OverlapSphereNonAlloc(
                endpoint, reach - along + PathProbeRadius, TailHits, PhysicalMask | (1 << interactableLayer), QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < tail; i++)
            {
                Collider collider = TailHits[i];
                if (collider == null)
                {
                    continue;
                }
                float distance = collider.bounds.SqrDistance(endpoint);
                // A collider is offered to the reader only when its bounds lie nearer to the
                // endpoint than the nearest collider the reader has accepted so far.
                if (distance >= nearest)
                {
                    continue;
                }
                if (reader.TryRead(collider, interactableLayer, collider.bounds.ClosestPoint(endpoint)))
                {
                    nearest = distance;
                }
            }
            return nearest < float.PositiveInfinity;
        }
        private static bool TryProbeSegment(
            Vector3 from, Vector3 to, IRouteGateReader reader, out float along)
        {
            along = 0f;
            Vector3 heading = to - from;
            float length = heading.magnitude;
            // Segments shorter than 5 centimetres are skipped, since they give no usable sweep
            // direction.
            if (length < 0.05f)
            {
                return false;
            }
            Vector3 origin = from + Vector3.up * PathProbeHeight;
            int interactableLayer = InteractableObjectLayer;
            int combined = PhysicalMask | (1 << interactableLayer);
            int count = Physics.SphereCastNonAlloc(
                origin, PathProbeRadius, heading / length, PathHits, length,
                combined, QueryTriggerInteraction.Ignore);
            // Nearest along the ray; an equal distance keeps the first hit.
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                var hit = PathHits[i];
                if (hit.collider == null || hit.distance >= nearest)
                {
                    continue;
                }
                // A collider already overlapping at the sweep start reports distance 0 and a zero
                // point, so the origin is passed in its place.
                if (reader.TryRead(hit.collider, interactableLayer,
                    hit.distance > 0f ? hit.point : origin))
                {
                    nearest = hit.distance;
                }
            }
            along = nearest;
            return nearest < float.PositiveInfinity;
        }
    }
}
