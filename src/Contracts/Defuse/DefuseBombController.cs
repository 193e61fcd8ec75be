/*
 * Runs one networked defuse bomb. The server holds the archetype, code, cut-wire bitmask, phase
 * and diagnostic flag in network variables, checks every wire cut and code entry sent by clients,
 * and fails the device on a wrong wire or when the contract deadline expires. Each peer redraws
 * the case markings, wire pieces and keypad text whenever those variables change. Each peer also
 * builds its own keypad entry, beeps faster as the deadline nears, and hides the bomb when an
 * explosion RPC arrives. Wire cuts must complete before the keypad accepts a code, and failure
 * ends with a server despawn.
 */
using System;
using System.Collections;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Facility.Stash;

namespace TelviVia.Contracts.Defuse
{
    /// <summary>
    /// Server-authoritative state for a live mission bomb. Players cut the archetype's
    /// wires in an accepted order, then enter the code on the keypad.
    /// A wrong wire fails the device immediately.
    /// </summary>
    public class DefuseBombController : NetworkBehaviour, ICompanyStashKeypadClient
    {
        /// <summary>
        /// Phase values stored in _state. Armed and WireSolved count as live, while Defused and
        /// Failed are terminal and only FailServer or a correct code moves into them.
        /// </summary>
        private const int StateArmed = 0;
        private const int StateWireSolved = 1;
        private const int StateDefused = 2;
        private const int StateFailed = 3;
        /// <summary>
        /// File name that ResolveBombBeepPath looks for in each candidate folder.
        /// </summary>
        private const string BombBeepFileName = "sampleartist-single-keypad-beep-433456.mp3";
        /// <summary>
        /// How long a temporary keypad message stays before UpdateKeypadStatusTimeout repaints the
        /// state-based display.
        /// </summary>
        private const float KeypadStatusHoldSeconds = 1.15f;
        private const float BeepMaxDistanceMeters = 75f;

        /// <summary>
        /// Server-written state replicated to every client. -1 marks an archetype or code not yet
        /// set by ConfigureServer.
        /// </summary>
        private readonly NetworkVariable<int> _archetypeIndex = new NetworkVariable<int>(-1);
        private readonly NetworkVariable<int> _code = new NetworkVariable<int>(-1);
        /// <summary>
        /// Bit n set means wire slot n has been cut, so slot 2 sets 0b00100.
        /// </summary>
        private readonly NetworkVariable<int> _cutMask = new NetworkVariable<int>(0);
        private readonly NetworkVariable<int> _state = new NetworkVariable<int>(StateArmed);
        private readonly NetworkVariable<bool> _diagnosticIdentified = new NetworkVariable<bool>(false);

        /// <summary>
        /// Digits typed on this peer only. They never leave the client until a full code is
        /// submitted.
        /// </summary>
        private int _localKeypadValue;
        private int _localKeypadDigitCount;
        private Transform[] _visualTransforms;
        private DefuseInteractor _interactor;
        private CompanyStashKeypadInteractor _keypad;
        private bool _wiredInteractor;
        private AudioSource _audioSource;
        private ContractAudioPropagation _audioPropagation;
        private AudioClip _beepClip;
        private AudioClip _fallbackBeepClip;
        private bool _beepLoadStarted;
        private bool _beepLoadFailed;
        /// <summary>
        /// Time.time at which a held keypad message expires. 0 means nothing is held.
        /// </summary>
        private float _keypadStatusUntil;
        private bool _explosionCleanupStarted;
        /// <summary>
        /// int.MinValue sentinels make the first unforced RefreshVisuals always redraw, because no
        /// real index, mask or state equals them.
        /// </summary>
        private int _lastVisualArchetype = int.MinValue;
        private int _lastVisualCutMask = int.MinValue;
        private int _lastVisualState = int.MinValue;
        /// <summary>
        /// Next local beep time. -1 means not scheduled, so the next live Update schedules a beep
        /// one interval ahead instead of beeping at once.
        /// </summary>
        private float _nextBeepAt = -1f;

        internal bool DiagnosticIdentified => _diagnosticIdentified.Value;

        [ServerRpc(RequireOwnership = false)]
        public void IdentifyDiagnosticServerRpc(int archetypeIndex, ServerRpcParams rpcParams = default)
        {
            if (!IsServer)
                return;
            PlayerControllerB player = FindPlayer(rpcParams.Receive.SenderClientId);
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                return;
            if (!IsLive || archetypeIndex != _archetypeIndex.Value)
                return;
            _diagnosticIdentified.Value = true;
        }

        public int ArchetypeIndex => _archetypeIndex.Value;
        public int AssignedCode => _code.Value;
        public int CutMask => _cutMask.Value;
        /// <summary>
        /// True for WireSolved (1) and Defused (2), false for Armed (0) and Failed (3), which is
        /// the only phase above 1 that is excluded.
        /// </summary>
        public bool WirePhaseComplete => _state.Value >= StateWireSolved && _state.Value != StateFailed;
        public bool IsDefused => _state.Value == StateDefused;
        public bool IsFailed => _state.Value == StateFailed;
        public bool IsLive => _state.Value == StateArmed || _state.Value == StateWireSolved;

