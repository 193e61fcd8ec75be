// Stands in for Wesley's Interior Tools (a small working replacement): a trial's networked holder and the counter of its interact triggers.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace WesleysInteriorTools.Features
{
    /// <summary>The networked root of a trial's pieces; its counters count only while it is spawned.</summary>
    public class TrialObject : NetworkBehaviour
    {
        internal bool Live;

        public override void OnNetworkSpawn()
        {
            Live = true;
            foreach (TriggerCounter counter in GetComponentsInChildren<TriggerCounter>(true)) counter.Begin(this);
        }

        public override void OnNetworkDespawn()
        {
            Live = false;
        }
    }

    /// <summary>Counts how many of its interact triggers players have used, each once, from its trial's spawn.</summary>
    public class TriggerCounter : MonoBehaviour
    {
        public List<InteractTrigger> InteractEntries = new List<InteractTrigger>();
        public int TriggeredAmount;

        private TrialObject _trial;
        private readonly HashSet<InteractTrigger> _triggered = new HashSet<InteractTrigger>();

        internal void Begin(TrialObject trial)
        {
            _triggered.Clear();
            TriggeredAmount = 0;
            if (_trial != null) return;
            _trial = trial;
            foreach (InteractTrigger entry in InteractEntries)
            {
                InteractTrigger counted = entry;
                if (entry != null) entry.onInteract.AddListener(player => Count(counted));
            }
        }

        private void Count(InteractTrigger entry)
        {
            if (_trial.Live && _triggered.Add(entry)) TriggeredAmount = _triggered.Count;
        }
    }
}
