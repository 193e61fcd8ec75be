using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Reports caught exceptions: the first report per site is a warning, later
/// ones from the same site go to the debug log.
/// </summary>
internal static class MoonContractCatchReporter
{
    private static readonly HashSet<string> ReportedSites = new HashSet<string>(StringComparer.Ordinal);

    internal static void Report(string site, string message, Exception exception, bool includeStackOnFirst = false)
    {
        var detail = exception != null
            ? exception.GetType().Name + ": " + exception.Message
            : "<no exception>";
        // HashSet.Add returns true only the first time a site is seen, which selects the warning
        // path.
        if (ReportedSites.Add(site))
        {
            // The stack trace is appended only on that first warning and only when asked.
            ContractsBootstrap.Log?.LogWarning(includeStackOnFirst && exception != null
                ? string.Format("{0}: {1}{2}{3}", message, detail, Environment.NewLine, exception)
                : message + ": " + detail);
            return;
        }

        ContractsBootstrap.Log?.LogDebug(message + ": " + detail);
    }
}
