/*
 * Schedules squad voice lines on the server through one shared channel. Callers post requests to
 * Request. A request either plays at once through TryPlay, waits in the one-slot _queued, or is
 * dropped. UpdateServer plays the queued request once the channel frees and posts an ambient
 * patrol line on its own timer. TryPlay applies cadence and rate caps, picks an eligible speaker
 * and a clip that avoids repetition per speaker and squad-wide, has the soldier present it, marks
 * the channel busy for the clip's length, and may queue an automatic reply from another soldier.
 */
using System;
using System.Collections.Generic;
using TelviVia.Contracts._Shared;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    // Server-only squad voice ledger. Individual soldiers know how to
    // present a server-chosen clip, but only this director may start a spoken
    // line. This prevents two valid-but-independent mood decisions from
    // talking over one another.
    internal sealed class BlacksiteSquadVoiceDirector
    {
        /// <summary>
        /// True until the clip length plus tail recorded by the latest TryPlay has elapsed on
        /// Time.time.
        /// </summary>
        internal bool IsChannelBusy
        {
            get { return Time.time < _channelBusyUntil; }
        }

        /// <summary>
        /// Silence added after each clip before the channel counts as free; a 2.0 s clip at pitch
        /// 1.0 keeps it busy for 2.4 s.
        /// </summary>
        private const float ChannelTailSeconds = 0.4f;
        /// <summary>
        /// Gap in seconds before the next ordinary line, drawn at random after each non-ambient,
        /// non-reply line plays.
        /// </summary>
        private const float OrdinaryIntervalMin = 10.0f;
        private const float OrdinaryIntervalMax = 18.0f;
        /// <summary>
        /// Range for the timer of the self-posted ambient patrol line.
        /// </summary>
        private const float AmbientIntervalMin = 30.0f;
        private const float AmbientIntervalMax = 55.0f;
        /// <summary>
        /// Sliding window for the non-critical cap: at most two such lines may start in any 20
        /// seconds.
        /// </summary>
        private const float NoncriticalWindowSeconds = 20.0f;
        private const int MaxNoncriticalLinesPerWindow = 2;
        /// <summary>
        /// Number of recent clip ids kept squad-wide for repetition avoidance.
        /// </summary>
        private const int RecentClipHistorySize = 10;

        // Reassurance markers, matched against the lowercased asset name.
        // What is barred is a reassurance line playing again before the squad
        // has made progress since the last one.
        private static readonly HashSet<string> ReassuranceClipNames =
            new HashSet<string>(StringComparer.Ordinal)
        {
            // ContactLost: "All clear. Sector is secure, no visual."
            "sectorissecurenovison",
        };

        /// <summary>
        /// Supplies voice authority, eligible speakers and the progress token; the constructor
        /// rejects null.
        /// </summary>
        private readonly BlacksiteSquadDirector _squad;
        /// <summary>
        /// Scratch lists reused by SelectSpeaker and SelectClipIndex; each is cleared at the start
        /// of its use.
        /// </summary>
        private readonly List<BlacksiteSoldierAI> _speakerScratch = new List<BlacksiteSoldierAI>(8);
        private readonly List<int> _clipIndexScratch = new List<int>(8);
        /// <summary>
        /// Recent clip ids in play order, oldest at the head; _recentClipSet mirrors it for lookups
        /// and loses an id only when that id drops off the head.
        /// </summary>
        private readonly Queue<string> _recentClipIds = new Queue<string>(RecentClipHistorySize);
        private readonly HashSet<string> _recentClipSet = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Start times of non-critical, non-reply lines, pruned by PruneNoncriticalWindow.
        /// </summary>
        private readonly Queue<float> _noncriticalStarts = new Queue<float>(MaxNoncriticalLinesPerWindow + 1);
        /// <summary>
        /// Transition keys already requested; only Reset removes them, so each event and token pair
        /// is accepted once.
        /// </summary>
        private readonly HashSet<long> _scheduledTransitions = new HashSet<long>();
        /// <summary>
        /// Per speaker network id and event, the lowercased clip names that speaker has said in the
        /// current round.
        /// </summary>
        private readonly Dictionary<ValueTuple<ulong, BlacksiteVoiceEvent>, HashSet<string>> _voiceBags =
            new Dictionary<ValueTuple<ulong, BlacksiteVoiceEvent>, HashSet<string>>();

        /// <summary>
        /// Single waiting request; a newer request may overwrite it, and TryPlay puts an automatic
        /// reply here only when it is empty.
        /// </summary>
        private PendingVoice _queued;
        private float _channelBusyUntil;
        private float _nextOrdinaryAt;
        private float _nextAmbientAt;
        /// <summary>
        /// Speaker of the last played line, skipped by PickAvoidingLastSpeaker when someone else is
        /// eligible.
        /// </summary>
        private BlacksiteSoldierAI _lastSpeaker;

        // Squad progress token at the last reassurance that played.
        // -2147483648 is the "never" sentinel.
        private int _progressAtLastReassurance = int.MinValue;

        internal BlacksiteSquadVoiceDirector(BlacksiteSquadDirector squad)
        {
            _squad = squad ?? throw new ArgumentNullException("squad");
            ResetCadence();
        }

        /// <summary>
        /// Clears every queue, bag and timer, transition keys included, so used transition tokens
        /// are accepted again; cadence is reseeded from now.
        /// </summary>
        internal void Reset()
        {
            _queued = null;
            _lastSpeaker = null;
            _channelBusyUntil = 0.0f;
            _voiceBags.Clear();
            _recentClipIds.Clear();
            _recentClipSet.Clear();
            _noncriticalStarts.Clear();
            _scheduledTransitions.Clear();
            _progressAtLastReassurance = int.MinValue;
            ResetCadence();
        }

        /// <summary>
        /// Server tick: expires old cap entries, then does nothing while a line is still sounding.
        /// </summary>
        internal void UpdateServer()
        {
            if (!_squad.IsServerVoiceAuthority)
            {
                return;
            }
            PruneNoncriticalWindow();
            if (IsChannelBusy)
            {
                return;
            }
            if (_queued != null)
            {
                PendingVoice pending = _queued;
                if (Time.time > pending.ExpiresAt)
                {
                    LogSuppression(pending, "queued request expired");
                    _queued = null;
                }
                else
                {
                    // The slot is emptied before TryPlay so a successful play can queue its
                    // automatic reply; on failure the same request goes back to retry on a later
                    // tick until it expires.
                    _queued = null;
                    if (TryPlay(pending))
                    {
                        return;
                    }
                    _queued = pending;
                }
            }
            // The ambient timer is rearmed before requesting, so a refused ambient line still
            // waits another 30 to 55 s; nothing is posted while a request is queued.
            if (_queued == null && Time.time >= _nextAmbientAt)
            {
                _nextAmbientAt = Time.time + UnityEngine.Random.Range(AmbientIntervalMin, AmbientIntervalMax);
                Request(BlacksiteVoiceEvent.Patrol, null, false, false, 0, 0.56f, true, false);
            }
        }

        internal void Request(
            BlacksiteVoiceEvent voiceEvent,
            BlacksiteSoldierAI preferredSpeaker,
            bool critical = false,
            bool transition = false,
            int transitionToken = 0,
            float volume = 0.76f,
            bool ambient = false,
            bool immediate = false)
        {
            if (!_squad.IsServerVoiceAuthority)
            {
                return;
            }

            // Events the rules mark critical are treated as critical whatever the caller passed.
            critical |= BlacksiteVoiceEventRules.IsCritical(voiceEvent);
            // Non-transition requests use key 0 and skip the duplicate check.
            long key = transition ? ComposeTransitionKey(voiceEvent, transitionToken) : 0L;
            if (transition && _scheduledTransitions.Contains(key))
            {
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.LogRateLimited(
                        string.Format("voice.duplicate.{0}", key),
                        5f,
                        "Voice",
                        string.Format("event={0} suppressed: transition {1} was already scheduled.", voiceEvent, transitionToken));
                }
                return;
            }

            // Expiry counts from now: 12 s if critical, else 25 s if transition, else 8 s.
            PendingVoice pending = new PendingVoice
            {
                Event = voiceEvent,
                PreferredSpeaker = preferredSpeaker,
                Critical = critical,
                Ambient = ambient,
                Transition = transition,
                TransitionKey = key,
                Volume = Mathf.Clamp01(volume),
                ExpiresAt = Time.time + (critical ? 12f : (transition ? 25f : 8f)),
                Aboard = BlacksiteVoiceEventRules.IsSpokenAboard(voiceEvent)
            };
            if (transition)
            {
                // The key stays recorded even if this request is later dropped or expires, so the
                // same transition cannot be requested again.
                _scheduledTransitions.Add(key);
            }

            // A queued automatic reply blocks new requests like a busy channel, so the reply keeps
            // its turn right after the first line.
            if (IsChannelBusy || (_queued != null && _queued.Response))
            {
                // An immediate request skips the queue and tries to play at once.
                if (!immediate)
                {
                    // A non-immediate request takes the slot when it is critical, when the slot is
                    // empty, or when it is a transition displacing a queued reply; anything else
                    // is dropped.
                    if (critical || _queued == null || (transition && _queued.Response))
                    {
                        if (BlacksiteDiagnostics.Enabled)
                        {
                            string replaced = _queued == null ? "queued" : "replaced queued request";
                            BlacksiteDiagnostics.Log("Voice", string.Format("event={0} {1}; critical={2}, channelRemaining={3:0.00}s.", voiceEvent, replaced, critical, Mathf.Max(0.0f, _channelBusyUntil - Time.time)));
                        }
                        _queued = pending;
                        return;
                    }
                    LogSuppression(pending, "channel busy with another queued request");
                    return;
                }
            }

            // TryPlay does not check IsChannelBusy, so an immediate request that reaches it can
            // start while another line is still sounding.
            if (TryPlay(pending))
            {
                return;
            }
            // After a refused play only critical and transition requests are kept for retry,
            // overwriting whatever was queued.
            if (critical || transition)
            {
                _queued = pending;
            }
        }

        /// <summary>
        /// Returns true once the soldier has been told to present a clip and all bookkeeping is
        /// updated; each refusal goes through LogSuppression and returns false.
        /// </summary>
        private bool TryPlay(PendingVoice pending)
        {
            if (pending == null || Time.time > pending.ExpiresAt)
            {
                return LogSuppression(pending, "request expired");
            }
            // Critical lines and automatic replies bypass both the ordinary cadence and the
            // 20-second cap; ambient lines bypass only the cadence.
            if (!pending.Critical && !pending.Response)
            {
                if (!pending.Ambient && Time.time < _nextOrdinaryAt)
                {
                    return LogSuppression(pending, "ordinary cadence lock");
                }
                PruneNoncriticalWindow();
                if (_noncriticalStarts.Count >= MaxNoncriticalLinesPerWindow)
                {
                    return LogSuppression(pending, "noncritical 20-second cap");
                }
            }

            AudioClip[] clips = ContractAssetLoader.GetBlacksiteVoiceClips(pending.Event);
            if (clips == null || clips.Length == 0)
            {
                return LogSuppression(pending, "no bundled clips");
            }
            // The speaker is chosen before the clip because clip bags are kept per speaker.
            BlacksiteSoldierAI speaker = SelectSpeaker(pending);
            if (speaker == null)
            {
                return LogSuppression(pending, pending.Response ? "no eligible responder" : "no eligible speaker");
            }

            ulong speakerId = speaker.NetworkObjectId;
            int clipIndex = SelectClipIndex(pending.Event, clips, pending.Critical, speakerId);
            if (clipIndex < 0)
            {
                return LogSuppression(pending, "recent-clip exclusion left no candidate");
            }

            float pitch = UnityEngine.Random.Range(0.98f, 1.02f);
            AudioClip selectedClip = clips[clipIndex];
            speaker.PresentSquadVoiceServer(pending.Event, clipIndex, pending.Volume, pitch);
            // Max keeps a longer line already running from being cut short; a 2.04 s clip at pitch
            // 1.02 plays for 2.0 s, so the channel frees 2.4 s from now.
            _channelBusyUntil = Mathf.Max(_channelBusyUntil, Time.time + Mathf.Max(0.1f, selectedClip.length / pitch) + ChannelTailSeconds);
            RememberClip(BuildClipId(pending.Event, selectedClip));
            // Only lines subject to the cap are counted toward it.
            if (!pending.Critical && !pending.Response)
            {
                _noncriticalStarts.Enqueue(Time.time);
            }
            // Any non-ambient line, critical included, pushes the ordinary cadence back; replies
            // leave both timers alone.
            if (!pending.Ambient && !pending.Response)
            {
                _nextOrdinaryAt = Time.time + UnityEngine.Random.Range(OrdinaryIntervalMin, OrdinaryIntervalMax);
            }
            if (pending.Ambient)
            {
                _nextAmbientAt = Time.time + UnityEngine.Random.Range(AmbientIntervalMin, AmbientIntervalMax);
            }

            BlacksiteVoiceEvent response;
            // A reply is queued only after a non-reply line and only into an empty slot; it keeps
            // the first line's critical, aboard and volume settings, excludes the first speaker,
            // and expires one second after the channel frees.
            if (!pending.Response && _queued == null && BlacksiteVoiceEventRules.TryGetResponse(pending.Event, pending.Ambient, out response))
            {
                _queued = new PendingVoice
                {
                    Event = response,
                    Response = true,
                    ExcludedSpeaker = speaker,
                    Critical = pending.Critical,
                    Aboard = pending.Aboard,
                    Volume = pending.Volume,
                    ExpiresAt = _channelBusyUntil + 1.0f
                };
            }
            _lastSpeaker = speaker;

            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Voice", string.Format("event={0}, speaker={1}, clip={2}, duration={3:0.00}s, critical={4}, ambient={5}, response={6}.", pending.Event, speaker.MemberIndex, selectedClip.name, selectedClip.length, pending.Critical, pending.Ambient, pending.Response));
            }
            return true;
        }

        /// <summary>
        /// Fills the scratch list with the squad's eligible speakers for the request's aboard flag,
        /// minus any excluded speaker, and returns null when that leaves nobody.
        /// </summary>
        private BlacksiteSoldierAI SelectSpeaker(PendingVoice pending)
        {
            _speakerScratch.Clear();
            _squad.CollectEligibleVoiceSpeakers(_speakerScratch, pending.Aboard);
            if (pending.ExcludedSpeaker != null)
            {
                _speakerScratch.Remove(pending.ExcludedSpeaker);
            }
            if (_speakerScratch.Count == 0)
            {
                return null;
            }

            // A wingman's line is answered by the leader when one is eligible;
            // a leader's line is answered by another soldier.
            if (pending.Response)
            {
                BlacksiteSoldierAI firstSpeaker = pending.ExcludedSpeaker;
                BlacksiteSoldierAI answeringLeader = firstSpeaker != null && firstSpeaker.TacticalRole == BlacksiteSoldierTacticalRole.Leader
                    ? null
                    : EligibleLeader();
                return answeringLeader != null ? answeringLeader : PickAvoidingLastSpeaker();
            }

            // Leader calls go to the leader when one is eligible.
            if (BlacksiteVoiceEventRules.IsLeaderCall(pending.Event))
            {
                BlacksiteSoldierAI leader = EligibleLeader();
                if (leader != null)
                {
                    return leader;
                }
            }
            // A preferred speaker is used only when eligible, and only after the leader-call rule
            // has had its turn.
            if (pending.PreferredSpeaker != null && _speakerScratch.Contains(pending.PreferredSpeaker))
            {
                return pending.PreferredSpeaker;
            }
            return PickAvoidingLastSpeaker();
        }

        /// <summary>
        /// Returns the first leader in the eligible list, or null.
        /// </summary>
        private BlacksiteSoldierAI EligibleLeader()
        {
            for (int i = 0; i < _speakerScratch.Count; i++)
            {
                if (_speakerScratch[i].TacticalRole == BlacksiteSoldierTacticalRole.Leader)
                {
                    return _speakerScratch[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Uniform pick that skips the last speaker when more than one candidate exists: with four
        /// candidates and the last speaker at index 2, Range(0, 3) yields 0, 1 or 2, and 2 shifts
        /// to 3, so 0, 1 and 3 are equally likely.
        /// </summary>
        private BlacksiteSoldierAI PickAvoidingLastSpeaker()
        {
            int count = _speakerScratch.Count;
            int lastIndex = count > 1 && _lastSpeaker != null ? _speakerScratch.IndexOf(_lastSpeaker) : -1;
            if (lastIndex < 0)
            {
                return _speakerScratch[UnityEngine.Random.Range(0, count)];
            }
            int selected = UnityEngine.Random.Range(0, count - 1);
            return _speakerScratch[selected >= lastIndex ? selected + 1 : selected];
        }

        // A reassurance line ("Sector is secure.") once per squad progress
        // state. Only the reassurance clips themselves are blocked by it.
        private bool ReassuranceAllowed
        {
            // Compares the squad's current progress token with the one stored by
            // NoteIfReassurance.
            get { return _squad.ProgressToken != _progressAtLastReassurance; }
        }

        /// <summary>
        /// Returns an index into clips, or -1 when no pass finds a usable clip; each pass that
        /// picks also records reassurance use through NoteIfReassurance.
        /// </summary>
        private int SelectClipIndex(BlacksiteVoiceEvent voiceEvent, AudioClip[] clips, bool critical, ulong speaker)
        {
            // Reassurance policy, decided once for this pick. A reassurance clip
            // is barred when the squad has not made progress since one already
            // played — unless reassurance is all the fresh candidates hold.
            bool reassuranceAllowed = ReassuranceAllowed;
            ValueTuple<ulong, BlacksiteVoiceEvent> bagKey = new ValueTuple<ulong, BlacksiteVoiceEvent>(speaker, voiceEvent);
            HashSet<string> seen;
            // The bag key pairs the speaker's network id with the event, so each soldier cycles
            // through each event's pool on its own.
            if (!_voiceBags.TryGetValue(bagKey, out seen))
            {
                _voiceBags[bagKey] = seen = new HashSet<string>();
            }

            // Start a fresh shuffle once this speaker has said the full pool.
            bool poolSpent = true;
            foreach (AudioClip clip in clips)
            {
                if (clip != null && !seen.Contains(clip.name.ToLowerInvariant()))
                {
                    poolSpent = false;
                    break;
                }
            }
            // When every non-null clip is already in the bag, the bag is emptied and the whole
            // pool is open again; with three clips all said, the next pick starts a new round.
            if (poolSpent)
            {
                seen.Clear();
            }

            // Pass 1: a clip not yet said in the current bag and outside the
            // recent-clip window.
            _clipIndexScratch.Clear();
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || seen.Contains(clip.name.ToLowerInvariant()))
                {
                    continue;
                }
                // The recency set is shared by the squad, so a clip another soldier said recently
                // is skipped here too.
                if (_recentClipSet.Contains(BuildClipId(voiceEvent, clip)))
                {
                    continue;
                }
                _clipIndexScratch.Add(i);
            }
            if (!reassuranceAllowed)
            {
                // FilterOutReassurance leaves the list unchanged when every candidate is
                // reassurance, so that case still plays one.
                FilterOutReassurance(clips);
            }
            if (_clipIndexScratch.Count > 0)
            {
                int chosen = _clipIndexScratch[UnityEngine.Random.Range(0, _clipIndexScratch.Count)];
                seen.Add(clips[chosen].name.ToLowerInvariant());
                NoteIfReassurance(clips[chosen]);
                return chosen;
            }

            // Pass 2: the recency window covers the remaining bag — take the
            // clip heard least recently rather than suppress the line.
            int best = -1;
            int bestAge = int.MaxValue;
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || seen.Contains(clip.name.ToLowerInvariant()))
                {
                    continue;
                }
                if (!reassuranceAllowed && IsReassurance(clip))
                {
                    continue;
                }
                string id = BuildClipId(voiceEvent, clip);
                // Position in _recentClipIds counted from the head; the head is oldest, so the
                // lowest position is the clip heard least recently, and a clip absent from the
                // queue gets the queue's length.
                int age = 0;
                foreach (string recent in _recentClipIds)
                {
                    if (recent == id)
                    {
                        break;
                    }
                    age++;
                }
                if (age < bestAge)
                {
                    bestAge = age;
                    best = i;
                }
            }
            if (best >= 0)
            {
                seen.Add(clips[best].name.ToLowerInvariant());
                NoteIfReassurance(clips[best]);
                return best;
            }

            // Pass 3: any clip other than the one said most recently.
            string mostRecentId = _recentClipIds.Count > 0 ? LastQueuedValue(_recentClipIds) : string.Empty;
            // This pass ignores the bag and the rest of the recency window and does not add its
            // pick to the bag; it only avoids the newest id at the queue's tail.
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || BuildClipId(voiceEvent, clip) == mostRecentId)
                {
                    continue;
                }
                if (!reassuranceAllowed && IsReassurance(clip))
                {
                    continue;
                }
                NoteIfReassurance(clip);
                return i;
            }

            // Pass 4: fall back to the first clip.
            if (clips.Length > 0 && clips[0] != null)
            {
                // Reached when every non-null clip is the newest one or a barred reassurance clip;
                // clip 0 is returned even if it is itself reassurance.
                NoteIfReassurance(clips[0]);
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Matches the lowercased clip name against ReassuranceClipNames; null is never
        /// reassurance.
        /// </summary>
        private static bool IsReassurance(AudioClip clip)
        {
            return clip != null && ReassuranceClipNames.Contains(clip.name.ToLowerInvariant());
        }

        /// <summary>
        /// Stores the progress token when a reassurance clip is picked, which bars further
        /// reassurance until the token changes.
        /// </summary>
        private void NoteIfReassurance(AudioClip clip)
        {
            if (!IsReassurance(clip))
            {
                return;
            }
            _progressAtLastReassurance = _squad.ProgressToken;
        }

        /// <summary>
        /// Compacts the pass-1 candidates in place, keeping their order, and trims the tail only
        /// when at least one non-reassurance candidate survived.
        /// </summary>
        private void FilterOutReassurance(AudioClip[] clips)
        {
            int write = 0;
            for (int i = 0; i < _clipIndexScratch.Count; i++)
            {
                if (!IsReassurance(clips[_clipIndexScratch[i]]))
                {
                    _clipIndexScratch[write++] = _clipIndexScratch[i];
                }
            }
            if (write > 0 && write < _clipIndexScratch.Count)
            {
                _clipIndexScratch.RemoveRange(write, _clipIndexScratch.Count - write);
            }
        }

        /// <summary>
        /// Always returns false so refusals can be written as return LogSuppression(...); log
        /// output is rate-limited per event and reason.
        /// </summary>
        private static bool LogSuppression(PendingVoice pending, string reason)
        {
            if (pending != null && BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.LogRateLimited(
                    string.Format("voice.suppressed.{0}.{1}", pending.Event, reason),
                    2f,
                    "Voice",
                    string.Format("event={0} suppressed: {1}; critical={2}, ambient={3}.", pending.Event, reason, pending.Critical, pending.Ambient));
            }
            return false;
        }

        /// <summary>
        /// Moves clipId to the newest position: one rotation filters out any earlier copy, the
        /// oldest ids are dropped until there is room, then clipId is appended.
        /// </summary>
        private void RememberClip(string clipId)
        {
            if (string.IsNullOrEmpty(clipId))
            {
                return;
            }
            // Queue<T> has no remove-from-head-move-to-tail; rotate manually.
            int originalCount = _recentClipIds.Count;
            for (int i = 0; i < originalCount; i++)
            {
                string id = _recentClipIds.Dequeue();
                if (id != clipId)
                {
                    _recentClipIds.Enqueue(id);
                }
            }
            // Trims to nine so the append leaves at most ten entries.
            while (_recentClipIds.Count >= RecentClipHistorySize)
            {
                string dropped = _recentClipIds.Dequeue();
                _recentClipSet.Remove(dropped);
            }
            _recentClipIds.Enqueue(clipId);
            _recentClipSet.Add(clipId);
        }

        private void PruneNoncriticalWindow()
        {
            // Starts at or before now minus 20 s expire: with starts at 5 s and 12 s and now at 25
            // s, the 5 s entry goes and one more line may start.
            float horizon = Time.time - NoncriticalWindowSeconds;
            while (_noncriticalStarts.Count > 0 && _noncriticalStarts.Peek() <= horizon)
            {
                _noncriticalStarts.Dequeue();
            }
        }

        private void ResetCadence()
        {
            _nextOrdinaryAt = Time.time + UnityEngine.Random.Range(OrdinaryIntervalMin, OrdinaryIntervalMax);
            _nextAmbientAt = Time.time + UnityEngine.Random.Range(AmbientIntervalMin, AmbientIntervalMax);
        }

        /// <summary>
        /// Event in the high 32 bits and the token's raw bits in the low 32, so a negative token
        /// cannot spill into the event half: event 3 with token -1 gives 0x00000003FFFFFFFF.
        /// </summary>
        private static long ComposeTransitionKey(BlacksiteVoiceEvent voiceEvent, int transitionToken)
        {
            return ((long)(int)voiceEvent << 32) | (uint)transitionToken;
        }

        /// <summary>
        /// The id is the lowercased clip name alone; the event does not enter it, so identical
        /// names under different events share one recency entry. Null yields the empty id, which
        /// RememberClip ignores.
        /// </summary>
        private static string BuildClipId(BlacksiteVoiceEvent voiceEvent, AudioClip clip)
        {
            return clip == null ? string.Empty : clip.name.ToLowerInvariant();
        }

        /// <summary>
        /// Walks to the queue's tail, its newest entry; yields empty for an empty queue.
        /// </summary>
        private static string LastQueuedValue(Queue<string> values)
        {
            string result = string.Empty;
            foreach (string value in values)
            {
                result = value;
            }
            return result;
        }

        /// <summary>
        /// Settings of one request; Response marks an automatic reply, ExcludedSpeaker is the
        /// soldier it answers, and Aboard goes to the squad when collecting eligible speakers.
        /// </summary>
        private sealed class PendingVoice
        {
            internal BlacksiteVoiceEvent Event;
            internal BlacksiteSoldierAI PreferredSpeaker;
            internal bool Critical;
            internal bool Ambient;
            internal bool Transition;
            internal long TransitionKey;
            internal float Volume;
            internal float ExpiresAt;
            internal BlacksiteSoldierAI ExcludedSpeaker;
            internal bool Response;
            internal bool Aboard;
        }
    }
}
