// Stands in for the maker's Upgrades plug-in (ZENRIRIXUpgrades, a small working replacement): the player's XP, earned from the contract XP events it hears, and the round's XP bar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace ZENRIRIXUpgrades
{
    /// <summary>What one round earned: each award's label and amount.</summary>
    public sealed class RoundXpLog
    {
        internal readonly List<KeyValuePair<string, int>> Entries = new List<KeyValuePair<string, int>>();

        internal int Total
        {
            get
            {
                int total = 0;
                foreach (KeyValuePair<string, int> entry in Entries) total += entry.Value;
                return total;
            }
        }
    }

    /// <summary>
    /// The local player's XP. Contract plug-ins publish their XP awards as progression events; this listens
    /// to them and adds each award meant for the local player once, to the total and to the round's log.
    /// </summary>
    public static class ProgressionApi
    {
        public const int ContractRewardXpVersion = 1;

        private const string EventsTypeName = "TelviVia.Contracts._Shared.ContractProgressionEvents";
        private const string RewardXpKind = "ContractRewardXp";

        internal static ConfigEntry<bool> ContractRewardXp;
        private static bool _listening;
        private static readonly HashSet<string> Awarded = new HashSet<string>(StringComparer.Ordinal);
        private static RoundXpLog _round = new RoundXpLog();

        internal static int TotalXp { get; private set; }

        /// <summary>Whether contract reward XP is paid: the setting is on and the awards can be heard.</summary>
        public static bool CanAwardContractRewardXp()
        {
            return ContractRewardXp != null && ContractRewardXp.Value && TryListen();
        }

        /// <summary>Subscribes to the contract progression events once their publisher is loaded.</summary>
        internal static bool TryListen()
        {
            if (_listening) return true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                EventInfo published = assembly.GetType(EventsTypeName, false)?.GetEvent("Published", BindingFlags.Public | BindingFlags.Static);
                if (published == null) continue;
                MethodInfo handler = typeof(ProgressionApi).GetMethod(nameof(OnProgressionEvent), BindingFlags.NonPublic | BindingFlags.Static);
                published.AddEventHandler(null, Delegate.CreateDelegate(published.EventHandlerType, handler));
                _listening = true;
                ZENRIRIXUpgradesPlugin.Log?.LogInfo("Listening for contract XP awards.");
                return true;
            }
            return false;
        }

        private static void OnProgressionEvent(object progressionEvent)
        {
            Type type = progressionEvent.GetType();
            if (!string.Equals(type.GetProperty("Kind")?.GetValue(progressionEvent)?.ToString(), RewardXpKind, StringComparison.Ordinal)) return;
            NetworkManager network = NetworkManager.Singleton;
            ulong local = network != null ? network.LocalClientId : 0UL;
            if ((ulong)type.GetProperty("PlayerClientId").GetValue(progressionEvent) != local) return;
            string eventId = (string)type.GetProperty("EventId").GetValue(progressionEvent);
            int amount = (int)type.GetProperty("Count").GetValue(progressionEvent);
            if (amount <= 0 || !Awarded.Add(eventId)) return;
            string label = type.GetProperty("SourceLabel").GetValue(progressionEvent) as string;
            TotalXp += amount;
            _round.Entries.Add(new KeyValuePair<string, int>(string.IsNullOrEmpty(label) ? "XP" : label, amount));
            ZENRIRIXUpgradesPlugin.Log?.LogInfo($"+{amount} XP ({label}); {TotalXp} XP in all.");
        }

        /// <summary>Hands over the round's log and starts the next one.</summary>
        internal static RoundXpLog CloseRound()
        {
            RoundXpLog closed = _round;
            _round = new RoundXpLog();
            return closed;
        }
    }

    /// <summary>The XP bar on the HUD: the round's XP and the total, held on screen for a while.</summary>
    public static class ProgressionXpBarUi
    {
        internal static ConfigEntry<float> HoldSeconds;
        private static TextMeshProUGUI _bar;
        private static Coroutine _hide;

        public static void ShowRoundXp(HUDManager hud, RoundXpLog log)
        {
            if (hud == null || log == null) return;
            if (_bar == null)
            {
                var bar = new GameObject("ZENRIRIXUpgrades_XpBar", typeof(RectTransform));
                bar.transform.SetParent(hud.transform, false);
                _bar = bar.AddComponent<TextMeshProUGUI>();
            }
            _bar.text = $"ROUND XP +{log.Total} · {ProgressionApi.TotalXp} XP";
            _bar.gameObject.SetActive(true);
            ZENRIRIXUpgradesPlugin.Log?.LogInfo($"XP bar: +{log.Total} this round ({log.Entries.Count} award(s)), {ProgressionApi.TotalXp} XP in all.");
            ZENRIRIXUpgradesPlugin plugin = ZENRIRIXUpgradesPlugin.Instance;
            if (plugin == null) return;
            if (_hide != null) plugin.StopCoroutine(_hide);
            _hide = plugin.StartCoroutine(HideAfter(HoldSeconds != null ? HoldSeconds.Value : 6f));
        }

        private static IEnumerator HideAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (_bar != null) _bar.gameObject.SetActive(false);
            _hide = null;
        }
    }
}
