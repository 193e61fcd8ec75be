using System.Collections;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Facility.Lockdown;
using UnityEngine;

namespace TelviVia.Contracts.ContainmentBreach
{
    /// <summary>
    /// The containment breach's announcer and its end-of-breach purge. Voice lines play one after
    /// another on a 2D source; PlayVoice answers when the queued line starts, which the breach
    /// uses to schedule the lockdown. Lockdown state itself is the contract's.
    /// </summary>
    internal sealed class ContainmentBreachDirector : MonoBehaviour
    {
        private const string GatePrefabName = "LGU_ContainmentLockdownGate";
        private const string GateSlamClipName = "ContainmentLockdownSlam";
        private const string VoiceClipPrefix = "ContainmentVoice_";

        private static ContainmentBreachDirector _instance;
        private static readonly Dictionary<ContainmentVoiceLine, AudioClip> VoiceClips = new Dictionary<ContainmentVoiceLine, AudioClip>();
        private static float _voiceFreeAt;

        private AudioSource _voice;

        /// <summary>True while the breach holds the facility locked down.</summary>
        internal static bool LockdownActive => MoonContractState.ContainmentLockdownHeld;

        internal static void EnsureInstance()
        {
            if (_instance != null)
                return;

            var host = new GameObject("ContainmentBreachDirector");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            _instance = host.AddComponent<ContainmentBreachDirector>();
            _instance._voice = host.AddComponent<AudioSource>();
            _instance._voice.playOnAwake = false;
            _instance._voice.spatialBlend = 0f;
        }

        /// <summary>
        /// The gate model and slam sound from the contract bundle; either is null when the bundle
        /// lacks it, and the gates then fall back to plain slabs and no slam.
        /// </summary>
        internal static LockdownGateAssets CreateGateAssets()
        {
            AssetBundle bundle = ContractAssetLoader.Bundle;
            return new LockdownGateAssets
            {
                GatePrefab = bundle != null ? bundle.LoadAsset<GameObject>(GatePrefabName) : null,
                SlamClip = bundle != null ? bundle.LoadAsset<AudioClip>(GateSlamClipName) : null,
            };
        }

        /// <summary>
        /// Queues a line behind any line still playing and returns the Time.time at which it
        /// starts. A line without a clip takes no time.
        /// </summary>
        internal static float PlayVoice(ContainmentVoiceLine line)
        {
            float now = Time.time;
            float start = Mathf.Max(now, _voiceFreeAt);
            AudioClip clip = GetVoiceClip(line);
            if (clip == null || _instance == null)
                return start;

            _voiceFreeAt = start + clip.length;
            _instance.StartCoroutine(_instance.PlayAt(clip, start));
            return start;
        }

        /// <summary>
        /// At the end of a breach the server burns out every interior enemy still alive.
        /// </summary>
        internal static void IgniteInteriorEnemies()
        {
            RoundManager round = RoundManager.Instance;
            if (round == null || !round.IsServer || round.SpawnedEnemies == null)
                return;

            int ignited = 0;
            foreach (EnemyAI enemy in round.SpawnedEnemies.ToArray())
            {
                if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null || enemy.enemyType.isOutsideEnemy || !enemy.enemyType.canDie)
                    continue;
                enemy.KillEnemyOnOwnerClient();
                ignited++;
            }
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Containment Breach ignited {ignited} interior enemies.");
        }

        internal static void ResetDirector()
        {
            _voiceFreeAt = 0f;
            if (_instance == null)
                return;
            _instance.StopAllCoroutines();
            if (_instance._voice != null)
                _instance._voice.Stop();
        }

        private IEnumerator PlayAt(AudioClip clip, float start)
        {
            while (Time.time < start)
                yield return null;
            if (_voice != null)
                _voice.PlayOneShot(clip);
        }

        private static AudioClip GetVoiceClip(ContainmentVoiceLine line)
        {
            if (VoiceClips.TryGetValue(line, out AudioClip clip) && clip != null)
                return clip;
            AssetBundle bundle = ContractAssetLoader.Bundle;
            clip = bundle != null ? bundle.LoadAsset<AudioClip>(VoiceClipPrefix + line) : null;
            VoiceClips[line] = clip;
            return clip;
        }
    }
}
