/*
 * Enums for the contract HUD: bracket animation phases, colour roles, stacked line kinds and
 * markers, card display options, audio clips and the events that cue them, and side objective
 * stages. Three of them are flag sets whose powers of two combine.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Core;
using TelviVia.Core.Compatibility;

namespace TelviVia.Contracts._Shared
{
    internal enum ContractHudBracketPhase { Hidden, Tick, Grow, Built, Collapsing, Collapsed }

    /// <summary>
    /// Owners combine bitwise, e.g. Arrival | Side is 5.
    /// </summary>
    [Flags]
    internal enum ContractHudTypewriterOwner { None = 0, Arrival = 1, Objective = 2, Side = 4 }

    internal enum ContractHudColorRole { HudAccent, HudFrame, AccentDim, Warning, Danger }
    internal enum ContractHudStackLine { Title, Main, Status, SubHeader, SubRow, SubCompact }
    internal enum ContractHudStackMarker
    {
        None,
        Checkbox,
        Diamond,
        Warning
    }
    internal enum ContractHudSkinRepaint { None, Live }

    internal enum ContractCardMode { Always, Never, FadeAfter15Seconds }
    /// <summary>
    /// Presentation adds Themed and Off around the three style names, so the shared names differ in
    /// number. Framed is 1 here but 0 in ContractCardStyle, so a plain cast between the two does
    /// not map by name.
    /// </summary>
    internal enum ContractCardPresentation { Themed, Framed, Minimal, Bracket, Off }
    internal enum ContractCardStyle { Framed, Minimal, Bracket }

    internal enum ContractHudAudioClip
    {
        None,
        Scan,
        ScrapTally,
        ScrapFinish,
        TipFirst,
        WarningFirst,
        CollectedScrapSmall,
        DecreaseXp,
        NewObjective,
        Click2,
        Click3,
        Submit4,
        Submit5
    }

    internal enum ContractHudAudioKind
    {
        Arrival,
        ObjectiveAdvance,
        ObjectiveComplete,
        OptionalReveal,
        PityBlink,
        FaultReveal,
        SideComplete,
        EscalationArrived,
        EscalationAdvanced,
        EscalationFailed,
        ObjectiveFailed,
        ObjectiveFinalComplete
    }

    /// <summary>
    /// Example: Show | Warning is 5; None means no cue.
    /// </summary>
    [Flags]
    internal enum ContractHudBeltCues { None = 0, Show = 1, Escalate = 2, Warning = 4, Hide = 8 }

    /// <summary>
    /// Edges combine the same way, e.g. Arrived | Failed is 10.
    /// </summary>
    [Flags]
    internal enum ContractHudBeltEdges { None = 0, LineAdded = 1, Arrived = 2, Advanced = 4, Failed = 8 }

    internal enum ContractHudSectionsOnlyClose { Keep, Fade, Immediate }
    internal enum ContractHudSideKind { Optional, Fault }
    internal enum ContractHudSideStage { Hidden, Shown, Recovered, Fading, Collapsed }
    internal enum ContractHudStepCue { None, Intermediate, Final, Failed }
}
