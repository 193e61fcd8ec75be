/*
 * Types for the end-of-round performance report. A sequence host supplies unscaled time, speed,
 * the endgame stats reading and cue playback. A cell interface drives each report box by index
 * through prepare, reveal, scan, confirm, flash and deactivate calls, bracketed by Begin and End.
 * A stock-row interface shows or hides rows. QuotaRoundEndReport gathers one round's contract,
 * quota, hazard pay, crew loss and grade figures.
 */
namespace TelviVia.Contracts._Shared
{
    internal enum EndgameStatsClipState { NoAnimator, AwaitingTrigger, Unreadable, Playing }

    /// <summary>
    /// Count gives how many boxes the per-index methods address.
    /// </summary>
    internal interface IPerformanceReportCells
    {
        int Count { get; }

        ContractPerformanceReportBox Box(int index);

        void Begin();

        void Prepare(int index, string value);

        bool Reveal(int index);

        void Fade(int index, float alpha);

        void Activate(int index);

        void SetValue(int index, string value);

        void Scan(int index, float progress, int direction);

        void ShowDirection(int index, bool shown);

        bool Confirm(int index, bool strong);

        void Flash(int index, float pulse, bool strong);

        void Deactivate(int index);

        void ShowFooter();

        void End();
    }

    internal interface IPerformanceReportSequenceHost
    {
        float UnscaledDeltaTime { get; }

        float Realtime { get; }

        float Speed { get; }

        EndgameStatsReading ReadEndgameStats();

        void OpenReport();

        void Engaged();

        void Play(PerformanceReportCue cue);

        void HandOff();
    }

    internal interface IPerformanceReportStockRows
    {
        int Count { get; }

        void HideAll();

        void Show(int index);

        void ShowAll();
    }

    internal enum PerformanceReportApplyResult { NotReady, InProgress, Applied }
    internal enum PerformanceReportClip { ComputerBeep4, TipsHUD2, LevelUp, LevelDown }
    /// <summary>
    /// Backed by a byte with None as 0, so a default contract result is None.
    /// </summary>
    internal enum PerformanceReportContractResult : byte { None, Success, Failure }
    internal enum PerformanceReportCue { Reveal, Settle, Grade, Failure }
    internal enum PerformanceReportLogLevel { None, Info, Warning }
    internal enum PerformanceReportPreviewPlayerState { Alive, Dead, Missing }
    internal enum PerformanceReportPreviewVariant { SixCells, FiveCells, EightRows }
    internal enum PerformanceReportStage { Data, Resolve, Sprites, Panel, Cells, Theme, Show }

    /// <summary>
    /// A default report has HasContract false, every amount zero, and Grade and Receipts null.
    /// </summary>
    internal struct QuotaRoundEndReport
    {
        internal bool HasContract;
        internal int ContractType;
        internal bool Completed;
        internal bool RewardApplied;
        internal int RewardAmount;
        internal bool UsesExactQuotaCredit;
        internal int SuccessfulBurnValue;
        internal bool PenaltyApplied;
        internal int PenaltyAmount;
        internal int QuotaBeforeModifiers;
        internal int NewQuota;
        internal int DirectivePercent;
        internal int RevisedQuota;
        internal bool HazardPayApplied;
        internal string HazardPayWeather;
        internal int HazardPayPercent;
        internal int HazardPayAmount;
        internal bool CrewLossCaptured;
        internal int CrewLossPlayersDead;
        internal int CrewLossBodiesInsured;
        internal int CrewLossPlayerCount;
        internal float CrewLossPenaltyFraction;
        internal int CrewLossPenaltyAmount;
        internal QuotaOwnership Ownership;
        internal string Grade;
        internal int SideObjectivesAvailable;
        internal int SideObjectivesCompleted;
        internal ZENRIRIXCore.Modules.Quota.ContractEffectReceipt[] Receipts;
    }

    internal enum ReportPerformanceBoxKind { Amount, Collected, Impact, RevisedQuota, Grade }
    /// <summary>
    /// Auto comes first, so an unset valence is Auto.
    /// </summary>
    internal enum ReportValence { Auto, Lead, Neutral, Benefit, Penalty }
}
