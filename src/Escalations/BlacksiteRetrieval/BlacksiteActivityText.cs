/*
 * Turns a contract mode and an activity status into display text for the Blacksite team's
 * activity. Noun picks the object word for the mode, and Format splices that word into the line
 * for the current status and sets the line's active flag. StatusKey is separate from Format: it
 * maps each status to a dotted key, and any status without a case falls back to "blacksite.none".
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteActivityText
{
    private const string Payload = "PAYLOAD";
    private const string Drive = "DRIVE";
    private const string Witness = "WITNESS";
    private const string Cargo = "CARGO";

    /// <summary>
    /// Only the three named modes get their own word; any other mode value yields CARGO. The word
    /// is used inside Format's lines, so HardDrive at Closing reads "CLOSING ON THE DRIVE".
    /// </summary>
    internal static string Noun(BlacksiteContractMode mode)
    {
        switch (mode)
        {
            case BlacksiteContractMode.PayloadCart: return Payload;
            case BlacksiteContractMode.HardDrive: return Drive;
            case BlacksiteContractMode.WitnessEscort: return Witness;
            default: return Cargo;
        }
    }

    /// <summary>
    /// None has no case here, so it falls to the default along with any other unlisted value, even
    /// though Format shows None as "TEAM INBOUND".
    /// </summary>
    internal static string StatusKey(BlacksiteActivityStatus status)
    {
        switch (status)
        {
            case BlacksiteActivityStatus.Inbound: return "blacksite.inbound";
            case BlacksiteActivityStatus.Deploying: return "blacksite.deploying";
            case BlacksiteActivityStatus.Breaching: return "blacksite.breaching";
            case BlacksiteActivityStatus.Searching: return "blacksite.searching";
            case BlacksiteActivityStatus.Closing: return "blacksite.closing";
            case BlacksiteActivityStatus.AtObjective: return "blacksite.atobjective";
            case BlacksiteActivityStatus.Overriding: return "blacksite.overriding";
            case BlacksiteActivityStatus.Taken: return "blacksite.taken";
            case BlacksiteActivityStatus.Hauling: return "blacksite.hauling";
            case BlacksiteActivityStatus.Loading: return "blacksite.loading";
            case BlacksiteActivityStatus.Loaded: return "blacksite.loaded";
            case BlacksiteActivityStatus.Contested: return "blacksite.contested";
            case BlacksiteActivityStatus.Slipped: return "blacksite.slipped";
            case BlacksiteActivityStatus.Withdrawing: return "blacksite.withdrawing";
            case BlacksiteActivityStatus.Extracted: return "blacksite.extracted";
            case BlacksiteActivityStatus.Denied: return "blacksite.denied";
            case BlacksiteActivityStatus.Aborted: return "blacksite.aborted";
            default: return "blacksite.none";
        }
    }

    /// <summary>
    /// The active flag is passed only for a witness escort at Hauling or Loaded. Every other line
    /// is built with the label alone.
    /// </summary>
    internal static BlacksiteActivityLine Format(
        BlacksiteActivityStatus status, BlacksiteContractMode mode)
    {
        // Witness escort swaps wording at Taken, Slipped and Extracted, and also sets the active
        // flag at Hauling and Loaded.
        bool witness = mode == BlacksiteContractMode.WitnessEscort;
        string noun = Noun(mode);
        switch (status)
        {
            // None shares Inbound's line, so an unset status still shows the team as inbound.
            case BlacksiteActivityStatus.None:
            case BlacksiteActivityStatus.Inbound:
                return new BlacksiteActivityLine("TEAM INBOUND");
            case BlacksiteActivityStatus.Deploying:
                return new BlacksiteActivityLine("TEAM DEPLOYING");
            case BlacksiteActivityStatus.Breaching:
                return new BlacksiteActivityLine("TEAM BREACHING");
            case BlacksiteActivityStatus.Searching:
                return new BlacksiteActivityLine("LOCATING THE " + noun);
            case BlacksiteActivityStatus.Closing:
                return new BlacksiteActivityLine("CLOSING ON THE " + noun);
            case BlacksiteActivityStatus.AtObjective:
                return new BlacksiteActivityLine("TEAM AT THE " + noun);
            case BlacksiteActivityStatus.Overriding:
                return new BlacksiteActivityLine("BREACHING THE CACHE");
            case BlacksiteActivityStatus.Taken:
                // A witness gets custody wording; other modes read, for example, "DRIVE TAKEN".
                return new BlacksiteActivityLine(witness ? "WITNESS IN CUSTODY" : noun + " TAKEN");
            case BlacksiteActivityStatus.Hauling:
                // The payload cart is checked before the witness test, so it always gets the
                // pushing line and never an active flag here.
                if (mode == BlacksiteContractMode.PayloadCart)
                    return new BlacksiteActivityLine("PUSHING PAYLOAD");
                return witness
                    ? new BlacksiteActivityLine("EXTRACTING WITNESS", active: true)
                    : new BlacksiteActivityLine("HAULING THE " + noun);
            case BlacksiteActivityStatus.Loading:
                return new BlacksiteActivityLine("LOADING THE " + noun);
            case BlacksiteActivityStatus.Loaded:
                // For a witness this reads "WITNESS ABOARD" with the line marked active; other
                // modes read, for example, "CARGO ABOARD" without it.
                return new BlacksiteActivityLine(noun + " ABOARD", active: witness);
            case BlacksiteActivityStatus.Contested:
                return new BlacksiteActivityLine(noun + " CONTESTED");
            case BlacksiteActivityStatus.Slipped:
                return new BlacksiteActivityLine(witness ? "WITNESS DROPPED" : noun + " DROPPED");
            case BlacksiteActivityStatus.Withdrawing:
                return new BlacksiteActivityLine("TEAM WITHDRAWING");
            case BlacksiteActivityStatus.Extracted:
                // For every mode except a witness escort, an extraction by the team is a loss, so
                // PayloadCart reads "PAYLOAD LOST".
                return new BlacksiteActivityLine(witness ? "WITNESS EXTRACTED" : noun + " LOST");
            case BlacksiteActivityStatus.Denied:
                return new BlacksiteActivityLine("TEAM DENIED");
            // Aborted has no case of its own and lands here, as does any other unlisted status.
            default:
                return new BlacksiteActivityLine("TEAM WITHDREW");
        }
    }
}
