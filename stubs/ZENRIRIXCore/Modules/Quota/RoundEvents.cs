// Stands in for the ZENRIRIXCore shared library: round lifecycle events with ordered subscribers, raised from the game's own round methods.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace ZENRIRIXCore.Modules.Quota
{
    public enum RoundEvent
    {
        /// <summary>The round object started (a session began).</summary>
        RoundStarted,
        /// <summary>The ship was reset for a new run.</summary>
        RunReset,
        /// <summary>The saved game values were reset (the crew was fired).</summary>
        SavedGameValuesReset,
    }

    public static class RoundEvents
    {
        private sealed class Subscriber
        {
            internal string OwnerId;
            internal int Order;
            internal string Label;
            internal Action Callback;
        }

        // The game method that raises each event, as "Type:Method".
        private static readonly KeyValuePair<RoundEvent, string>[] Sources =
        {
            new KeyValuePair<RoundEvent, string>(RoundEvent.RoundStarted, "StartOfRound:Start"),
            new KeyValuePair<RoundEvent, string>(RoundEvent.RunReset, "StartOfRound:ResetShip"),
            new KeyValuePair<RoundEvent, string>(RoundEvent.SavedGameValuesReset, "GameNetworkManager:ResetSavedGameValues"),
        };

        private static readonly Dictionary<RoundEvent, List<Subscriber>> Subscribers = new Dictionary<RoundEvent, List<Subscriber>>();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ZENRIRIXCore.RoundEvents");
        private static Harmony _harmony;

        /// <summary>
        /// Adds a callback, run with the event's other callbacks by order number and then by
        /// subscription. Refused (false) for an undefined event, a missing callback, or a second
        /// subscription of the same owner and label to the same event.
        /// </summary>
        public static bool Subscribe(RoundEvent moment, string ownerId, int order, string label, Action callback)
        {
            if (callback == null || !Enum.IsDefined(typeof(RoundEvent), moment)) return false;
            if (!Subscribers.TryGetValue(moment, out List<Subscriber> list))
            {
                list = new List<Subscriber>();
                Subscribers.Add(moment, list);
            }
            foreach (Subscriber existing in list)
            {
                if (existing.OwnerId == ownerId && existing.Label == label) return false;
            }
            int index = list.Count;
            while (index > 0 && list[index - 1].Order > order) index--;
            list.Insert(index, new Subscriber { OwnerId = ownerId ?? string.Empty, Order = order, Label = label ?? string.Empty, Callback = callback });
            EnsureHooked();
            return true;
        }

        private static void Raise(RoundEvent moment)
        {
            if (!Subscribers.TryGetValue(moment, out List<Subscriber> list)) return;
            foreach (Subscriber subscriber in list.ToArray())
            {
                try
                {
                    subscriber.Callback();
                }
                catch (Exception ex)
                {
                    Log.LogError(moment + " callback '" + subscriber.Label + "' of " + subscriber.OwnerId + " threw: " + ex);
                }
            }
        }

        private static void EnsureHooked()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("ZENRIRIXCore.RoundEvents");
            foreach (KeyValuePair<RoundEvent, string> source in Sources)
            {
                string postfix = source.Key == RoundEvent.RoundStarted ? nameof(RoundStartedPostfix)
                    : source.Key == RoundEvent.RunReset ? nameof(RunResetPostfix)
                    : nameof(SavedGameValuesResetPostfix);
                try
                {
                    var original = AccessTools.Method(source.Value);
                    if (original == null)
                    {
                        Log.LogWarning(source.Value + " was not found; " + source.Key + " is never raised.");
                        continue;
                    }
                    _harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(RoundEvents), postfix)));
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Hooking " + source.Value + " failed (" + ex.Message + "); " + source.Key + " is never raised.");
                }
            }
        }

        private static void RoundStartedPostfix() => Raise(RoundEvent.RoundStarted);

        private static void RunResetPostfix() => Raise(RoundEvent.RunReset);

        private static void SavedGameValuesResetPostfix() => Raise(RoundEvent.SavedGameValuesReset);
    }
}
