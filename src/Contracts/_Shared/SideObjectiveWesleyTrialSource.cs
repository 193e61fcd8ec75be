/*
 * Finds the trial on the current moon and turns its live state into a side-objective snapshot the
 * network can replicate. On a budgeted cadence it collects trial objects through the compat layer,
 * matches their names to a table definition and commits an anchor map. On the first poll after
 * each load it resolves every probe into a slot, then reads and latches all slots on each poll.
 * The host tallies progress, checks whether the ticket was taken and publishes once-only credits
 * before returning the snapshot. Client sight targets and pin subjects reuse the same static
 * definition, identity and anchors, which ResetRunState clears between runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Core.Compatibility;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts._Shared;

// Everything in here meets Wesley's Moons' internals — by reflection, through
// ZENRIRIXCore, and nowhere else.  SideObjectiveTrialRules and
// SideObjectiveTrialTable are the pure logic this drives; keep it out of both.
//
// The division of labour is deliberate: the host resolves the trial and reads
// its probes and publishes a SideObjectiveSnapshot; the client renders that.
internal static class SideObjectiveWesleyTrialSource
{
    // A fixed budget per round: "not yet" is a normal answer.
    private const int MaxTrialSearches = 12;
    /// <summary>
    /// With 12 searches 2.5 s apart, the last one can run 27.5 s after the first. The count is
    /// shared by the first find, by re-searches while degraded or disabled, and by searches after
    /// the trial is lost. Only ResetRunState sets it back to zero.
    /// </summary>
    private const float TrialSearchIntervalSeconds = 2.5f;
    // The claim is rarer, so it gets a smaller budget and its own cadence.
    private const int MaxTicketSearches = 10;
    /// <summary>
    /// Ten searches 1.5 s apart span 13.5 s after the first. Ticket searches start only once the
    /// trial is complete and its definition names a ticket item.
    /// </summary>
    private const float TicketSearchIntervalSeconds = 1.5f;
    /// <summary>
    /// Tag passed as the source of every step, completion and claim event published below.
    /// </summary>
    private const string CreditSource = "trial";

    /// <summary>
    /// One resolved probe. Step slots keep their values in _stepValues, so only completion slots
    /// use Latched.
    /// </summary>
    private sealed class Slot
    {
        internal SideObjectiveTrialProbeKind Kind;
        internal GameObject Target;
        internal Component Counter;
        internal Collider Collider;
        internal Animator Animator;
        /// <summary>
        /// Precomputed hash of the probe's first name, read with Animator.GetBool.
        /// </summary>
        internal int BoolHash;
        /// <summary>
        /// Short-name hashes, compared against shortNameHash in InStates.
        /// </summary>
        internal int[] StateHashes;
        /// <summary>
        /// Evidence flag: Inactive and ColliderOff probes only count once the object was seen
        /// active or enabled.
        /// </summary>
        internal bool Seen;
        internal int Latched;
    }

    /// <summary>
    /// Committed map from anchor name to transform. Keys are clone-stripped object names, or scene
    /// paths for scene-bound trials. Locate reads only this map, so entries appear only after
    /// Search commits a load.
    /// </summary>
    private static readonly Dictionary<string, Transform> Anchors =
        new Dictionary<string, Transform>(StringComparer.Ordinal);

    // Reused between searches.  One round's trial is a couple of dozen objects
    // at most.
    private static readonly List<Component> TrialObjects = new List<Component>(32);
    /// <summary>
    /// Filled by FindTicket and cleared after each use.
    /// </summary>
    private static readonly List<Component> ItemScratch = new List<Component>(64);
    /// <summary>
    /// Clone-stripped names of the non-null trial objects; the table identifies the trial from
    /// these.
    /// </summary>
    private static readonly List<string> TrialObjectNames = new List<string>(32);

    // The current search's transform lookup, promoted to Anchors only once a
    // load is committed.  Nulls are kept (a name with no transform is exactly
    // what a retry should revisit).
    private static readonly Dictionary<string, Transform> SearchAnchors =
        new Dictionary<string, Transform>(StringComparer.Ordinal);

    /// <summary>
    /// The trial currently tracked, and the transform that proves it is still loaded.
    /// </summary>
    private static SideObjectiveTrialDefinition _definition;
    /// <summary>
    /// Unity's overloaded null makes this compare equal to null once the object is destroyed, which
    /// is how EnsureTrial notices a lost trial.
    /// </summary>
    private static Transform _identity;
    /// <summary>
    /// Searches spent this run, shared by every kind of trial search.
    /// </summary>
    private static int _searches;
    private static float _nextSearchAt;

    // One value per step probe, in Steps order then probe order.
    private static Slot[] _stepSlots = Array.Empty<Slot>();
    /// <summary>
    /// Entries are null where a completion probe failed to resolve.
    /// </summary>
    private static Slot[] _completionSlots = Array.Empty<Slot>();
    /// <summary>
    /// Holds -1 for an unresolved step probe; Read leaves that value alone because its slot is
    /// null.
    /// </summary>
    private static int[] _stepValues = Array.Empty<int>();

    /// <summary>
    /// Probes are resolved once per load; Search and EnsureTrial clear this flag to force a fresh
    /// resolve.
    /// </summary>
    private static bool _probesResolved;
    /// <summary>
    /// Some step probe failed: progress shows only what still resolves.
    /// </summary>
    private static bool _degraded;
    /// <summary>
    /// No completion probe is readable, so PollHost reports no objective at all.
    /// </summary>
    private static bool _disabled;
    // The previous load's resolved probes, set immediately before a reload and
    // consumed by ResolveProbes, so a refreshed probe must not regress a latch
    // to zero and make the finished trial selectable again.
    private static Slot[] _carryStepSlots;
    private static int[] _carryStepValues;
    private static Slot[] _carryCompletionSlots;
    /// <summary>
    /// Ticket lookup state; once _ticketTaken turns true it stays true for the run.
    /// </summary>
    private static GrabbableObject _ticket;
    private static bool _ticketFound;
    private static bool _ticketTaken;
    private static int _ticketSearches;
    private static float _nextTicketSearchAt;

    // Keyed so a re-poll that names the same trial keeps the pins.
    private static string _targetsKey;
    /// <summary>
    /// Key and identity the sight targets were last built for.
    /// </summary>
    private static Transform _targetsIdentity;

    // --- Credits: one award per crossing the host observes ---

    // The once-only bookkeeping lives in SideObjectiveCreditLedger.
    private static readonly SideObjectiveCreditLedger Credits = new SideObjectiveCreditLedger();
    /// <summary>
    /// Keys of warnings already written this run; each key logs at most once.
    /// </summary>
    private static readonly HashSet<string> Logged =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Returns every static field to its start state. Without this call, searches, latches, carried
    /// values and credits would leak into the next run. The holder goes back to ulong.MaxValue,
    /// meaning nobody attributable.
    /// </summary>
    internal static void ResetRunState()
    {
        _definition = null;
        _identity = null;
        _searches = 0;
        _nextSearchAt = 0f;
        Anchors.Clear();
        SearchAnchors.Clear();
        TrialObjects.Clear();
        TrialObjectNames.Clear();
        WesleysTrialsCompat.ResetRunState();
        _carryStepSlots = null;
        _carryStepValues = null;
        _carryCompletionSlots = null;
        // Carry arrays are nulled above first, so nothing from the last run can reach the next
        // ResolveProbes.
        ForgetProbes();
        _ticket = null;
        _ticketFound = false;
        _ticketTaken = false;
        _ticketSearches = 0;
        _nextTicketSearchAt = 0f;
        _ticketHolder = ulong.MaxValue;
        Credits.Reset();
        _targetsKey = null;
        _targetsIdentity = null;
    }

    /// <summary>
    /// Host tick. The order matters: find the trial, resolve probes if this load has not done so,
    /// read and latch, tally, check the ticket, publish credits, then build the snapshot.
    /// </summary>
    internal static SideObjectiveSnapshot PollHost(float now)
    {
        SideObjectiveTrialDefinition definition = EnsureTrial(now);
        if (definition == null) return SideObjectiveSnapshot.None;
        if (!_probesResolved)
        {
            // Runs on the first poll after any load, because Search calls ForgetProbes when it
            // commits.
            using (new MoonContractTimingScope("SideObjective.Trial.ResolveProbes")) ResolveProbes(definition);
        }
        // A trial can be found and still report nothing when no completion probe resolved.
        if (_disabled) return SideObjectiveSnapshot.None;

        bool trialComplete = false;
        try
        {
            using (new MoonContractTimingScope("SideObjective.Trial.ReadProbes"))
            {
                // Each step slot is read into its own value. An exception partway through leaves
                // earlier slots updated and later ones at their previous values.
                for (int i = 0; i < _stepSlots.Length; i++)
                    _stepValues[i] = Read(_stepSlots[i], _stepValues[i]);
                for (int c = 0; c < _completionSlots.Length; c++)
                {
                    Slot slot = _completionSlots[c];
                    if (slot != null)
                    {
                        slot.Latched = Read(slot, slot.Latched);
                        // Completion probes are OR-ed: any one latched above zero completes the
                        // trial.
                        trialComplete |= slot.Latched > 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Keyed by trial, so a failure that repeats on every poll warns only once per run.
            LogOnce("read:" + definition.Key,
                "Reading the " + definition.Key + " trial failed; its steps keep their last values: " +
                ex.GetType().Name + ": " + ex.Message);
        }

        // Progress is computed from every step value; the degraded flag lets the rules discount
        // unresolved (-1) probes.
        SideObjectiveTrialProgress progress = SideObjectiveTrialRules.Tally(definition, _stepValues, _degraded);

        // The short-circuit keeps the ticket search, and its budget, untouched until the trial is
        // complete and the definition names a ticket.
        bool claimed = trialComplete && definition.TicketItemName != null &&
                IsTicketTaken(definition, now);
        // For a trial without a ticket, the rules can let completion stand in for the claim.
        bool rewardClaimed = SideObjectiveTrialRules.RewardClaimed(definition, trialComplete, claimed);

        PublishCredits(definition, progress, trialComplete, rewardClaimed);

        return new SideObjectiveSnapshot(
            SideObjectiveSource.WesleyTrial,
            definition.Key, definition.Key,
            progress.Count, progress.Required,
            trialComplete,
            rewardClaimed,
            false);
    }

    // Awards for what the host has just observed.
    private static void PublishCredits(SideObjectiveTrialDefinition definition,
            SideObjectiveTrialProgress progress, bool completed, bool rewardClaimed)
    {
        // Credit only what is now the replicated objective.
        SideObjectiveSnapshot current = SideObjectiveNetwork.Current;
        // Nothing is awarded, and the ledger is not touched, unless the replicated snapshot
        // already names this trial.
        if (current.Source != SideObjectiveSource.WesleyTrial ||
            !string.Equals(current.Entry, definition.Key, StringComparison.Ordinal))
        {
            return;
        }

        // Tells the ledger which objective the Try calls below refer to.
        Credits.Begin(SideObjectiveSource.WesleyTrial, definition.Key, definition.Key);

        string title = null;
        // TryTakeStep is asked repeatedly until it declines. Every step index it hands back for
        // the current count is published in this poll.
        while (Credits.TryTakeStep(progress.Count, progress.Required, out int stepIndex))
        {
            // The title is built only when something is actually published, and at most once per
            // poll.
            title ??= CreditTitle();
            // Steps and completion carry ulong.MaxValue as the player, so no single player is
            // credited; only the claim names _ticketHolder.
            ContractProgressionEvents.PublishSideObjectiveStepCompleted(
                CreditSource, definition.Key, title, stepIndex, ulong.MaxValue);
        }
        if (completed && Credits.TryTakeCompletion())
        {
            title ??= CreditTitle();
            ContractProgressionEvents.PublishSideObjectiveCompleted(
                CreditSource, definition.Key, title, progress.Required, ulong.MaxValue);
        }
        // rewardClaimed already folds the kind's own condition: with no ticket
        // a trial's completion latch *is* its claim.
        if (rewardClaimed && Credits.TryTakeClaim())
        {
            ContractProgressionEvents.PublishSideObjectiveRewardClaimed(
                CreditSource, definition.Key, title ?? CreditTitle(), _ticketHolder);
        }
    }

    /// <summary>
    /// The current moon's name with its number removed, or an empty string when there is no round
    /// or level.
    /// </summary>
    private static string CreditTitle()
    {
        StartOfRound start = StartOfRound.Instance;
        return start != null && start.currentLevel != null
            ? MoonContractCatalogueFormatter.NumberlessMoonName(start.currentLevel.PlanetName)
            : string.Empty;
    }

    // Pure client work: the host resolves what its view shows this tick, the
    // client finds it in its own view.
    internal static void RefreshSightTargets(in SideObjectiveSnapshot current, float now)
    {
        // Forgetting the key means the next trial snapshot rebuilds its targets from scratch.
        if (current.Source != SideObjectiveSource.WesleyTrial)
        {
            _targetsKey = null;
            _targetsIdentity = null;
            return;
        }
        // On a client this can also run EnsureTrial, which searches under the same budget as the
        // host.
        SideObjectiveTrialDefinition definition = WesleysTrialsCompat.IsUsable ? EnsureTrial(now) : null;
        if (definition == null || !string.Equals(definition.Key, current.Entry, StringComparison.Ordinal))
        {
            // Targets are cleared only if this source set them.
            if (_targetsKey != null)
            {
                SideObjectiveSight.ClearTargets();
                _targetsKey = null;
                _targetsIdentity = null;
            }
            return;
        }
        // Targets are rebuilt only when the trial key or the identity transform changes. A reload
        // of the same trial with a new identity pins the new objects.
        if (string.Equals(_targetsKey, definition.Key, StringComparison.Ordinal) &&
            ReferenceEquals(_targetsIdentity, _identity))
        {
            return;
        }
        _targetsKey = definition.Key;
        _targetsIdentity = _identity;
        SideObjectiveSight.ClearTargets();
        int added = 0;
        // Targets that do not resolve are skipped; the log reports how many of them were found.
        for (int i = 0; i < definition.SightTargets.Length; i++)
        {
            using (new MoonContractTimingScope("SideObjective.Trial.Target"))
            {
                SideObjectiveTrialTarget spec = definition.SightTargets[i];
                Transform found = Locate(spec.Anchor, spec.Path);
                if (found == null) continue;
                SideObjectiveSight.AddProp(found, true);
                added++;
            }
        }
        ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Sight targets for trial '{definition.Key}': {added} of {definition.SightTargets.Length} prop(s).");
    }

    /// <summary>
    /// Picks the active transform nearest to near, first among the current step's probe objects,
    /// then among the sight targets, and returns SubjectPoint of it.
    /// </summary>
    internal static bool TryResolvePinSubject(Vector3 near, out Transform subject, out Vector3 point)
    {
        subject = null;
        point = default;

        SideObjectiveSnapshot current = SideObjectiveNetwork.Current;
        if (current.Source != SideObjectiveSource.WesleyTrial || !current.HasObjective) return false;

        // _identity, not WesleysTrialsCompat.IsUsable: the pool rebuild calls
        // this to get its subject back, and the compat may be reset around
        // that moment.  Every step and target below is still resolved against
        // this run's anchors, so a later release degrades them to "no subject".
        SideObjectiveTrialDefinition definition = _definition;
        if (definition == null || _identity == null || !string.Equals(definition.Key, current.Entry, StringComparison.Ordinal)) return false;

        float best = float.MaxValue;
        // Uses the replicated count and required values. A negative step skips straight to the
        // sight-target fallback.
        int step = SideObjectiveTrialTable.CurrentStep(definition, current.Count, current.Required);
        if (step >= 0)
        {
            SideObjectiveTrialProbe[] probes = definition.Steps[step].Probes;
            // Locate returns null for a missing anchor or path, and Nearest ignores null.
            for (int i = 0; i < probes.Length; i++) Nearest(Locate(probes[i].Anchor, probes[i].Path), near, ref subject, ref best);
        }
        if (subject == null)
        {
            for (int i = 0; i < definition.SightTargets.Length; i++)
            {
                SideObjectiveTrialTarget target = definition.SightTargets[i];
                Nearest(Locate(target.Anchor, target.Path), near, ref subject, ref best);
            }
        }
        if (subject == null) return false;
        point = SideObjectiveScanPins.SubjectPoint(subject);
        return true;
    }

    /// <summary>
    /// Squared distances avoid a square root. Because the test is strict, a tie keeps the earlier
    /// candidate; inactive objects never win.
    /// </summary>
    private static void Nearest(Transform candidate, Vector3 near, ref Transform best, ref float bestSqrDistance)
    {
        if (candidate == null || !candidate.gameObject.activeInHierarchy) return;
        float sqrDistance = (candidate.position - near).sqrMagnitude;
        if (sqrDistance >= bestSqrDistance) return;
        bestSqrDistance = sqrDistance;
        best = candidate;
    }

    /// <summary>
    /// Returns the tracked definition, or null when none is known and no search is allowed yet. For
    /// example, at now = 10 with _searches = 3 and _nextSearchAt = 9, a search runs, _searches
    /// becomes 4 and the next is allowed from 12.5.
    /// </summary>
    private static SideObjectiveTrialDefinition EnsureTrial(float now)
    {
        if (_definition != null)
        {
            // A destroyed identity compares null here, which sends control to the drop below.
            if (_identity != null)
            {
                // Re-search under the same budget while the probes are
                // degraded or disabled.
                if (_probesResolved && (_degraded || _disabled) &&
                    _searches < MaxTrialSearches && now >= _nextSearchAt)
                {
                    _searches++;
                    _nextSearchAt = now + TrialSearchIntervalSeconds;
                    Search();
                }
                return _definition;
            }

            // Destroyed or left the scene: drop it and search again, so a new
            // moon's trial is found however it compares with the last one.
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Trial '{_definition.Key}' is gone.");
            _definition = null;
            _identity = null;
            Anchors.Clear();
            ForgetProbes();
        }

        // Once the budget is spent this returns null for the rest of the run.
        if (_searches >= MaxTrialSearches || now < _nextSearchAt) return null;
        _searches++;
        _nextSearchAt = now + TrialSearchIntervalSeconds;
        Search();
        return _definition;
    }

    /// <summary>
    /// Identifies the trial from the names of the objects found, resolves its identity anchor, then
    /// commits the search anchors to Anchors. Every early return leaves the previous definition and
    /// anchors untouched.
    /// </summary>
    private static void Search()
    {
        using MoonContractTimingScope timing = new MoonContractTimingScope("SideObjective.Trial.Search");

        RoundManager round = RoundManager.Instance;
        string sceneName = round != null && round.currentLevel != null ? round.currentLevel.sceneName : null;

        using (new MoonContractTimingScope("SideObjective.Trial.ObjectSearch"))
            WesleysTrialsCompat.FindTrialObjects(TrialObjects, _searches > 1);
        TrialObjectNames.Clear();
        SearchAnchors.Clear();
        for (int i = 0; i < TrialObjects.Count; i++)
        {
            Component monoBehaviour = TrialObjects[i];
            if (monoBehaviour == null) continue;
            // Names are stripped of the clone suffix; when two objects share a name, the first one
            // keeps the anchor.
            string name = SideObjectiveTrialRules.StripClone(monoBehaviour.gameObject.name);
            TrialObjectNames.Add(name);
            if (!SearchAnchors.ContainsKey(name)) SearchAnchors[name] = monoBehaviour.transform;
        }

        SideObjectiveTrialDefinition definition = SideObjectiveTrialTable.Identify(TrialObjectNames, sceneName);
        if (definition == null)
        {
            // The unknown-trial warning waits for the last search, so a partly loaded scene does
            // not warn early.
            if (_searches >= MaxTrialSearches && SideObjectiveTrialTable.HasUnknown(TrialObjectNames))
            {
                string found = string.Join(", ", TrialObjectNames.ToArray());
                LogOnce("unknown:" + found, "Wesley trial objects [" + found + "] match no known trial; not tracked.");
            }
            TrialObjects.Clear(); // drop the strong references the search holds
            return;
        }

        Transform identity = null;
        // A definition with a scene name resolves its anchors by scene path; otherwise anchors are
        // the trial objects themselves.
        if (definition.SceneName != null)
        {
            // A scene-bound trial resolves its anchors by path in the scene.
            SearchAnchors.Clear();
            AddSceneAnchors(definition);
            // Identity stays null if GameObject.Find did not find the path.
            SearchAnchors.TryGetValue(definition.IdentityAnchor, out identity);
        }
        else
        {
            // The first object whose name matches the identity anchor becomes the identity.
            for (int i = 0; i < TrialObjects.Count && identity == null; i++)
            {
                Component monoBehaviour = TrialObjects[i];
                if (monoBehaviour != null && SideObjectiveTrialRules.MatchesAnchor(monoBehaviour.gameObject.name, definition.IdentityAnchor))
                {
                    identity = monoBehaviour.transform;
                }
            }
        }
        TrialObjects.Clear();
        // Without an identity nothing is committed.
        if (identity == null)
        {
            SearchAnchors.Clear();
            return;
        }

        // A reload of the same trial hands the previous probes to
        // ResolveProbes, which carries their values over once.
        bool sameTrial = definition == _definition;
        // Definitions are compared by reference, and the carry is set only when the old probes
        // were actually resolved, so slot indices line up with the new load.
        if (sameTrial && _probesResolved)
        {
            _carryStepSlots = _stepSlots;
            _carryStepValues = _stepValues;
            _carryCompletionSlots = _completionSlots;
        }
        // Null entries are copied too, so a probe that reaches one simply fails to resolve.
        Anchors.Clear();
        foreach (KeyValuePair<string, Transform> entry in SearchAnchors)
        {
            Anchors[entry.Key] = entry.Value;
        }
        SearchAnchors.Clear();
        _definition = definition;
        _identity = identity;
        // Clears the probes but not the carry arrays set just above; the next poll re-resolves
        // against the new anchors.
        ForgetProbes();
        if (!sameTrial) ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Side] Found Wesley trial '{definition.Key}' (search {_searches}).");
    }

    /// <summary>
    /// Looks up every path the definition uses: identity, step and completion probes, and sight
    /// targets.
    /// </summary>
    private static void AddSceneAnchors(SideObjectiveTrialDefinition definition)
    {
        AddSceneAnchor(definition.IdentityAnchor);
        for (int i = 0; i < definition.Steps.Length; i++)
        {
            SideObjectiveTrialProbe[] probes = definition.Steps[i].Probes;
            for (int j = 0; j < probes.Length; j++) AddSceneAnchor(probes[j].Anchor);
        }
        if (definition.Completion != null)
        {
            for (int i = 0; i < definition.Completion.Probes.Length; i++) AddSceneAnchor(definition.Completion.Probes[i].Anchor);
        }
        for (int i = 0; i < definition.SightTargets.Length; i++) AddSceneAnchor(definition.SightTargets[i].Anchor);
    }

    private static void AddSceneAnchor(string path)
    {
        // Each path is looked up once even when several probes share it.
        if (string.IsNullOrEmpty(path) || SearchAnchors.ContainsKey(path)) return;
        using (new MoonContractTimingScope("SideObjective.Trial.SceneAnchorSearch"))
        {
            // GameObject.Find only returns active objects, so an inactive anchor is stored as
            // null.
            GameObject found = GameObject.Find(path);
            SearchAnchors[path] = found != null ? found.transform : null;
        }
    }

    /// <summary>
    /// Null when the anchor is unknown or its transform is gone. An empty path means the anchor
    /// itself; otherwise Transform.Find resolves the path relative to it.
    /// </summary>
    private static Transform Locate(string anchor, string path)
    {
        if (!Anchors.TryGetValue(anchor, out Transform root) || root == null) return null;
        return string.IsNullOrEmpty(path) ? root : root.Find(path);
    }

    // --- Probing: found once, read per frame -----------------------------

    private static void ForgetProbes()
    {
        _probesResolved = false;
        _degraded = false;
        _disabled = false;
        _stepSlots = Array.Empty<Slot>();
        _completionSlots = Array.Empty<Slot>();
        _stepValues = Array.Empty<int>();
    }

    /// <summary>
    /// Slots are numbered across steps. With steps of 2 and 3 probes, step 0 uses slots 0 and 1 and
    /// step 1 uses slots 2 to 4, so StepProbeCount must equal the total.
    /// </summary>
    private static void ResolveProbes(SideObjectiveTrialDefinition definition)
    {
        _probesResolved = true;
        _stepSlots = new Slot[definition.StepProbeCount];
        _stepValues = new int[definition.StepProbeCount];

        System.Text.StringBuilder failed = null;
        int slot = 0;
        for (int i = 0; i < definition.Steps.Length; i++)
        {
            SideObjectiveTrialStep step = definition.Steps[i];
            for (int j = 0; j < step.Probes.Length; j++, slot++)
            {
                Slot resolved = Resolve(step.Probes[j], step.Ticks);
                _stepSlots[slot] = resolved;
                // -1 marks a probe that did not resolve; IsDegraded reads these.
                _stepValues[slot] = resolved != null ? 0 : -1;
                if (resolved == null) Describe(ref failed, step.Probes[j]);
                else
                {
                    // Carry matches slots by index, which holds only because the carry is set for
                    // the same definition.
                    _stepValues[slot] = Carry(resolved, _carryStepSlots, _carryStepValues, slot);
                }
            }
        }

        SideObjectiveTrialProbe[] completionProbes = definition.Completion != null
            ? definition.Completion.Probes
            : Array.Empty<SideObjectiveTrialProbe>();
        _completionSlots = new Slot[completionProbes.Length];
        int[] completionValues = new int[completionProbes.Length];
        for (int i = 0; i < completionProbes.Length; i++)
        {
            // Completion probes resolve with one tick, so a Counter completion needs its counter's
            // second value to be 1.
            Slot resolved = Resolve(completionProbes[i], 1);
            _completionSlots[i] = resolved;
            completionValues[i] = resolved != null ? 0 : -1;
            if (resolved != null)
            {
                // Completion slots keep their value in Latched, so Carry reads the previous
                // Latched instead of a values array.
                resolved.Latched = Carry(resolved, _carryCompletionSlots, null, i);
            }
        }

        // The carry is one-shot: the previous load's values are discarded here
        // whether or not anything carried into this one.
        _carryStepSlots = null;
        _carryStepValues = null;
        _carryCompletionSlots = null;

        _degraded = SideObjectiveTrialRules.IsDegraded(_stepValues);
        _disabled = !SideObjectiveTrialRules.CompletionReadable(completionValues);

        // Warnings wait until the budget is spent, because a later re-search may still repair the
        // probes.
        bool searchesExhausted = _searches >= MaxTrialSearches;
        if (_disabled && searchesExhausted)
        {
            LogOnce("disabled:" + definition.Key,
                "Trial '" + definition.Key + "' found, but its completion no longer resolves; it is not tracked. Wesley's Moons may have changed it.");
        }
        else if (_degraded && searchesExhausted)
        {
            LogOnce("degraded:" + definition.Key,
                $"Trial '{definition.Key}': {failed} did not resolve; showing reveal and completion only. Wesley's Moons may have changed it.");
        }
    }

    /// <summary>
    /// Appends "anchor/path (Kind)" to a comma-separated list, omitting "/path" when the path is
    /// empty.
    /// </summary>
    private static void Describe(ref System.Text.StringBuilder failed, SideObjectiveTrialProbe probe)
    {
        failed ??= new System.Text.StringBuilder();
        if (failed.Length > 0) failed.Append(", ");
        failed.Append(probe.Anchor);
        if (probe.Path.Length > 0) failed.Append('/').Append(probe.Path);
        failed.Append(" (").Append(probe.Kind).Append(')');
    }

    /// <summary>
    /// Returns a ready slot, or null when the object or the component or parameter its kind needs
    /// is missing.
    /// </summary>
    private static Slot Resolve(SideObjectiveTrialProbe probe, int ticks)
    {
        Transform found = Locate(probe.Anchor, probe.Path);
        if (found == null) return null;

        Slot slot = new Slot { Kind = probe.Kind, Target = found.gameObject };
        try
        {
            switch (probe.Kind)
            {
                case SideObjectiveTrialProbeKind.Counter:
                    slot.Counter = WesleysTrialsCompat.GetCounter(found);
                    // A counter whose second value differs from the step's tick count is rejected.
                    return WesleysTrialsCompat.TryReadCounter(slot.Counter, out _, out int got) && got == ticks
                        ? slot : null;

                case SideObjectiveTrialProbeKind.Active:
                    return slot;

                case SideObjectiveTrialProbeKind.Inactive:
                    // An object already active at resolve time counts as seen.
                    slot.Seen = slot.Target.activeSelf;
                    return slot;

                case SideObjectiveTrialProbeKind.ColliderOff:
                    slot.Collider = found.GetComponent<Collider>();
                    if (slot.Collider == null) return null;
                    slot.Seen = slot.Collider.enabled && slot.Target.activeInHierarchy;
                    return slot;

                case SideObjectiveTrialProbeKind.AnimatorBool:
                    slot.Animator = found.GetComponent<Animator>();
                    if (slot.Animator == null || probe.Names.Length == 0 ||
                        !HasBool(slot.Animator, probe.Names[0])) return null;
                    slot.BoolHash = Animator.StringToHash(probe.Names[0]);
                    return slot;

                case SideObjectiveTrialProbeKind.AnimatorState:
                    slot.Animator = found.GetComponent<Animator>();
                    if (slot.Animator == null || probe.Names.Length == 0) return null;
                    slot.StateHashes = new int[probe.Names.Length];
                    string layer = slot.Animator.GetLayerName(0);
                    for (int i = 0; i < probe.Names.Length; i++)
                    {
                        slot.StateHashes[i] = Animator.StringToHash(probe.Names[i]);
                        // Accept the state by its short or its layer-qualified name.
                        if (!slot.Animator.HasState(0, slot.StateHashes[i]) &&
                            !slot.Animator.HasState(0, Animator.StringToHash(layer + "." + probe.Names[i]))) return null;
                    }
                    return slot;
            }
        }
        catch (Exception)
        {
            // A half-rebuilt trial has no animator for a moment.
        }
        // A thrown exception ends up here, the same as a probe that failed to resolve.
        return null;
    }

    // Carry one probe's previous load's value and Seen onto its new slot after
    // a reload.
    private static int Carry(Slot slot, Slot[] previousSlots, int[] previousValues, int index)
    {
        if (previousSlots == null || index >= previousSlots.Length || previousSlots[index] == null) return 0;
        Slot previous = previousSlots[index];
        slot.Seen |= previous.Seen;
        int carried = previousValues != null && index < previousValues.Length
            ? previousValues[index] : previous.Latched;
        return Math.Max(carried, 0);
    }

    private static bool HasBool(Animator animator, string name)
    {
        // Matches only Bool parameters, by exact ordinal name.
        AnimatorControllerParameter[] parameters = animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
            if (parameters[i].type == AnimatorControllerParameterType.Bool && string.Equals(parameters[i].name, name, StringComparison.Ordinal))
                return true;
        return false;
    }

    // Evidence-gated: see SideObjectiveTrialRules.Latch for what the latch is
    // there to prevent, and why we reset rather than holding "done".
    private static int Read(Slot slot, int latched)
    {
        if (slot == null) return latched;
        int value = -1;
        switch (slot.Kind)
        {
            case SideObjectiveTrialProbeKind.Counter:
                if (WesleysTrialsCompat.TryReadCounter(slot.Counter, out int got, out _)) value = got;
                break;

            case SideObjectiveTrialProbeKind.Active:
                // activeSelf ignores the parents' state.
                if (slot.Target != null) value = slot.Target.activeSelf ? 1 : 0;
                break;

            case SideObjectiveTrialProbeKind.Inactive:
                if (slot.Target != null)
                {
                    bool active = slot.Target.activeSelf;
                    slot.Seen |= active;
                    value = SideObjectiveTrialRules.InactiveReached(slot.Seen, active) ? 1 : 0;
                }
                break;

            case SideObjectiveTrialProbeKind.ColliderOff:
                if (slot.Collider != null)
                {
                    // Evidence needs the collider both running in the hierarchy and enabled at the
                    // same time.
                    bool runs = slot.Collider.gameObject.activeInHierarchy;
                    bool enabled = slot.Collider.enabled;
                    slot.Seen |= runs && enabled;
                    value = SideObjectiveTrialRules.ColliderOffReached(slot.Seen, runs, enabled)
                        ? 1 : 0;
                }
                break;

            case SideObjectiveTrialProbeKind.AnimatorBool:
                if (slot.Animator != null)
                    value = slot.Animator.isActiveAndEnabled && slot.Animator.GetBool(slot.BoolHash) ? 1 : 0;
                break;

            case SideObjectiveTrialProbeKind.AnimatorState:
                if (slot.Animator != null)
                    value = slot.Animator.isActiveAndEnabled && InStates(slot.Animator, slot.StateHashes) ? 1 : 0;
                break;
        }
        return SideObjectiveTrialRules.Latch(latched, value);
    }

    private static bool InStates(Animator animator, int[] hashes)
    {
        // Layer 0 only.  "Mid-transition" extends only to the state it is
        // leaving or the one it is heading to.
        AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
        int currentHash = current.shortNameHash;
        // nextHash is 0 outside a transition, and a 0 is never matched as the next state.
        int nextHash = animator.IsInTransition(0)
            ? animator.GetNextAnimatorStateInfo(0).shortNameHash
            : 0;
        for (int i = 0; i < hashes.Length; i++)
        {
            if (hashes[i] == currentHash || (nextHash != 0 && hashes[i] == nextHash)) return true;
        }
        return false;
    }

    // Who held the ticket, for crediting its claim.
    private static ulong _ticketHolder = ulong.MaxValue;

    /// <summary>
    /// Sticky: once taken, the claim stays taken for the run without searching again.
    /// </summary>
    private static bool IsTicketTaken(SideObjectiveTrialDefinition definition, float now)
    {
        if (_ticketTaken) return true;

        if (_ticket == null)
        {
            // A ticket that was found and is gone since has been taken away.
            if (_ticketFound) { _ticketTaken = true; return true; }
            if (_ticketSearches >= MaxTicketSearches || now < _nextTicketSearchAt) return false;
            _ticketSearches++;
            _nextTicketSearchAt = now + TicketSearchIntervalSeconds;
            _ticket = FindTicket(definition.TicketItemName);
            if (_ticket == null)
            {
                if (_ticketSearches >= MaxTicketSearches)
                    LogOnce("ticket:" + definition.Key,
                        "No '" + definition.TicketItemName + "' found after trial '" + definition.Key + "' completed; its claim step stays open.");
                return false;
            }
            _ticketFound = true;
        }

        // Only the first attributable holder is recorded; later holders do not overwrite it.
        if (_ticket.isHeld && _ticket.playerHeldBy != null &&
            !ContractProgressionEventIds.IsAttributable(_ticketHolder))
        {
            _ticketHolder = ContractProgressionEvents.ResolveClientId(_ticket.playerHeldBy);
        }
        // hasBeenHeld keeps the claim even after the ticket is dropped.
        _ticketTaken = _ticket.isHeld || _ticket.hasBeenHeld;
        return _ticketTaken;
    }

    /// <summary>
    /// Returns the first spawned item whose name matches ignoring case. Items in the ship room or
    /// persisted from earlier rounds are skipped, so an old ticket is not taken for this trial's.
    /// </summary>
    private static GrabbableObject FindTicket(string itemName)
    {
        using var timing = new MoonContractTimingScope("SideObjective.Trial.TicketSearch");
        SpawnedNetworkSearch.FindAll(typeof(GrabbableObject), ItemScratch);
        GrabbableObject found = null;
        for (int i = 0; i < ItemScratch.Count && found == null; i++)
        {
            GrabbableObject grabbable = (GrabbableObject)ItemScratch[i];
            if (grabbable == null || grabbable.itemProperties == null) continue;
            if (grabbable.isInShipRoom || grabbable.scrapPersistedThroughRounds) continue;
            if (!string.Equals(grabbable.itemProperties.itemName, itemName, StringComparison.OrdinalIgnoreCase)) continue;
            found = grabbable;
        }
        ItemScratch.Clear();
        return found;
    }

    /// <summary>
    /// The set's Add fails for a key already logged, which suppresses the repeat.
    /// </summary>
    private static void LogOnce(string key, string message)
    {
        if (!Logged.Add(key)) return;
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Trials] {message}");
    }
}
