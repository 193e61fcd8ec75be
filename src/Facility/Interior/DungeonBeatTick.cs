namespace TelviVia.Facility.Interior
{
    /// <summary>
    ///     Result of one DungeonGenerationBeatSchedule.Tick: no beat yet, a beat counted without a log line, or a
    ///     beat to emit.
    /// </summary>
    internal enum DungeonBeatTick
    {
        NotDue,
        DueSilent,
        DueEmit
    }
}
