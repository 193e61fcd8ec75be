// Stands in for the maker's Interactions plug-in (ZENRIRIXInteractions, a small working replacement): interaction packs registered by other plug-ins, and the interactions they play on a player's body.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;

namespace ZENRIRIXInteractions
{
    public enum PresentationKind { BodyWorld }

    public enum InteractionStopReason { Requested, Interrupted }

    public sealed class InteractionDefinition
    {
        public string InteractionId { get; set; }
        public PresentationKind PresentationKind { get; set; }
        public string ManifestJson { get; set; }
        internal InteractionManifest Manifest;
    }

    public sealed class InteractionPackDefinition
    {
        public string PackId { get; set; }
        public string Version { get; set; }
        public string AssetRootPath { get; set; }
        public InteractionDefinition[] Interactions { get; set; }
    }

    public sealed class InteractionRequest
    {
        public PlayerControllerB Player { get; set; }
        public string PackId { get; set; }
        public string InteractionId { get; set; }
    }

    public sealed class InteractionHandle
    {
        internal int Id;
        internal PlayerControllerB Player;
        internal Animator Animator;
        internal RuntimeAnimatorController Previous;
        internal InteractionManifest Manifest;
        internal bool Exiting;

        public override string ToString() => "interaction#" + Id;
    }

    /// <summary>The part of an interaction's manifest that playing it reads.</summary>
    [Serializable]
    internal sealed class InteractionManifest
    {
        public string interactionId;
        public BodyManifest body = new BodyManifest();

        [Serializable]
        internal sealed class BodyManifest
        {
            public string bundleFileName;
            public string controllerAssetName;
            public string activeBool;
            public string enterTrigger;
            public string exitTrigger;
            public float exitSeconds;
        }
    }

    /// <summary>
    /// Registers interaction packs (each interaction described by a manifest, its animation bundle under the
    /// pack's asset root) and plays them on players: a started interaction swaps the pack's animator
    /// controller onto the player's body, sets its enter trigger and active bool, and holds until it is
    /// stopped or its exit has played. Failures come back as short reasons.
    /// </summary>
    public static class InteractionApi
    {
        private static readonly Dictionary<string, InteractionPackDefinition> Packs = new Dictionary<string, InteractionPackDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);
        private static readonly List<InteractionHandle> Active = new List<InteractionHandle>();
        private static int _nextId;

        public static bool TryRegisterInteractionPack(InteractionPackDefinition pack, out string failure)
        {
            failure = null;
            if (pack == null || string.IsNullOrWhiteSpace(pack.PackId)) failure = "pack_id_missing";
            else if (Packs.ContainsKey(pack.PackId)) failure = "pack_already_registered";
            else if (pack.Interactions == null || pack.Interactions.Length == 0) failure = "pack_has_no_interactions";
            else if (string.IsNullOrEmpty(pack.AssetRootPath) || !Directory.Exists(pack.AssetRootPath)) failure = "asset_root_missing";
            if (failure != null) return false;
            foreach (InteractionDefinition interaction in pack.Interactions)
            {
                if (interaction == null || string.IsNullOrWhiteSpace(interaction.InteractionId))
                {
                    failure = "interaction_id_missing";
                    return false;
                }
                try
                {
                    interaction.Manifest = JsonUtility.FromJson<InteractionManifest>(interaction.ManifestJson);
                }
                catch (Exception)
                {
                    interaction.Manifest = null;
                }
                if (interaction.Manifest == null || string.IsNullOrEmpty(interaction.Manifest.body?.bundleFileName))
                {
                    failure = "manifest_invalid:" + interaction.InteractionId;
                    return false;
                }
            }
            Packs[pack.PackId] = pack;
            ZENRIRIXInteractionsPlugin.Log?.LogInfo($"Registered interaction pack '{pack.PackId}' {pack.Version} with {pack.Interactions.Length} interaction(s).");
            return true;
        }

        public static bool TryPreloadInteractionAssets(string packId, string interactionId, out string failure)
        {
            return Find(packId, interactionId, out InteractionDefinition interaction, out failure)
                && TryLoadController(Packs[packId], interaction, out _, out failure);
        }

