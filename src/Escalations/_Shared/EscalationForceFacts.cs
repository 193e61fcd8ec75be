/*
 * Holds, as plain data, the checks that decide whether a moon can run each escalation: level
 * facts, contract exclusion and one status per escalation kind. StatusOf maps a runtime kind to
 * its matching status field.
 */
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.Congregation;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Interop;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// Whether a moon can run each escalation, as data: the facts about the level and contract,
    /// plus one status per escalation kind.
    /// </summary>
    internal struct EscalationForceFacts
    {
        internal bool HasLevel;
        internal bool LevelSpawnsEnemies;
        internal string MissingAssets;
        internal bool ContractExcluded;
        internal string ContractName;
        internal bool CartPlacedWithoutRaid;
        internal EscalationKindStatus Stranger;
        internal EscalationKindStatus Congregation;
        internal EscalationKindStatus Blacksite;

        /// <summary>
        /// Unknown kinds get a default status, with every field zero, false or null. The method is
        /// readonly, so reading never mutates the struct.
        /// </summary>
        internal readonly EscalationKindStatus StatusOf(RuntimeEscalationKind kind)
        {
            switch (kind)
            {
                case RuntimeEscalationKind.Stranger: return Stranger;
                case RuntimeEscalationKind.Congregation: return this.Congregation;
                case RuntimeEscalationKind.BlacksiteRetrieval: return Blacksite;
                default: return default(EscalationKindStatus);
            }
        }
    }
}
