using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    // A level marked as a no-contract level presents the No Contract label in
    // place of the None contract. Real contracts keep their own moons. The rule
    // is ZENRIRIX's, not Lategame Upgrades'.
    internal static class MoonContractNoContractRule
    {
        // The authored No Contract label.
        internal const string Label = "-";

        // Row flag bits on the wire (host -> ship). Bit per behavior, never a per-mod bit.
        internal const byte LockedFlag = 1;
        /// <summary>
        /// Bits combine: a locked no-contract row encodes as 3.
        /// </summary>
        internal const byte NoContractFlag = 2;

        // The active assignment is no contract when the configured marker is set on
        // a no-contract (None) assignment. Real contracts are never overruled.
        internal static bool Applies(MoonContractType contract, bool noContractLevel)
        {
            // Only a None assignment can become no contract; any real contract wins even on a
            // marked level.
            return contract == MoonContractType.None && noContractLevel;
        }

        // The contract a table or active line presents: none, except that a
        // no-contract level presents the no-contract contract.
        internal static MoonContractDefinition Present(MoonContractType contract, bool noContractLevel)
        {
            return Applies(contract, noContractLevel) ? NoContract : MoonContractCatalog.Get(contract);
        }

        // Neither the no-contract contract nor a challenge file shows the effect
        // summary.
        internal static string EffectSummary(bool showsNoContract, bool challengeFile, string summary)
        {
            // Empty string rather than null, so callers can append it directly.
            return showsNoContract || challengeFile ? string.Empty : summary;
        }

        internal static byte EncodeRowFlags(bool locked, bool noContract)
        {
            // For locked true and noContract false this yields 1; both false yields 0.
            return (byte)((locked ? LockedFlag : 0) | (noContract ? NoContractFlag : 0));
        }

        internal static bool IsLocked(byte rowFlags) { return (rowFlags & LockedFlag) != 0; }
        internal static bool IsNoContract(byte rowFlags) { return (rowFlags & NoContractFlag) != 0; }

        // Not part of MoonContractCatalog.Statuses: the day-to-day is not a
        // restorable Settings status. Mechanics stay on None.
        internal static readonly MoonContractDefinition NoContract = new MoonContractDefinition(
            Label, Label, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    // The host's no-contract verdicts, keyed by level index first and level ID
    // second. The client records each shipped verdict and answers from the record.
    internal sealed class MoonContractNoContractVerdicts
    {
        private readonly Dictionary<int, bool> _byIndex = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> _byLevelId = new Dictionary<int, bool>();

        // Resets before the round's first contract computation so an old round's
        // verdict cannot answer a new one.
        internal void Clear() { _byIndex.Clear(); _byLevelId.Clear(); }

        // Records a host verdict; true when it differs from the recorded one
        // (an unrecorded index reads as false).
        internal bool Record(int index, int levelId, byte rowFlags)
        {
            bool noContract = MoonContractNoContractRule.IsNoContract(rowFlags);
            // An index never recorded reads previous as false, so a first verdict of false reports
            // no change and a first true reports one.
            _byIndex.TryGetValue(index, out bool previous);
            _byIndex[index] = noContract;
            // A negative level ID skips the ID table; only the index table is then updated.
            if (levelId >= 0) _byLevelId[levelId] = noContract;
            return previous != noContract;
        }

        internal bool TryGet(int levelIndex, int levelId, out bool noContract)
        {
            noContract = false;
            // When an index is given it is the only key tried; the level ID is consulted only for
            // a negative index.
            if (levelIndex >= 0) return _byIndex.TryGetValue(levelIndex, out noContract);
            return levelId >= 0 && _byLevelId.TryGetValue(levelId, out noContract);
        }

        // The shipped level flag when present; false is always falsifiable.
        internal bool TryGetRemoteVerdict(bool remoteAuthority, int levelIndex, int levelId, out bool noContract)
        {
            noContract = false;
            // Without remote authority the local rule decides, so this always reports no verdict
            // and false.
            return remoteAuthority && TryGet(levelIndex, levelId, out noContract);
        }
    }
}
