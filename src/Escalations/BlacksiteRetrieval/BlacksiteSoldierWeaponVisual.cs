/*
 * Manages the hosted weapon model a soldier carries, which it gets through
 * BlacksiteUpgradesWeaponBridge. TryAttach creates the model under the rig's weapon root, poses it
 * from tuning values, moves the rig's muzzle anchor onto the model's barrel and loads the fire
 * clips. NextFireClip then cycles those clips, and PlayMuzzleFlash passes the flash to the bridge.
 * Destroy puts the muzzle anchor back and removes the model. TrySpawnDeathDropServer stands apart
 * from these: it spawns a networked weapon item near the soldier, loaded with up to 30 rounds.
 */
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteSoldierWeaponVisual
    {
        private readonly BlacksiteSoldierAI _soldier;
        private GameObject _model;
        private AudioClip[] _fireClips;
        private int _fireClipCursor;
        private Transform _muzzleAnchor;
        private Vector3 _originalMuzzleLocalPosition;
        private Quaternion _originalMuzzleLocalRotation;
        private bool _muzzleReseated;
        private bool _attachAttempted;
        private const int MaximumDroppedMagazine = 30;

        internal BlacksiteSoldierWeaponVisual(BlacksiteSoldierAI soldier)
        {
            _soldier = soldier;
        }

        internal bool HasModel => _model != null;
        /// <summary>
        /// True once an attempt is final: a model is attached, or the bridge has reported it can
        /// never work. A bridge that is only unavailable for now leaves this false, so a later call
        /// retries.
        /// </summary>
        internal bool IsSettled => _attachAttempted || _model != null;
        internal bool HasFireAudio => _model != null && _fireClips != null && _fireClips.Length != 0;
        internal GameObject Model => _model;

        internal void TryAttach(BlacksiteSoldierRigBinding rig)
        {
            // One model per instance. Destroy does not reset _attachAttempted, so after a
            // successful attach, later calls return here.
            if (_attachAttempted || _model != null) return;
            if (rig == null || !rig.IsValid || rig.WeaponRoot == null) return;

            bool available;
            using (new MoonContractTimingScope("Soldier.Equipment.AttachHostedWeapon.Availability"))
                available = BlacksiteUpgradesWeaponBridge.IsAvailable();
            if (!available)
            {
                // The attempt counts as done only when the bridge is permanently inert; otherwise
                // it stays open for a retry.
                _attachAttempted = BlacksiteUpgradesWeaponBridge.IsPermanentlyInert;
                return;
            }

            bool instantiated;
            GameObject model;
            using (new MoonContractTimingScope("Soldier.Equipment.AttachHostedWeapon.Instantiate"))
                instantiated = BlacksiteUpgradesWeaponBridge.TryInstantiateWorldModel(rig.WeaponRoot, out model);
            if (!instantiated || model == null)
            {
                _attachAttempted = BlacksiteUpgradesWeaponBridge.IsPermanentlyInert;
                return;
            }

            _attachAttempted = true;
            _model = model;
            var modelTransform = model.transform;
            modelTransform.localPosition = BlacksiteRetrievalTuning.HostedWeaponLocalPosition;
            modelTransform.localRotation = Quaternion.Euler(BlacksiteRetrievalTuning.HostedWeaponLocalEuler);
            // Forces unit scale relative to the weapon root.
            modelTransform.localScale = Vector3.one * 1f;

            using (new MoonContractTimingScope("Soldier.Equipment.AttachHostedWeapon.Muzzle"))
                ReseatMuzzle(rig, modelTransform);

            AudioClip[] clips;
            using (new MoonContractTimingScope("Soldier.Equipment.AttachHostedWeapon.FireClips"))
                BlacksiteUpgradesWeaponBridge.TryGetFireClips(out clips);
            using (new MoonContractTimingScope("Soldier.Equipment.AttachHostedWeapon.Normalize"))
                _fireClips = BlacksiteAudioPolicy.NormalizedHostedShots(clips);

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_soldier?.MemberIndex ?? -1} is carrying a hosted MX16A4"
                + (_muzzleReseated ? " with its muzzle seated on the model barrel." : "."));
        }

        private void ReseatMuzzle(BlacksiteSoldierRigBinding rig, Transform modelTransform)
        {
            Transform anchor = rig.Muzzle;
            if (anchor == null || anchor.parent == null) return;
            // Without barrel data from the bridge, the rig's muzzle anchor keeps its authored pose
            // and _muzzleReseated stays false.
            if (!BlacksiteUpgradesWeaponBridge.TryGetMuzzle(out Vector3 barrelOrigin, out Vector3 barrelForward))
                return;

            // The original local pose is saved before the move so Destroy can restore it.
            _muzzleAnchor = anchor;
            _originalMuzzleLocalPosition = anchor.localPosition;
            _originalMuzzleLocalRotation = anchor.localRotation;

            // Barrel origin and direction arrive in the model's local space and are converted to
            // world space, then into the anchor parent's space. A near-zero direction, with
            // squared length under 1e-6, falls back to the model's forward so LookRotation gets a
            // usable vector.
            Vector3 worldOrigin = modelTransform.TransformPoint(barrelOrigin);
            Vector3 worldForward = modelTransform.TransformDirection(barrelForward);
            if (worldForward.sqrMagnitude < 1e-6f) worldForward = modelTransform.forward;

            Transform parent = anchor.parent;
            anchor.localPosition = parent.InverseTransformPoint(worldOrigin);
            // The world rotation faces down the barrel with the model's up. Multiplying by the
            // inverse of the parent's world rotation turns it into a local rotation.
            anchor.localRotation = Quaternion.Inverse(parent.rotation) * Quaternion.LookRotation(worldForward.normalized, modelTransform.up);
            _muzzleReseated = true;
        }

        internal bool PlayMuzzleFlash(Vector3 worldForward)
        {
            if (_model == null) return false;
            return BlacksiteUpgradesWeaponBridge.PlayMuzzleFlash(_model, worldForward, 0.8f);
        }

        internal AudioClip NextFireClip()
        {
            if (!HasFireAudio) return null;
            // Round-robin: with 3 clips the cursor runs 0, 1, 2, 0, so each clip plays in turn.
            AudioClip clip = _fireClips[_fireClipCursor % _fireClips.Length];
            _fireClipCursor = (_fireClipCursor + 1) % _fireClips.Length;
            return clip;
        }

        internal void Destroy()
        {
            // The anchor is restored before the model is removed, so the rig's muzzle returns to
            // its authored pose.
            if (_muzzleReseated && _muzzleAnchor != null)
            {
                _muzzleAnchor.localPosition = _originalMuzzleLocalPosition;
                _muzzleAnchor.localRotation = _originalMuzzleLocalRotation;
            }
            _muzzleReseated = false;
            _muzzleAnchor = null;
            _fireClips = null;

            if (_model != null)
            {
                // UnityEngine.Object.Destroy takes effect after the current update loop, not
                // immediately.
                Object.Destroy(_model);
                _model = null;
            }
        }

        internal static bool TrySpawnDeathDropServer(BlacksiteSoldierAI soldier)
        {
            if (soldier == null) return false;
            // Returns false without logging when the bridge has no item prefab.
            if (!BlacksiteUpgradesWeaponBridge.TryGetItemPrefab(out GameObject itemPrefab)) return false;
            Transform propsContainer = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
            Vector3 dropPoint = BlacksiteDriveCarrier.ResolveReachableDropPoint(soldier.transform.position);
            // Keeps only the soldier's yaw so the item is placed level.
            Quaternion dropRotation = Quaternion.Euler(0f, soldier.transform.eulerAngles.y, 0f);
            GameObject instance = Object.Instantiate(itemPrefab, dropPoint, dropRotation, propsContainer);
            if (instance == null) return false;
            if (!instance.activeSelf)
            {
                instance.SetActive(true);
            }

            var networkObject = instance.GetComponent<Unity.Netcode.NetworkObject>();
            // Without a NetworkObject the item cannot be spawned for clients, so the local copy is
            // destroyed.
            if (networkObject == null)
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Blacksite] Hosted weapon prefab lacks a NetworkObject; the death drop was cancelled.");
                Object.Destroy(instance);
                return false;
            }

            var grabbable = instance.GetComponent<GrabbableObject>();
            if (grabbable != null)
            {
                // Clears the held and pocketed flags. It puts both the fall start and the target
                // at the drop point, in propsContainer space when that container exists, which
                // matches the parent set after spawning.
                grabbable.isHeld = false;
                grabbable.isHeldByEnemy = false;
                grabbable.isPocketed = false;
                grabbable.startFallingPosition = propsContainer != null ? propsContainer.InverseTransformPoint(dropPoint) : instance.transform.localPosition;
                grabbable.targetFloorPosition = grabbable.startFallingPosition;
                grabbable.fallTime = 0f;
                grabbable.isInFactory = !soldier.isOutside;
            }

            // Rounds come from the soldier's magazine, clamped to 0..30, so 42 becomes 30 and -1
            // becomes 0. The dropped weapon starts with its safety on.
            int rounds = Mathf.Clamp(soldier.WeaponSnapshot.Magazine, 0, MaximumDroppedMagazine);
            BlacksiteUpgradesWeaponBridge.InitializeDroppedWeapon(instance, rounds, safetyOn: true);

            // Spawning must come before TrySetParent, because Netcode only re-parents spawned
            // objects. worldPositionStays keeps the item at the drop point.
            networkObject.Spawn(destroyWithScene: false);
            if (propsContainer != null)
            {
                networkObject.TrySetParent(propsContainer, worldPositionStays: true);
            }

            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Soldier {soldier.MemberIndex} dropped an MX16A4 with {rounds} rounds.");
            return true;
        }
    }
}
