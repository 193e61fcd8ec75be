/*
 * Adds two dropdown rows, the contract card display mode and the card style, to a HUD settings
 * host taken from the module capability registry, under the "Contracts" section. Install
 * subscribes to capability registrations and also tries at once, so the rows land whether the host
 * appears before or after it. TryRegister waits until both config entries exist and skips a host
 * it already filled. A failure is logged as a warning behind a LogGate check, and the config
 * values stay in force.
 */
using System;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Places the contract card's display modes onto Y4NGZUI's HUD settings page, under its own "Contracts"
/// section header. Registration is optional like every other cross-module capability: on a Y4NGZUI
/// build without that page the options are simply absent from it and the config values keep governing
/// the card.
/// </summary>
internal static class ContractHudSettingsRows
{
	private const string CapabilityId = "zenririx.ui.hud-settings";
	private const string Section = "Contracts";
	private static readonly string[] ContractCardOptions = { "Always", "Never", "Fade after 15 s" };

	private static bool _installed;
	private static IHudSettingsHost _registeredHost;

	internal static void Install()
	{
		// Without this guard a second call would subscribe the handler again, and one capability
		// event would then register twice.
		if (_installed)
		{
			return;
		}
		_installed = true;
		ModuleCapabilityRegistry.CapabilityRegistered += OnCapabilityRegistered;
		TryRegister();
	}

	private static void OnCapabilityRegistered(string capabilityId)
	{
		// Ordinal match, so events for any other capability are ignored.
		if (string.Equals(capabilityId, CapabilityId, StringComparison.Ordinal))
		{
			TryRegister();
		}
	}

	private static void TryRegister()
	{
		var display = TelviVia.Bootstrap.ContractsBootstrap.ContractCardDisplay;
		var style = TelviVia.Bootstrap.ContractsBootstrap.ContractCardStyleConfig;
		// The bootstrap config entries may not exist yet; a later registration event for this
		// capability retries.
		if (display is null || style is null)
		{
			return;
		}
		// ReferenceEquals stops duplicate rows on a host already filled, while a new host instance
		// still gets them.
		if (!ModuleCapabilityRegistry.TryGet(CapabilityId, out IHudSettingsHost host) || ReferenceEquals(host, _registeredHost))
		{
			return;
		}
		try
		{
			host.Register(Section, new HudSettingsDropdown(
				"zenririx.contracted.contract-card", "Contract card",
				"Always keeps the contract card on screen; Never hides it; Fade after 15 s fades it 15 s after its last update.",
				ContractCardOptions,
				(int)(ContractCardMode)display.DefaultValue,
				() =>
				{
					var index = (int)TelviVia.Bootstrap.ContractsBootstrap.ContractCardDisplay.Value;
					// A stored mode outside the option list reads as index 0, "Always".
					return index >= 0 && index < ContractCardOptions.Length ? index : 0;
				},
				index =>
				{
					// Indices outside the three options are dropped, so the config never holds an
					// unlisted mode.
					if (index >= 0 && index < ContractCardOptions.Length)
					{
						TelviVia.Bootstrap.ContractsBootstrap.ContractCardDisplay.Value = (ContractCardMode)index;
					}
				},
				null));
			var styleRow = new HudSettingsDropdown(
				"zenririx.contracted.card-style", "Contract card style",
				"Framed draws a full frame around the contract card; Minimal draws a rule under its title; Bracket draws a bracket along its right edge.",
				ContractCardStyleSettings.Options,
				1,
				() => (int)ContractCardStyleSettings.Normalize((int)TelviVia.Bootstrap.ContractsBootstrap.ContractCardStyleConfig.Value),
				index =>
				{
					// Saving normalizes the index and ends any hover preview; the last callback
					// previews against the saved value.
					TelviVia.Bootstrap.ContractsBootstrap.ContractCardStyleConfig.Value = ContractCardStyleSettings.Normalize(index);
					ContractCardStyleSettings.ClearPreview();
				},
				index => ContractCardStyleSettings.SetPreview(index, TelviVia.Bootstrap.ContractsBootstrap.ContractCardStyleConfig.Value));
			styleRow.VisibleForThemes = new[] { HudTheme.Vanilla };
			styleRow.YieldsToImmersive = true;
			host.Register(Section, styleRow);
			_registeredHost = host;
		}
		catch (Exception exception)
		{
			if (LogGate.Once("Contracted.HudSettings.registerFailed", LogScope.Session))
			{
				TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning($"[Contracts] Registering the Contracted rows with the Y4NGZUI HUD settings page failed: {exception.Message}; the contract card options are missing from that page and keep their config values; check that the Y4NGZUI version matches this Contracted build.");
			}
		}
	}
}
