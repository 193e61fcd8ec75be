/*
 * Shared contract types. A store saves or deletes an encoded effect ledger. A host interface lets
 * contract effects read and set the quota, debit credits, offer rewards, look up and queue
 * dropship items, and award XP. Result enums cover adding to the ledger and item lookup; the rest
 * name eligibility reasons, progression events, objective kinds and contract type ids.
 */
using System;
using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    internal interface IContractEffectLedgerStore
    {
        void Save(string encoded);

        void Delete();
    }

    internal interface IContractEffectHost
    {
        int QuotaTarget { get; }

        int QuotasFulfilled { get; }

        int ClampQuotaTarget(int value, string reason);

        void SetQuotaTarget(int value);

        bool TryDebitCredits(int amount, out int taken);

        bool IsRewardProviderAvailable(string rewardKind);

        ZENRIRIXCore.Modules.Quota.QuotaRewardResult OfferReward(ZENRIRIXCore.Modules.Quota.QuotaRewardGrant grant);

        ContractItemLookup LookupItem(
            string targetId,
            out int itemIndex,
            out string label);

        bool TryQueueDropshipItem(int itemIndex, int quantity);

        bool AwardRewardXp(string actionId, int amount);
    }

    internal enum ContractEffectLedgerAdd { Added, AlreadyOwed, Full, NotOwable }

    internal enum ContractItemLookup { NotReady, Unknown, Known }

    internal enum ContractEligibilityReason
    {
        Allowed,
        InvalidContract,
        Disabled,
        QuotaLocked,
        WeightZero,
        MoonDenied,
        MoonNotAllowed,
        ConstellationDenied,
        ConstellationNotAllowed,
        ConstellationDataUnavailable,
        InteriorDenied,
        InteriorNotAllowed,
        CapabilityUnavailable
    }

    /// <summary>
    /// Numbering starts at 3 and each later member is one more, e.g. ContractCompleted is 12 and
    /// DefuseCorrectCode is 36; inserting a member renumbers everything after it.
    /// </summary>
    public enum ContractProgressionEventKind
    {
        PayloadPilotSeconds = 3,
        WhistleblowerSighted,
        WhistleblowerNeutralized,
        SurveyDronePlaced,
        BlackoutAuditRestored,
        ShadowRaidDrillAttached,
        ShadowRaidDrillCompleted,
        PestControlCompleted,
        WasteDisposalCompleted,
        ContractCompleted,
        ContractFailed,
        ContainmentBreachWaveSurvived,
        ShadowRaidHardDriveRecovered,
        WasteDisposalRepaired,
        PestControlCapture,
        BlackoutBreakerRestored,
        LguLaptopLogin,
        LguDataRecovered,
        LguHoardingBugExterminated,
        LguNestDestroyed,
        LguScavengerTreated,
        LguScavengerRecovered,
        LguRitualItemPlaced,
        LguDemonIdentified,
        LguWireCut,
        LguDeviceDefused,
        BlacksiteObjectiveDeparted,
        SideObjectiveStepCompleted,
        SideObjectiveCompleted,
        SideObjectiveRewardClaimed,
        ContractRewardXp,
        SurveyBeaconsInShip,
        DefuseCorrectWire,
        DefuseCorrectCode
    }

    internal enum MoonContractObjectiveKind { Action, Status }

    /// <summary>
    /// Values are explicit and have gaps, and None is 0, so it is the default. A new member needs
    /// its own unused number: one added after ShadowRaid without an initializer would be 6, the
    /// same as ContainmentBreach.
    /// </summary>
    internal enum MoonContractType
    {
        None = 0,
        Whistleblower = 1,
        BlackoutAudit = 4,
        ShadowRaid = 5,
        ContainmentBreach = 6,
        Survey = 7,
        Payload = 9,
        PestControl = 12,
        WasteDisposal = 13,
        LguDataRetrieval = 14,
        LguExtermination = 15,
        LguExtraction = 16,
        LguExorcism = 17,
        LguDefusal = 18
    }
}
