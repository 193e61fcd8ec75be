using System;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Contracts._Shared
{
    // Who owns the quota math and whether the performance report is shown.
    internal readonly struct QuotaOwnership : IEquatable<QuotaOwnership>
    {
        internal QuotaOwnership(bool mathOn, bool reportOn)
        {
            MathOn = mathOn;
            ReportOn = reportOn;
        }

        internal bool MathOn { get; }
        internal bool ReportOn { get; }

        // The report stays while another mod owns the quota math.
        internal bool Yielded => ReportOn && !MathOn;

        public bool Equals(QuotaOwnership other)
        {
            return MathOn == other.MathOn && ReportOn == other.ReportOn;
        }

        public override bool Equals(object obj)
        {
            return obj is QuotaOwnership ownership && Equals(ownership);
        }

        public override int GetHashCode()
        {
            // The two flags map to distinct bits, so the four states hash to the values 0 to 3.
            return (MathOn ? 1 : 0) | (ReportOn ? 2 : 0);
        }

        public static bool operator ==(QuotaOwnership left, QuotaOwnership right) => left.Equals(right);
        public static bool operator !=(QuotaOwnership left, QuotaOwnership right) => !left.Equals(right);

        public override string ToString()
        {
            return "math=" + (MathOn ? "on" : "off") + ", report=" + (ReportOn ? "on" : "off");
        }
    }

    internal static class QuotaMathOwnership
    {
        // Plugin guid of the Quota Overhaul mod.
        internal const string QuotaOverhaulGuid = "exampleauthor.lethalcompany.quotaoverhaul";

        internal static QuotaOwnership Decide(bool quotaEnabled, bool quotaOverhaulLoaded)
        {
            // e.g. quota on with Quota Overhaul loaded gives math off and report on, which is the
            // yielded state.
            return new QuotaOwnership(mathOn: quotaEnabled && !quotaOverhaulLoaded, reportOn: quotaEnabled);
        }

        // A non-host never consults its own mod list: it waits for the host's answer.
        internal static QuotaOwnership AtCapture(bool isHost, Func<QuotaOwnership> hostDecision)
        {
            // A client's own install may differ from the host's, so only the host decision counts.
            if (!isHost)
                return AwaitingHost;
            return hostDecision();
        }

        // A client's state before the host's answer arrives.
        internal static readonly QuotaOwnership AwaitingHost = new QuotaOwnership(mathOn: false, reportOn: true);

        // An older host sends only its switch, so math and report both follow it.
        internal static QuotaOwnership FromOlderHost(bool reportOn)
        {
            // An older host sends only one switch, which cannot express the yielded state; "report
            // on" is read as "math on" too.
            return new QuotaOwnership(mathOn: reportOn, reportOn: reportOn);
        }

        internal static bool ClientAppliesHostQuota(QuotaOwnership host) => host.MathOn;

        // The yield is logged once per install.
        internal static bool ShouldLogYield(QuotaOwnership ownership)
        {
            // The Yielded check runs first, so the log gate is used up only when a yield actually
            // happens.
            return ownership.Yielded
                && LogGate.Once("Contracted.Quota.quotaOverhaulYield", LogScope.Install);
        }

        internal static string YieldNotice(string pluginName, string pluginVersion)
        {
            return "[MoonContracts.Quota] " + pluginName + " " + pluginVersion + " is loaded: "
                + "Contracted's quota rules are off (first quota, player scaling, rollover, "
                + "hazard pay, crew-loss penalty, quota rewards and penalties); the performance report stays.";
        }
    }
}