        internal bool HasLocalKeypadInput => _localKeypadDigitCount > 0;

        private DefuseArchetype Archetype => DefuseRules.GetArchetype(_archetypeIndex.Value);

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Registers with the contract first, then hooks the three int variables so every
            // client redraws when the server changes them. The forced refresh paints the current
            // replicated values on late joiners.
            DefuseContract.RegisterBomb(this);
            _archetypeIndex.OnValueChanged += HandleNetworkVisualChanged;
            _cutMask.OnValueChanged += HandleNetworkVisualChanged;
            _state.OnValueChanged += HandleNetworkVisualChanged;
            RefreshVisuals(force: true);
        }

        public override void OnNetworkDespawn()
        {
            // Unhooks in the reverse order of spawn so no callbacks reach a despawned bomb.
            _archetypeIndex.OnValueChanged -= HandleNetworkVisualChanged;
            _cutMask.OnValueChanged -= HandleNetworkVisualChanged;
            _state.OnValueChanged -= HandleNetworkVisualChanged;
            DefuseContract.UnregisterBomb(this);
            base.OnNetworkDespawn();
        }

        private void Update()
        {
            // The interactor and keypad are wired first so the timeout repaint and beep logic
            // below have a keypad to write to.
            EnsureInteractor();
            UpdateKeypadStatusTimeout();
            UpdateTimerAndBeep();
            EnsureBombAudio();
            _audioPropagation?.Tick();
        }

