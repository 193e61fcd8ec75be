using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// The force calls other plug-ins make (RoundSetupContractDebugApi, RoundSetupEscalationDebugApi): what they answer,
  /// and the forced contract and escalation in the round played next.
  /// </summary>
  [Collection("Host")]
  public class ForceCallTests
  {
    public ForceCallTests(HostFixture fixture) { }

    // Job: a contract forced on a moon and an escalation armed for the next landing. The terminal lists the forced
    // contract, the landed round's monitor names it and the Stranger's alert rises once it hunts; after the round a
    // one-landing force is spent, a sticky one stays for the landings after.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AForcedContractAndAnArmedEscalationArePlayedOnTheNextLanding(bool sticky)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      var game = round.Game;

      Assert.Equal("ok: Survey is forced on 220 Assurance for " + (sticky ? "every landing there until cleared" : "the next landing")
        + " and applies now.", RoundSetupContractDebugApi.ForceContract("assurance", "survey", sticky));
      Assert.Equal("ok: The Stranger is armed for " + (sticky ? "every landing from the next landing until cleared" : "the next landing")
        + " and starts 1 s after the escalation roll.", RoundSetupEscalationDebugApi.Arm("Stranger", 1f, sticky));
      Assert.Contains("Contract: Survey — Assurance", game.Type("contractlist"));

      round.Land("assurance");

      Assert.Contains("CONTRACT:</color> <color=#00FF0D>Survey</color>", CoreRound.Screen());
      Assert.True(game.RunUntil(() => CoreRound.Screen().Contains("THE STRANGER · IT IS HUNTING YOU"), 10f));
      round.Leave();
      Assert.Contains("SURVEY · ", CoreRound.Screen());
      Assert.True(game.RunUntil(() => game.Start.inShipPhase, 30f));

      Assert.Equal(sticky, RoundSetupContractDebugApi.GetStateJson().Contains("\"contract\":\"Survey\",\"sticky\":true"));
      Assert.Equal(sticky, RoundSetupEscalationDebugApi.GetStateJson().Contains("\"armed\":{\"kind\":\"Stranger\""));
    }

    // Rule: a force that names no moon, an unknown moon or level id, a contract by id or by an unknown name, or the
    // company moon is refused with the reason, and nothing is forced.
    [Theory]
    [InlineData("", "Survey", "No moon was named.")]
    [InlineData("Mars", "Survey", "No moon is named 'Mars'.")]
    [InlineData("7", "Survey", "No moon has level id 7.")]
    [InlineData("Assurance", "3", "Contracts are forced by name, not by id ('3').")]
    [InlineData("Assurance", "Salvage", "No selectable contract is named 'Salvage'.")]
    [InlineData("gordion", "Survey", "The moon 71 Gordion never takes a contract.")]
    public void AForceThatCannotApplyIsRefusedWithItsReason(string moon, string contract, string reason)
    {
      using var round = new CoreRound("71 Gordion", "41 Experimentation", "220 Assurance");
      Assert.NotNull(round.Game); // the host's game is up

      Assert.Equal("refused: " + reason, RoundSetupContractDebugApi.ForceContract(moon, contract, false));

      Assert.Contains("\"forced\":[]", RoundSetupContractDebugApi.GetStateJson());
      Assert.Equal("ok: No contract was forced.", RoundSetupContractDebugApi.ClearForcedContract("all"));
    }
  }
}
