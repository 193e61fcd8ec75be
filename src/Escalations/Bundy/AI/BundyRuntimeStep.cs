namespace TelviVia.Escalations.Bundy.AI
{
    /// <summary>
    /// Timed steps of the Bundy AI. BundyRuntimePerformanceDiagnostics indexes its counters by
    /// (int)step, so the order and count match its Labels.
    /// </summary>
    internal enum BundyRuntimeStep
    {
        Update,
        DoAIInterval,
        EnsureAgentOnNavMesh,
        RecoverMovement,
        Perception,
        MovementDestination,
        BaseAIInterval,
        HuntDistance,
        StuckRecovery,
        UpdateTail
    }
}
