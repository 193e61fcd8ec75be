using System.Collections.Generic;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>Reads one objective kind's settled possession off the live mission's snapshots. Stateless; the single reader for that owned fact.</summary>
internal static class BlacksitePossessionReader
{
    /// <summary>
    /// One shared list: Read is not reentrant.
    /// </summary>
    private static readonly List<BlacksitePossessionRecord> Scratch = new(8);

    internal static BlacksitePossessionReading Read(BlacksiteObjectiveKind kind)
    {
        var mission = BlacksiteHardDriveObjectiveService.ActiveMission;
        if (mission == null || mission.ObjectiveSnapshots == null) return default;
        Scratch.Clear();
        foreach (var snapshot in mission.ObjectiveSnapshots)
            Scratch.Add(new BlacksitePossessionRecord((byte)snapshot.Kind, (byte)snapshot.Phase, snapshot.CarrierId));
        return BlacksitePossessionPolicy.Resolve(Scratch, (byte)kind);
    }
}
