/*
 * Section names for grouped config entries, one per contract or feature area plus quota, HUD,
 * hints, audio, escalations and diagnostics. The constant names and the stored strings differ in
 * places, e.g. ObjectiveHints holds "Objective Hints", so the text shown is the string, not the
 * identifier.
 */
namespace TelviVia.Core
{
    public static class ContractedConfigSections
    {
        public const string Contracts = "Contracts";
        public const string Quota = "Quota";
        /// <summary>
        /// Hud alone is internal, so unlike the others it cannot be referenced from outside this
        /// assembly.
        /// </summary>
        internal const string Hud = "HUD";
        public const string ObjectiveHints = "Objective Hints";
        public const string ContractHudAudio = "Contract HUD Audio";
        public const string BlackoutAudit = "Blackout Audit";
        public const string Survey = "Survey";
        public const string ContainmentBreach = "Containment Breach";
        public const string ShadowRaid = "Shadow Raid";
        public const string Payload = "Payload";
        public const string Whistleblower = "Whistleblower";
        public const string PestControl = "Pest Control";
        public const string WasteDisposal = "Waste Disposal";
        public const string DataRetrieval = "Data Retrieval";
        public const string Extermination = "Extermination";
        public const string Extraction = "Extraction";
        public const string Exorcism = "Exorcism";
        public const string Defusal = "Defusal";
        public const string Escalations = "Escalations";
        public const string TheStranger = "The Stranger";
        public const string Diagnostics = "Diagnostics";
    }
}