        public static bool TryStartInteraction(InteractionRequest request, out InteractionHandle handle, out string failure)
        {
            handle = null;
            if (ZENRIRIXInteractionsPlugin.Instance == null)
            {
                failure = "not_initialized";
                return false;
            }
            PlayerControllerB player = request?.Player;
            if (player == null || player.isPlayerDead)
            {
                failure = "player_unavailable";
                return false;
            }
            if (Active.Exists(h => h.Player == player))
            {
                failure = "player_busy";
                return false;
            }
            if (!Find(request.PackId, request.InteractionId, out InteractionDefinition interaction, out failure)
                || !TryLoadController(Packs[request.PackId], interaction, out RuntimeAnimatorController controller, out failure))
            {
                return false;
            }
            Animator animator = player.playerBodyAnimator;
            if (animator == null)
            {
                failure = "player_animator_missing";
                return false;
            }
            handle = new InteractionHandle { Id = ++_nextId, Player = player, Animator = animator, Previous = animator.runtimeAnimatorController, Manifest = interaction.Manifest };
            animator.runtimeAnimatorController = controller;
            InteractionManifest.BodyManifest body = interaction.Manifest.body;
            if (!string.IsNullOrEmpty(body.enterTrigger)) animator.SetTrigger(body.enterTrigger);
            if (!string.IsNullOrEmpty(body.activeBool)) animator.SetBool(body.activeBool, true);
            Active.Add(handle);
            ZENRIRIXInteractionsPlugin.Log?.LogInfo($"Started '{request.PackId}/{request.InteractionId}' on {player.playerUsername} ({handle}).");
            return true;
        }

        public static bool IsInteractionActive(InteractionHandle handle) => handle != null && Active.Contains(handle);

        /// <summary>Plays the exit: the active bool drops, the exit trigger fires, and the interaction ends after the exit time.</summary>
        public static bool TryBeginInteractionExit(InteractionHandle handle, out string failure)
        {
            failure = !IsInteractionActive(handle) ? "not_active" : handle.Exiting ? "already_exiting" : null;
            if (failure != null) return false;
            handle.Exiting = true;
            InteractionManifest.BodyManifest body = handle.Manifest.body;
            if (!string.IsNullOrEmpty(body.activeBool)) handle.Animator.SetBool(body.activeBool, false);
            if (!string.IsNullOrEmpty(body.exitTrigger)) handle.Animator.SetTrigger(body.exitTrigger);
            ZENRIRIXInteractionsPlugin.Instance.StartCoroutine(EndAfter(handle, body.exitSeconds));
            return true;
        }

        public static bool TryStopInteraction(InteractionHandle handle, InteractionStopReason reason)
        {
            if (!IsInteractionActive(handle)) return false;
            End(handle);
            ZENRIRIXInteractionsPlugin.Log?.LogInfo($"Stopped {handle} ({reason}).");
            return true;
        }

        private static IEnumerator EndAfter(InteractionHandle handle, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (IsInteractionActive(handle)) End(handle);
        }

        private static void End(InteractionHandle handle)
        {
            Active.Remove(handle);
            string activeBool = handle.Manifest.body.activeBool;
            if (handle.Animator == null) return;
            if (!string.IsNullOrEmpty(activeBool)) handle.Animator.SetBool(activeBool, false);
            handle.Animator.runtimeAnimatorController = handle.Previous;
        }

        private static bool Find(string packId, string interactionId, out InteractionDefinition interaction, out string failure)
        {
            interaction = null;
            failure = null;
            if (packId == null || !Packs.TryGetValue(packId, out InteractionPackDefinition pack))
            {
                failure = "pack_not_registered";
                return false;
            }
            interaction = Array.Find(pack.Interactions, i => i.InteractionId == interactionId);
            if (interaction == null) failure = "interaction_not_found";
            return interaction != null;
        }

        private static bool TryLoadController(InteractionPackDefinition pack, InteractionDefinition interaction, out RuntimeAnimatorController controller, out string failure)
        {
            controller = null;
            failure = null;
            string path = Path.Combine(pack.AssetRootPath, interaction.Manifest.body.bundleFileName);
            if (!Bundles.TryGetValue(path, out AssetBundle bundle))
            {
                if (!File.Exists(path))
                {
                    failure = "bundle_missing";
                    return false;
                }
                bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    failure = "bundle_load_failed";
                    return false;
                }
                Bundles[path] = bundle;
            }
            controller = bundle.LoadAsset<RuntimeAnimatorController>(interaction.Manifest.body.controllerAssetName);
            if (controller == null) failure = "controller_missing";
            return controller != null;
        }
    }
}