        /// <summary>
        /// Server-only setup from a profile. The archetype index is clamped into the table and the
        /// code into 0..9999, so a profile index of 99 with 6 archetypes becomes 5. Mask, phase and
        /// diagnostic flag are reset so a reused bomb starts armed.
        /// </summary>
        internal void ConfigureServer(DefuseProfile profile)
        {
            if (!IsServer)
                return;

            _archetypeIndex.Value = Mathf.Clamp(profile.ArchetypeIndex, 0, DefuseRules.Archetypes.Length - 1);
            _code.Value = Mathf.Clamp(profile.Code, 0, 9999);
            _cutMask.Value = 0;
            _state.Value = StateArmed;
            _diagnosticIdentified.Value = false;
            _nextBeepAt = -1f;
            RefreshVisuals(force: true);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Defuse] Bomb configured as {DefuseRules.FormatArchetypeBrief(Archetype)} code={_code.Value:D4}.");
        }

        /// <summary>
        /// Paints an archetype directly onto this object without touching network variables, the
        /// keypad or the visual cache. The wires show uncut and the phase as armed.
        /// </summary>
        internal void ConfigurePlacementPreview(int archetypeIndex)
        {
            DefuseArchetype archetype = DefuseRules.GetArchetype(archetypeIndex);
            ConfigureMarking(archetype);
            ConfigureDisplay(archetype, StateArmed);
            ConfigureWires(archetype, cutMask: 0);
        }

        /// <summary>
        /// Predicts the keypad result on the client from the replicated code for immediate
        /// feedback. The server still decides through SubmitCodeServerRpc. An already defused
        /// device reports success.
        /// </summary>
        public bool TrySubmitCodeLocally(int code, out string statusText)
        {
            if (IsFailed)
            {
                statusText = "DEVICE LOST";
                return false;
            }
            if (IsDefused)
            {
                statusText = "ALREADY SAFE";
                return true;
            }
            if (!WirePhaseComplete)
            {
                statusText = "CUT WIRES FIRST";
                return false;
            }
            if (_code.Value == code)
            {
                statusText = "DEFUSED";
                return true;
            }

            statusText = "DENIED";
            return false;
        }

        [ServerRpc(RequireOwnership = false)]
        public void SubmitCodeServerRpc(int code, ServerRpcParams rpcParams = default)
        {
            if (!IsServer)
                return;
            if (IsFailed || IsDefused || !WirePhaseComplete)
                return;
            if (!IsPlayerCloseEnough(rpcParams.Receive.SenderClientId))
            {
                ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts.Defuse] Rejected keypad submit from distant sender.");
                return;
            }

            PlayerControllerB responder = FindPlayer(rpcParams.Receive.SenderClientId);
            bool correct = _code.Value == code;
            MoonContractRoundStats.RecordDefuseCodeSubmitted(responder, correct);
            if (!correct)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Defuse] Incorrect keypad code submitted ({code:D4}).");
                return;
            }

            // The progression event goes out before the phase change. The contract is then told,
            // and clients get the status that shows SAFE on their keypads.
            PublishCorrectCodeClientRpc(rpcParams.Receive.SenderClientId, NetworkObjectId);
            _state.Value = StateDefused;
            DefuseContract.NotifyDefused(this);
            NotifyStatusClientRpc("DEFUSE COMPLETE");
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestCutWireServerRpc(int wireSlot, ServerRpcParams rpcParams = default)
        {
            if (!IsServer)
                return;
            if (_state.Value != StateArmed)
                return;
            if (!IsPlayerCloseEnough(rpcParams.Receive.SenderClientId))
            {
                ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts.Defuse] Rejected wire cut from distant sender.");
                return;
            }

            DefuseArchetype archetype = Archetype;
            PlayerControllerB responder = FindPlayer(rpcParams.Receive.SenderClientId);
            bool accepted = DefuseRules.IsWireCutAccepted(
                archetype,
                _cutMask.Value,
                wireSlot,
                out bool removesLastOffWire,
                out string failureReason);
            MoonContractRoundStats.RecordDefuseWireCut(responder, accepted, wireSlot);
            if (!accepted)
            {
                // Reasons use 1-based slot numbers, so slot index 0 is reported as wire 1.
                FailServer($"wrong wire slot {wireSlot + 1}: {failureReason}");
                return;
            }

            PublishCorrectWireClientRpc(
                rpcParams.Receive.SenderClientId,
                NetworkObjectId,
                wireSlot);
            // The bit is set only after acceptance. removesLastOffWire means this cut completes
            // the sequence, which unlocks the keypad phase.
            _cutMask.Value |= 1 << wireSlot;
            if (removesLastOffWire)
            {
                _state.Value = StateWireSolved;
                NotifyStatusClientRpc("WIRE SEQUENCE ACCEPTED");
                return;
            }

            NotifyStatusClientRpc($"WIRE {wireSlot + 1} CUT");
        }

        [ClientRpc]
        private void PublishCorrectWireClientRpc(ulong playerClientId, ulong bombNetworkId, int wireSlot)
        {
            ContractProgressionEvents.PublishDefuseCorrectWire(
                playerClientId,
                bombNetworkId,
                wireSlot);
        }

        [ClientRpc]
        private void PublishCorrectCodeClientRpc(ulong playerClientId, ulong bombNetworkId)
        {
            ContractProgressionEvents.PublishDefuseCorrectCode(playerClientId, bombNetworkId);
        }

        internal bool IsWireSlotInteractable(int wireSlot)
        {
            if (_state.Value != StateArmed)
                return false;
            if (IsFailed || IsDefused)
                return false;
            DefuseArchetype archetype = Archetype;
            if (archetype == null || wireSlot < 0 || wireSlot >= archetype.WireCount)
                return false;
            return (_cutMask.Value & (1 << wireSlot)) == 0;
        }

        internal string GetWireInteractionTip(int wireSlot)
        {
            DefuseArchetype archetype = Archetype;
            if (archetype == null || wireSlot < 0 || wireSlot >= archetype.WireCount)
                return "Cut wire : [LMB]";

            DefuseWireColor wireColor = archetype.Wires[wireSlot];
            return $"Cut {DefuseRules.GetWireName(wireColor)} wire : [LMB]";
        }

        internal string GetWireDisabledTip(int wireSlot)
        {
            if (IsFailed)
                return "[ Device failed ]";
            if (IsDefused)
                return "[ Device safe ]";
            if (WirePhaseComplete)
                return "[ Wires accepted ]";

            DefuseArchetype archetype = Archetype;
            if (archetype == null || wireSlot < 0 || wireSlot >= archetype.WireCount)
                return "[ Wire absent ]";
            if ((_cutMask.Value & (1 << wireSlot)) == 0)
                return "[ Wire unavailable ]";
            return "[ Wire cut ]";
        }

        /// <summary>
        /// Explicit interface members forward the shared keypad component's queries to the internal
        /// methods below.
        /// </summary>
        bool ICompanyStashKeypadClient.IsKeypadInteractable()
        {
            return IsKeypadButtonInteractable();
        }

        bool ICompanyStashKeypadClient.HasLocalKeypadInput => HasLocalKeypadInput;

        string ICompanyStashKeypadClient.GetKeypadButtonTip(int button)
        {
            return GetKeypadButtonTip(button);
        }

        string ICompanyStashKeypadClient.GetKeypadDisabledTip()
        {
            return GetKeypadDisabledTip();
        }

        void ICompanyStashKeypadClient.PressKeypadButtonLocally(int button, PlayerControllerB player)
        {
            PressSharedKeypadButtonLocally(button, player);
        }

        string ICompanyStashKeypadClient.GetKeypadLockedDisplayText()
        {
            return GetKeypadLockedDisplayText();
        }

        CompanyStashKeypadDisplayState ICompanyStashKeypadClient.GetKeypadLockedDisplayState()
        {
            return GetKeypadLockedDisplayState();
        }

        /// <summary>
        /// Both fallbacks are refused, so the shared keypad draws neither generic text nor
        /// substitute button cubes for this bomb.
        /// </summary>
        bool ICompanyStashKeypadClient.AllowsFallbackDisplayText => false;
        bool ICompanyStashKeypadClient.AllowsFallbackButtonVisuals => false;
        string ICompanyStashKeypadClient.MissingButtonVisualsWarning =>
            "[MoonContracts.Defuse] Defuse bomb has no physical keypad button transforms; skipping fallback cube keypad visuals.";

        internal bool IsKeypadButtonInteractable()
        {
            if (_state.Value != StateWireSolved) return false;
            return !IsFailed && !IsDefused;
        }

        internal string GetKeypadButtonTip(int button)
        {
            // -1 and -2 are the non-digit buttons and both get the Enter tip. Any other value is
            // clamped to a digit, so 12 shows as [9].
            if (button == -1 || button == -2)
                return "Press [Enter]";
            return $"Press [{Mathf.Clamp(button, 0, 9)}]";
        }

        internal string GetKeypadDisabledTip()
        {
            if (IsFailed)
                return "[ Device failed ]";
            if (IsDefused)
                return "[ Device safe ]";
            if (!WirePhaseComplete)
                return "[ Cut wires first ]";
            return "[ Keypad locked ]";
        }

        internal string GetKeypadLockedDisplayText()
        {
            if (IsFailed)
                return "ERROR";
            if (IsDefused)
                return "SAFE";

            return "LOCKED";
        }

        internal CompanyStashKeypadDisplayState GetKeypadLockedDisplayState()
        {
            return IsDefused ? CompanyStashKeypadDisplayState.Success : CompanyStashKeypadDisplayState.Failed;
        }

        /// <summary>
        /// The pressing player is not used, so input from any player is handled the same way.
        /// </summary>
        internal void PressSharedKeypadButtonLocally(int button, PlayerControllerB player)
        {
            PressKeypadButtonLocally(button);
        }

        internal void PressKeypadButtonLocally(int button)
        {
            if (IsFailed)
            {
                ResetLocalKeypadEntry();
                ShowKeypadStatus("ERROR", DefuseKeypadDisplayState.Failed, KeypadStatusHoldSeconds);
                return;
            }
            if (IsDefused)
            {
                ResetLocalKeypadEntry();
                ShowKeypadStatus("SAFE", DefuseKeypadDisplayState.Success, KeypadStatusHoldSeconds);
                return;
            }
            if (!WirePhaseComplete)
            {
                ResetLocalKeypadEntry();
                ShowKeypadStatus("WIRES", DefuseKeypadDisplayState.Warning, KeypadStatusHoldSeconds);
                return;
            }

            // -1 clears the entry and shows empty slots. -2 submits whatever has been typed.
            if (button == -1)
            {
                ResetLocalKeypadEntry();
                ShowKeypadStatus(FormatLocalKeypadEntry(), DefuseKeypadDisplayState.Normal, 0f);
                return;
            }
            if (button == -1 || button == -2)
            {
                SubmitLocalKeypadEntry();
                return;
            }

            // Each digit shifts the value one decimal place: typing 0, 4, 2 gives 42 with a count
            // of 3. Reaching CodeDigits submits automatically, and a leftover full entry is
            // cleared before a new digit starts.
            int digit = Mathf.Clamp(button, 0, 9);
            if (_localKeypadDigitCount >= DefuseRules.CodeDigits)
                ResetLocalKeypadEntry();
            _localKeypadValue = (_localKeypadValue * 10) + digit;
            _localKeypadDigitCount++;
            if (_localKeypadDigitCount >= DefuseRules.CodeDigits)
            {
                SubmitLocalKeypadEntry();
                return;
            }

            ShowKeypadStatus(FormatLocalKeypadEntry(), DefuseKeypadDisplayState.Normal, 0f);
        }

        internal string GetLocalInteractionHint()
        {
            if (IsFailed)
                return "Device failed";
            if (IsDefused)
                return "Device safe";
            if (!WirePhaseComplete)
                return "Hold [E] on a wire";
            return "Press the keypad buttons";
        }

        private void SubmitLocalKeypadEntry()
        {
            if (_localKeypadDigitCount < DefuseRules.CodeDigits)
            {
                ShowKeypadStatus($"NEED {4 - _localKeypadDigitCount}", DefuseKeypadDisplayState.Warning, KeypadStatusHoldSeconds);
                return;
            }

            int submittedCode = _localKeypadValue;
            // The local prediction sets the flashed text and colour while the same code goes to
            // the server. The entry is then cleared whatever the outcome.
            bool executed = TrySubmitCodeLocally(submittedCode, out string statusText);
            SubmitCodeServerRpc(submittedCode);
            ShowKeypadStatus(
                string.IsNullOrWhiteSpace(statusText) ? (executed ? "DEFUSED" : "DENIED") : statusText,
                executed ? DefuseKeypadDisplayState.Success : DefuseKeypadDisplayState.Failed,
                KeypadStatusHoldSeconds);
            ResetLocalKeypadEntry();
        }

        private void ResetLocalKeypadEntry()
        {
            _localKeypadValue = 0;
            _localKeypadDigitCount = 0;
        }

        private string FormatLocalKeypadEntry()
        {
            string value = _localKeypadValue.ToString("D" + Mathf.Max(1, _localKeypadDigitCount));
            if (value.Length > _localKeypadDigitCount)
                value = value.Substring(value.Length - _localKeypadDigitCount);
            var sequenceSlots = new[] { '_', '_', '_', '_' };
            int filledSlots = Mathf.Min(_localKeypadDigitCount, sequenceSlots.Length);
            for (int index = 0; index < filledSlots; index++)
                sequenceSlots[index] = value[index];

            return
                $"{sequenceSlots[0]} {sequenceSlots[1]} {sequenceSlots[2]} {sequenceSlots[3]}";
        }

        private void ShowKeypadStatus(string message, DefuseKeypadDisplayState displayState, float holdSeconds)
        {
            EnsureInteractor();
            _keypad?.SetDisplayText(message ?? string.Empty, MapKeypadDisplayState(displayState));
            _keypadStatusUntil = holdSeconds > 0f ? Time.time + holdSeconds : 0f;
        }

        private void UpdateKeypadStatusTimeout()
        {
            // Does nothing while no message is held or the hold is still running. Once it expires,
            // the state-based display is restored.
            if (_keypadStatusUntil <= 0f || Time.time < _keypadStatusUntil)
                return;

            _keypadStatusUntil = 0f;
            ApplyGlobalKeypadDisplay();
        }

        private void EnsureInteractor()
        {
            if (_wiredInteractor &&
                _interactor != null &&
                _keypad != null)
            {
                return;
            }

            if (_interactor == null)
            {
                // Searches the bomb itself first, then children including inactive ones.
                _interactor = GetComponent<DefuseInteractor>()
                              ?? GetComponentInChildren<DefuseInteractor>(true);
            }

            if (_interactor == null)
                return;

            _interactor.Bomb = this;
            // The configured interact distance overrides the component's radius when balance
            // settings exist. Otherwise the existing radius is kept.
            _interactor.InteractRadius = ContractsBootstrap.DefuseBalance?.GetEffective().InteractDistanceMeters
                                         ?? _interactor.InteractRadius;
            _interactor.EnsureBuilt();

            if (_keypad == null)
                _keypad = GetComponentInChildren<CompanyStashKeypadInteractor>(true);
            if (_keypad == null)
            {
                // A keypad component is created only when none exists, placed on the keypad host
                // found in the hierarchy or on the bomb root.
                Transform keypadHost = FindSharedKeypadHost() ?? transform;
                _keypad = keypadHost.gameObject.AddComponent<CompanyStashKeypadInteractor>();
            }
            _keypad.EnsureBuilt();
            _wiredInteractor = true;
        }

        private void ApplyGlobalKeypadDisplay()
        {
            // While a temporary message is held, the state display is not drawn, so a refresh
            // during the hold does not overwrite it. The timeout repaints afterwards.
            if (_keypadStatusUntil > Time.time)
                return;

            EnsureInteractor();
            if (_interactor == null)
                return;

            switch (_state.Value)
            {
                case StateFailed:
                    _keypad?.SetDisplayText("ERROR", CompanyStashKeypadDisplayState.Failed);
                    break;
                case StateDefused:
                    _keypad?.SetDisplayText("SAFE", CompanyStashKeypadDisplayState.Success);
                    break;
                // During the code phase the keypad shows the local entry slots. The default branch
                // covers the armed phase, showing the archetype's display name or "ARMED" when no
                // archetype is known.
                case StateWireSolved:
                    _keypad?.SetDisplayText(
                        FormatLocalKeypadEntry(),
                        CompanyStashKeypadDisplayState.Normal);
                    break;
                default:
                    DefuseArchetype archetype = Archetype;
                    string descriptor = archetype != null ? DefuseRules.GetDisplayName(archetype.DisplayState) : "ARMED";
                    _keypad?.SetDisplayText(
                        descriptor,
                        CompanyStashKeypadDisplayState.Normal);
                    break;
            }
        }

        private static CompanyStashKeypadDisplayState MapKeypadDisplayState(DefuseKeypadDisplayState displayState)
        {
            // The shared keypad has no warning style, so warnings are drawn the same as failures.
            switch (displayState)
            {
                case DefuseKeypadDisplayState.Success:
                    return CompanyStashKeypadDisplayState.Success;
                case DefuseKeypadDisplayState.Warning:
                case DefuseKeypadDisplayState.Failed:
                    return CompanyStashKeypadDisplayState.Failed;
                default:
                    return CompanyStashKeypadDisplayState.Normal;
            }
        }

        private void UpdateTimerAndBeep()
        {
            if (!IsLive)
            {
                _nextBeepAt = -1f;
                return;
            }

            int remainingSeconds = DefuseContract.GetDeadlineRemainingSeconds();
            // Only the server fails the bomb on deadline expiry. Clients keep beeping until the
            // replicated Failed state reaches them.
            if (IsServer && DefuseContract.IsDeadlineExpired())
            {
                FailServer("deadline expired");
                return;
            }

            // The interval is read at scheduling time, so a bomb with 400 s left waits 30 s even
            // if a faster band begins during that wait.
            float beepInterval = GetBeepInterval(remainingSeconds);
            if (_nextBeepAt < 0f)
            {
                _nextBeepAt = Time.time + beepInterval;
                return;
            }
            if (Time.time < _nextBeepAt)
                return;

            PlayBombBeep(remainingSeconds);
            _nextBeepAt = Time.time + beepInterval;
        }

        private void EnsureBombAudio()
        {
            // Audio is set up once: a child AudioSource is reused or one is added, then given the
            // facility propagation profile that Update ticks.
            if (_audioSource == null)
            {
                _audioSource = GetComponentInChildren<AudioSource>(true);
                if (_audioSource == null)
                    _audioSource = gameObject.AddComponent<AudioSource>();
                _audioSource.playOnAwake = false;
                _audioSource.volume = 0.95f;
                _audioPropagation = ContractSpatialAudio.ApplyFacilityCarryProfile(
                    _audioSource,
                    BeepMaxDistanceMeters,
                    2.5f,
                    20f,
                    115);
            }

            // The started and failed flags keep the coroutine from launching again every frame. A
            // failed load is not retried.
            if (!_beepLoadStarted && !_beepLoadFailed && _beepClip == null)
                StartCoroutine(LoadBombBeepClip());
        }

        private IEnumerator LoadBombBeepClip()
        {
            // Set before any yield so a second EnsureBombAudio call in the same frame cannot start
            // another load.
            _beepLoadStarted = true;
            string path = ResolveBombBeepPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                _beepLoadFailed = true;
                yield break;
            }

            // The file path becomes a file URI via Uri.AbsoluteUri so UnityWebRequest can read it
            // as MPEG audio. The using block disposes the request on every exit path.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    _beepLoadFailed = true;
                    ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Defuse] Failed loading bomb beep audio '{path}': {request.error}");
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    _beepLoadFailed = true;
                    ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Defuse] Bomb beep audio decoded null: {path}");
                    yield break;
                }

                // The clip is kept only after a successful decode. Until then, PlayBombBeep uses
                // the generated fallback.
                clip.name = "LGU_DefuseBombBeep";
                _beepClip = clip;
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Defuse] Loaded bomb beep audio from '{path}'.");
            }
        }

        private static string ResolveBombBeepPath()
        {
            string assemblyDir = Path.GetDirectoryName(typeof(ContractsBootstrap).Assembly.Location) ?? string.Empty;
            string[] candidates =
            {
                Path.Combine(assemblyDir, "ContractAudio", "Defuse", BombBeepFileName),
                Path.Combine(BepInEx.Paths.PluginPath, "zenririx-TelviVia", "ContractAudio", "Defuse", BombBeepFileName),
                Path.Combine(BepInEx.Paths.PluginPath, "zenririx-ZENRIRIXUpgrades", "ContractAudio", "Defuse", BombBeepFileName),
                Path.Combine(BepInEx.Paths.PluginPath, "ContractAudio", "Defuse", BombBeepFileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContractAudio", "Defuse", BombBeepFileName)
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                    return candidates[i];
            }
            return null;
        }

        private void PlayBombBeep(int remainingSeconds)
        {
            EnsureBombAudio();
            if (_audioSource == null)
                return;
            // Any missing loaded clip leads to the generated fallback, whether the load failed or
            // is still pending, so a beep always has a clip.
            AudioClip clip = _beepClip ?? (_beepLoadFailed ? GetFallbackBeepClip() : null);
            if (clip == null)
                clip = GetFallbackBeepClip();
            // Pitch rises as time runs out: 45 s left plays at 1.22 and 5 s left at 1.48.
            _audioSource.pitch = GetBeepPitch(remainingSeconds);
            _audioSource.PlayOneShot(clip, 0.9f);
        }

        private AudioClip GetFallbackBeepClip()
        {
            if (_fallbackBeepClip != null)
                return _fallbackBeepClip;

            const int frequency = 24000;
            int sampleCount = Mathf.RoundToInt(frequency * 0.14f);
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / frequency;
                float envelope = Mathf.Clamp01(1f - ((float)i / sampleCount));
                samples[i] = Mathf.Sin(2f * Mathf.PI * 1160f * t) * envelope * 0.45f;
            }

            _fallbackBeepClip = AudioClip.Create("LGU_DefuseBombBeepFallback", sampleCount, 1, frequency, false);
            _fallbackBeepClip.SetData(samples, 0);
            return _fallbackBeepClip;
        }

        private static float GetBeepInterval(int remainingSeconds)
        {
            if (remainingSeconds > 600)
                return 45f;
            if (remainingSeconds > 300)
                return 30f;
            if (remainingSeconds > 120)
                return 15f;
            if (remainingSeconds > 60)
                return 8f;
            if (remainingSeconds > 30)
                return 4f;
            if (remainingSeconds > 10)
                return 2f;
            return 1f;
        }

        private static float GetBeepPitch(int remainingSeconds)
        {
            if (remainingSeconds > 300)
                return 1f;
            if (remainingSeconds > 60) return 1.12f;
            if (remainingSeconds > 30) return 1.22f;
            if (remainingSeconds > 10) return 1.34f;
            return 1.48f;
        }

        private static PlayerControllerB FindPlayer(ulong senderClientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
                return null;

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.actualClientId == senderClientId)
                    return player;
            }
            return null;
        }

        private bool IsPlayerCloseEnough(ulong senderClientId)
        {
            PlayerControllerB player = FindPlayer(senderClientId);
            if (player == null)
                return false;

            float interact = ContractsBootstrap.DefuseBalance?.GetEffective().InteractDistanceMeters ?? 2.8f;
            float maxDistance = interact + 0.75f;
            return Vector3.Distance(player.transform.position, transform.position) <= maxDistance;
        }

        private void FailServer(string reason)
        {
            if (!IsServer || _state.Value == StateFailed || _state.Value == StateDefused)
                return;

            _state.Value = StateFailed;
            DefuseContract.NotifyFailed(this, reason);
            if (!FacilityMeltdownCompat.TryStartMeltdown())
            {
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Defuse] FacilityMeltdown unavailable; detonating without the meltdown sequence.");
            }
            NotifyExplosionClientRpc(transform.position);
            StartCoroutine(DespawnAfterExplosionServer());
        }

        [ClientRpc]
        private void NotifyStatusClientRpc(string message)
        {
            RefreshVisuals(force: true);
            if (string.Equals(message, "DEFUSE COMPLETE", StringComparison.OrdinalIgnoreCase))
            {
                ShowKeypadStatus("SAFE", DefuseKeypadDisplayState.Success, KeypadStatusHoldSeconds);
            }
            else if (string.Equals(message, "WIRE SEQUENCE ACCEPTED", StringComparison.OrdinalIgnoreCase))
            {
                ShowKeypadStatus(FormatLocalKeypadEntry(), DefuseKeypadDisplayState.Normal, 0f);
            }
        }

        [ClientRpc]
        private void NotifyExplosionClientRpc(Vector3 position)
        {
            float detonationRadius = ContractsBootstrap.DefuseBalance?.GetEffective().ExplosionRadiusMeters
                                     ?? 8f;
            DefuseDetonation.Play(position, detonationRadius, (int)NetworkObjectId);
            HideAfterExplosionLocal();
        }

        /// <summary>
        /// Shared handler for all three int variables. The arguments are ignored and the current
        /// values are reread.
        /// </summary>
        private void HandleNetworkVisualChanged(int previous, int current)
        {
            RefreshVisuals(force: false);
        }

        private void RefreshVisuals(bool force)
        {
            int archetypeIndex = _archetypeIndex.Value;
            int cutMask = _cutMask.Value;
            int state = _state.Value;
            if (!force && archetypeIndex == _lastVisualArchetype && cutMask == _lastVisualCutMask && state == _lastVisualState)
                return;

            _lastVisualArchetype = archetypeIndex;
            _lastVisualCutMask = cutMask;
            _lastVisualState = state;

            DefuseArchetype archetype = Archetype;
            ConfigureMarking(archetype);
            ConfigureDisplay(archetype, state);
            ConfigureWires(archetype, cutMask);
            ApplyGlobalKeypadDisplay();
        }

        private void ConfigureMarking(DefuseArchetype archetype)
        {
            string active = archetype != null
                ? $"DD_Marking_{DefuseRules.GetFamilyName(archetype.Family).Replace("-", "_")}"
                : "DD_Marking_KILO";

            Transform[] transforms = GetVisualTransforms();
            int markingMeshSeen = 0;
            int markingMeshActivated = 0;
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform current = transforms[i];
                if (current == null || !current.name.StartsWith("DD_Marking_", StringComparison.OrdinalIgnoreCase))
                    continue;

                markingMeshSeen++;
                bool shouldBeActive = current.name.StartsWith(active, StringComparison.OrdinalIgnoreCase);
                if (shouldBeActive) markingMeshActivated++;
                current.gameObject.SetActive(shouldBeActive);
            }

            // A warning is logged when no marking child exists or none matched, and the authored
            // sticker is then left as it is.
            if (markingMeshSeen == 0 || markingMeshActivated == 0)
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Defuse] Marking swap matched nothing: wanted '{active}', " +
                    $"found {markingMeshSeen} DD_Marking_* child(ren), activated {markingMeshActivated}. " +
                    "The case will keep its authored sticker.");
            else if (ContractsBootstrap.DefuseBalance?.DebugLogging == true)
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Defuse] Marking set to '{active}' " +
                    $"({markingMeshActivated}/{markingMeshSeen} marking meshes active).");
        }

        private void ConfigureDisplay(DefuseArchetype archetype, int state)
        {
            Transform[] transforms = GetVisualTransforms();
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform current = transforms[i];
                if (current == null)
                    continue;

                string name = current.name ?? string.Empty;
                bool isDisplayState = name.StartsWith("DD_DisplayState_", StringComparison.OrdinalIgnoreCase);
                bool isDisplayOverlay = string.Equals(name, "DD_DisplayOverlay_Glass", StringComparison.OrdinalIgnoreCase);
                if (isDisplayState || isDisplayOverlay)
                    current.gameObject.SetActive(false);
            }
        }

        private IEnumerator DespawnAfterExplosionServer()
        {
            if (_explosionCleanupStarted)
                yield break;

            _explosionCleanupStarted = true;
            yield return new WaitForSeconds(0.25f);

            NetworkObject networkObject = NetworkObject;
            if (networkObject != null && networkObject.IsSpawned)
            {
                networkObject.Despawn(true);
                yield break;
            }

            Destroy(gameObject);
        }

        private void HideAfterExplosionLocal()
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                    renderers[i].enabled = false;
            }

            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                    colliders[i].enabled = false;
            }

            InteractTrigger[] triggers = GetComponentsInChildren<InteractTrigger>(true);
            for (int i = 0; i < triggers.Length; i++)
            {
                if (triggers[i] == null)
                    continue;
                triggers[i].interactable = false;
                triggers[i].enabled = false;
            }
        }

        private Transform FindSharedKeypadHost()
        {
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            Transform fallbackButtonHost = null;
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform current = transforms[i];
                if (current == null)
                    continue;

                string name = current.name ?? string.Empty;
                if (string.Equals(name, "Defuse Keypad", StringComparison.OrdinalIgnoreCase))
                    return current;
                if (string.Equals(name, "bttnEnter", StringComparison.OrdinalIgnoreCase))
                    fallbackButtonHost = current;
            }

            if (fallbackButtonHost == null)
                return null;

            Transform root = fallbackButtonHost;
            while (root.parent != null && root.parent != transform)
                root = root.parent;
            return root;
        }

        private void ConfigureWires(DefuseArchetype archetype, int cutMask)
        {
            int activeWireCount = archetype != null ? archetype.WireCount : 5;
            for (int slot = 0; slot < 5; slot++)
            {
                bool slotActive = slot < activeWireCount;
                bool cut = (cutMask & (1 << slot)) != 0;
                DefuseWireColor color = archetype != null && slot < archetype.Wires.Length
                    ? archetype.Wires[slot]
                    : (DefuseWireColor)Mathf.Clamp(slot, 0, 4);
                // Child names use 1-based, two-digit slot numbers, so slot index 0 matches
                // "DD_WireSlot_01_" and "_Socket_01".
                ConfigureWireSlot(slot + 1, slotActive, cut, DefuseRules.GetWireColor(color));
            }
        }

        private void ConfigureWireSlot(int slotNumber, bool slotActive, bool cut, Color color)
        {
            string wireNamePrefix = $"DD_WireSlot_{slotNumber:00}_";
            string socketSuffix = $"_Socket_{slotNumber:00}";
            Transform[] transforms = GetVisualTransforms();
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform current = transforms[i];
                if (current == null)
                    continue;

                string name = current.name;
                bool isWire = name.StartsWith(wireNamePrefix, StringComparison.OrdinalIgnoreCase);
                bool isContact = name.EndsWith(socketSuffix, StringComparison.OrdinalIgnoreCase);
                if (!isWire && !isContact)
                    continue;

                bool shouldBeActive = slotActive;
                if (isWire)
                {
                    if (name.IndexOf("Intact", StringComparison.OrdinalIgnoreCase) >= 0)
                        shouldBeActive = slotActive && !cut;
                    else if (name.IndexOf("CutA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("CutB", StringComparison.OrdinalIgnoreCase) >= 0)
                        shouldBeActive = slotActive && cut;
                }

                current.gameObject.SetActive(shouldBeActive);
                if (shouldBeActive && isWire)
                    TintRenderers(current.gameObject, color);
            }
        }

        /// <summary>
        /// Shader property IDs are resolved once and shared by all bombs.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");

        private Transform[] GetVisualTransforms()
        {
            if (_visualTransforms == null || _visualTransforms.Length == 0)
                _visualTransforms = GetComponentsInChildren<Transform>(true);
            return _visualTransforms;
        }

        private static void TintRenderers(GameObject root, Color color)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                    continue;

                renderer.GetPropertyBlock(block);
                block.SetColor(BaseColorId, color);
                block.SetColor(ColorId, color);
                block.SetColor(UnlitColorId, color);
                renderer.SetPropertyBlock(block);
            }
        }
    }
}
