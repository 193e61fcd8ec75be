/*
 * Builds upper-case title and body text for a contract's final success or failure and hands them
 * to ContractHUDManager as a result card, with the warning flag set only for failure.
 * ShowCompanyReport does nothing until the game's HUDManager exists, and only then makes sure the
 * contract HUD instance is created before showing the card.
 */
using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    /// <summary>Palette roles for a result notification's title, body and frame.</summary>
    internal readonly struct ContractHudResultRoles
    {
        internal readonly ContractHudColorRole Title;
        internal readonly ContractHudColorRole Body;
        internal readonly ContractHudColorRole Frame;

        internal ContractHudResultRoles(
            ContractHudColorRole title,
            ContractHudColorRole body,
            ContractHudColorRole frame)
        {
            Title = title;
            Body = body;
            Frame = frame;
        }
    }

    /// <summary>
    /// Presents a final contract result through ContractHUDManager.
    /// </summary>
    internal static class ContractResultNotification
    {
        internal static void ShowCompleted(MonoBehaviour host, string contractName, int rewardAmount, int newQuota)
        {
            // Example: reward 150 and new quota 400 give two lines, "QUOTA REDUCED · $150" and
            // "NEW QUOTA · $400"; a reward of zero or less gives the single settled line instead.
            string body = rewardAmount > 0
                ? $"QUOTA REDUCED · ${rewardAmount}\nNEW QUOTA · ${newQuota}"
                : "CONTRACT SETTLED · NO QUOTA CHANGE";
            ShowCompanyReport(host, $"{contractName.ToUpperInvariant()} · SUCCESSFUL", body, false);
        }

        internal static void ShowFailed(MonoBehaviour host, string contractName)
        {
            ShowCompanyReport(host, $"{contractName.ToUpperInvariant()} · FAILURE", "CONTRACT FAILURE · RECOVER SCRAP AND EXTRACT", true);
        }

        internal static void ShowCompanyReport(MonoBehaviour host, string title, string body, bool isWarning)
        {
            // Returning before EnsureInstance means no contract HUD is created while the vanilla
            // HUD is absent.
            if (HUDManager.Instance == null) { return; }
            ContractHUDManager.EnsureInstance();
            ContractHUDManager.Instance?.ShowResult(title, body, isWarning);
        }
    }
}
