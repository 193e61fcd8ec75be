// Stands in for the ZENRIRIXCore shared library: the HUD contract-card data model that card sources publish and card views read.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIXCore.Modules.Hud
{
    public enum HudCheckState
    {
        Pending,
        Complete,
        Failed,
    }

    /// <summary>One checklist line of the card: its text and its mark.</summary>
    public readonly struct HudCheckRow
    {
        public HudCheckRow(string text, HudCheckState state)
        {
            Text = text;
            State = state;
        }

        public string Text { get; }

        public HudCheckState State { get; }
    }

    /// <summary>Everything a contract card shows; a source fills it and raises its change event.</summary>
    public sealed class HudContractCardState
    {
        public string Title;
        public string IconName;
        public readonly List<HudCheckRow> Objectives = new List<HudCheckRow>();
        public string Goal;
        public string GoalContext;
        public int MarksDone;
        public int MarksTotal;
        public string Timer;
        public bool HasSide;
        public HudCheckRow Side;
        /// <summary>-1 shows the whole side line.</summary>
        public int SideVisibleCharacters = -1;
        public string Fault;
        public string Result;
        public string BeltText;
        public bool BeltLethal;
    }

    /// <summary>Anything a HUD surface can be fed from; it raises Changed when what it holds changes.</summary>
    public interface IHudSurfaceSource
    {
        event Action Changed;
    }

    public interface IHudContractCardSource : IHudSurfaceSource
    {
        HudContractCardState Current { get; }
    }

    /// <summary>A themed contract-card attachment that lays the card out itself.</summary>
    public interface IHudContractCardView
    {
        /// <summary>The height the view wants; 0 or less when it has none.</summary>
        float PreferredHeight { get; }

        /// <summary>True while the height is an estimate the view may still revise.</summary>
        bool HeightIsProvisional { get; }

        /// <summary>Where the alert belt docks under the card; null when the view has no dock.</summary>
        RectTransform BeltDock { get; }
    }

    /// <summary>A themed round-end attachment that draws the whole report itself.</summary>
    public interface IHudRoundEndView
    {
    }
}
