/*
 * Builds and runs a contract card on the in-game HUD as a singleton MonoBehaviour. It creates a
 * card hierarchy under the vanilla HUD container, or under a fallback overlay canvas. An arrival
 * wipes the card in at screen centre, flies it to the top-right corner and types the objective;
 * then a loop polls contract, escalation and side-objective state every 0.25 s to repaint the
 * rows, a status block, an alert belt and up to three side sections. Update runs the per-frame
 * work in a fixed order: style changes, fonts, row cues, side sections, pending remeasures, style
 * chrome, the card-mode fade and the vanilla control-tip shift. Coroutine handles double as busy
 * flags, which CardStyleApplySafe and LiveCardAtRest read before a restyle or remeasure may touch
 * the layout. Card content is mirrored into _cardSource for a themed card view, and the card's
 * footprint is pushed to ContractHudLayoutBridge so prompts beneath can clear it.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ZENRIRIXCore.Modules.ShipSystems;
using TelviVia.Core.Compatibility;
using TelviVia.Experience.Fonts;
using TelviVia.Experience.UITheme;
using TelviVia.Escalations._Shared;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Singleton component: Awake destroys the GameObject of any second instance, and the surviving
    /// one is kept across scene loads with DontDestroyOnLoad.
    /// </summary>
    internal class ContractHUDManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only while it still points at this object, so
        /// a destroyed duplicate cannot null out the live instance.
        /// </summary>
        internal static ContractHUDManager Instance { get; private set; }

    /// <summary>
    /// CanvasGroup on the card object itself, below the shell group; its alpha is the card-mode
    /// alpha multiplied by the flicker alpha, written by WriteModeGroupAlpha.
    /// </summary>
    private CanvasGroup _modeGroup;
    /// <summary>
    /// Last ReleasesFootprint result seen by TickCardMode; only a change of this value stops the
    /// typewriter sound and re-sends the reserved prompt top.
    /// </summary>
    private bool _cardModeReleasesFootprint;
    /// <summary>
    /// The title string CardTitle last converted, compared by reference so the tag-stripping pass
    /// reruns only when a different string object is assigned to the title text.
    /// </summary>
    private string _cardTitleShown;
    /// <summary>
    /// Set by NoteCardHeight while a themed view reports its height as provisional; while true,
    /// Update calls SettleProvisionalCardHeight every frame until the view commits.
    /// </summary>
    private bool _cardHeightProvisional;
    /// <summary>
    /// Together with the _logged* height and plate fields, holds the last values LogCardSize wrote,
    /// so an unchanged measurement is not logged again.
    /// </summary>
    private bool _loggedProvisional;

    /// <summary>
    /// Vertical gap in card units between the main rows and the status block; it is added only when
    /// the status block has height.
    /// </summary>
    private const float StatusBlockGap = 4f;
    /// <summary>
    /// Status and stacked sub-block text size in card units; the legacy, non-stacked layout uses
    /// LegacySideFontSize for side rows instead.
    /// </summary>
    private const float StatusFontSize = 21.333334f;
    private const float SubBlockFontSize = 21.333334f;
    private const float LegacySideFontSize = 22f;
    private const float DockedTitleFontSize = 32f;
    /// <summary>
    /// Passed as the wrap width to GetPreferredValues when a block's natural, unwrapped width or
    /// height is wanted; no rendered line reaches it.
    /// </summary>
    private const float UnwrappedExtent = 4000f;
    /// <summary>
    /// StatusLineIdentity hashes only the text before the last occurrence of this separator, so the
    /// value after it can change without changing the row's identity.
    /// </summary>
    private const string StatusValueSeparator = " · ";

    /// <summary>
    /// Accent line drawn under the title in the Minimal presentation; its Fill runs from 0 to 1 as
    /// TickStyleChrome draws it in.
    /// </summary>
    private ContractHudRuleGraphic _titleRule;
    private RectTransform _titleRuleRect;
    private ContractHudBracketGraphic _mainBracket;
    /// <summary>
    /// Unscaled time of the last OnCardSettled; the arrival typewriter and chrome delays are
    /// measured from it.
    /// </summary>
    private float _settledAt;
    /// <summary>
    /// Set by StartStyleChrome; TickBracket starts a sub bracket for a newly shown section only
    /// while this is true and the card is showing.
    /// </summary>
    private bool _chromeLive;
    /// <summary>
    /// Horizontal offset the flicker has currently added to the card's anchored position;
    /// SetFlicker moves the card by the difference so it can later be taken back out exactly.
    /// </summary>
    private float _flickerOffset;

    /// <summary>
    /// Root under the HUD parent, scaled so that it is always ReferenceHeight units tall; the card
    /// and all its measurements live in these units.
    /// </summary>
    private RectTransform _adapterRoot;
    /// <summary>
    /// Parent the shell was last built under; EnsureCardShellBuilt rebuilds when the resolved
    /// parent differs from it.
    /// </summary>
    private Transform _attachedParent;
    private Canvas _fallbackCanvas;
    /// <summary>
    /// Root canvas above the parent, used for its scaleFactor and as the start of the screen-space
    /// conversions in the control-tip measurements.
    /// </summary>
    private Canvas _hostCanvas;
    /// <summary>
    /// Parent size last applied by ApplyUnitAdapter; a change of less than half a unit is ignored
    /// so layout jitter does not rescale the root.
    /// </summary>
    private Vector2 _adapterParentSize;
    /// <summary>
    /// Shell CanvasGroup: the arrival sets it to 1 and the hide fade lowers it to 0; the card-mode
    /// fade writes _modeGroup instead, so the two never fight over one alpha.
    /// </summary>
    private CanvasGroup _canvasGroup;
    private RectTransform _cardRect;
    /// <summary>
    /// RectMask2D on the card whose top padding shrinks from the full canvas height to 0 during the
    /// arrival wipe; disabled outside the wipe.
    /// </summary>
    private RectMask2D _arrivalMask;
    /// <summary>
    /// Height the arrival flight is heading to, side sections and themed view included;
    /// UpdateReservedPromptTop reads it while the card is not yet settled.
    /// </summary>
    private float _arrivalDockedHeight;
    /// <summary>
    /// Docked height without side sections, measured once per arrival; a positive value marks the
    /// window in which ResizeLiveCard only moves the arrival's destination.
    /// </summary>
    private float _arrivalBaseHeight;
    /// <summary>
    /// True when belt segments existed when the arrival measured, so BeltShownOrReserved counts the
    /// belt before the card has settled.
    /// </summary>
    private bool _arrivalBeltReserved;
    /// <summary>
    /// True while the arrival has the frame glowing white; ClearArrivalReveal and the arrival loop
    /// reapply the theme to take the glow back off.
    /// </summary>
    private bool _arrivalFlashing;
    private RectTransform _titleRect;
    private RectTransform _objectiveRect;
    private TextMeshProUGUI _titleText;
    private TextMeshProUGUI _objectiveText;
    /// <summary>
    /// Looping 2D source shared by every typewriter; which owners hold it is tracked by
    /// _typewriterLoop.
    /// </summary>
    private AudioSource _typewriterAudioSource;
    private AudioClip _typewriterClip;
    /// <summary>
    /// Set when the custom clip could not be found or decoded; PlayTypewriterSound then falls back
    /// to the vanilla dialogue bleep.
    /// </summary>
    private bool _typewriterAudioLoadFailed;
    /// <summary>
    /// Static, so the fallback warning is logged at most once per process, even across recreated
    /// instances.
    /// </summary>
    private static bool _typewriterFallbackWarningLogged;
    /// <summary>
    /// Arrival coroutine; non-null from ShowContract until the arrival starts the live loop, and
    /// read by many paths as "an arrival owns the geometry".
    /// </summary>
    private Coroutine _animCoroutine;
    /// <summary>
    /// The 0.25 s polling loop started after the arrival or by a sections-only open.
    /// </summary>
    private Coroutine _liveCoroutine;
    private Coroutine _loadTypewriterAudioCoroutine;
    /// <summary>
    /// AnimateObjectiveAdvance while it runs; StopObjectiveTypewriter stops it and clears
    /// _presentationBusy.
    /// </summary>
    private Coroutine _objectiveTypeCoroutine;
    private Coroutine _layoutTweenCoroutine;
    private Coroutine _fadeCoroutine;
    private Coroutine _textSwapFadeCoroutine;
    /// <summary>
    /// Set once EnsureVanillaFont has assigned fonts while the HUD fonts it needs existed; cleared
    /// when a new shell is built so the new texts are fonted again.
    /// </summary>
    private bool _vanillaFontVerified;
    /// <summary>
    /// Set when a restyle or re-show happened while the card was busy; Update remeasures once
    /// LiveCardAtRest becomes true.
    /// </summary>
    private bool _restyleRemeasurePending;
    /// <summary>
    /// Set after the shell is built and cleared when BuildCardSections adds the belt and side
    /// sections, so those two steps can run on different frames.
    /// </summary>
    private bool _cardSectionsPending;
    /// <summary>
    /// Set once SetBorderVisible has collected the card's Border* children; cleared when a new
    /// shell is built.
    /// </summary>
    private bool _borderObjectsCached;
    private bool _borderVisible;
    private string _cachedTitle;
    private bool _cachedTitleStruck;
    /// <summary>
    /// Delegate reading HUDManager's hudHidden field, resolved lazily once by IsVanillaHudHidden;
    /// stays null if the lookup threw.
    /// </summary>
    private static AccessTools.FieldRef<HUDManager, bool> _hudHiddenRef;
    private static bool _hudHiddenRefResolved;
    /// <summary>
    /// True from the start of an arrival or sections-only open until HideCard; LiveUpdateLoop exits
    /// when it turns false.
    /// </summary>
    private bool _isShowing;
    /// <summary>
    /// Arrival progress value; Begin resets it to unsettled and Dock marks the card settled in the
    /// corner.
    /// </summary>
    private ContractHudArrivalState _arrivalState;
    /// <summary>
    /// Chooses the compact minimum height in MeasureStockCardSize; the arrival and the advance
    /// animation turn it off while they show the expanded card.
    /// </summary>
    private bool _isCompact;
    /// <summary>
    /// Contract shown on the card; None with salvage support shows the "SALVAGE" card.
    /// </summary>
    private MoonContractType _displayedContract;
    /// <summary>
    /// Level and landing day on which the card was skipped or hidden for lack of a contract;
    /// RestoreSalvageCardForOrdinaryMoon reopens it only for that same level object and day, and
    /// Hide clears both.
    /// </summary>
    private SelectableLevel _noContractSkipLevel;
    private int _noContractSkipDay = -1;

    /// <summary>
    /// Docked card scale; the arrival flies from ContractHudArrival.IntroScale down to it, and
    /// LogCardSize multiplies plate units by it to report pixels, e.g. 400 units log as 300 px.
    /// </summary>
    private const float SettledScale = 0.75f;
    private const float LiveCardBeltGap = 6f;
    /// <summary>
    /// Passed to ContractHudSkinPolicy.ReservedPromptTop as the clearance between the card's bottom
    /// and the prompts it reserves room for.
    /// </summary>
    private const float LiveCardPromptClearance = 18f;
    /// <summary>
    /// Duration of the size tween and the side-row pop; with the smoothstep ease both reach their
    /// midpoint at 0.12 s.
    /// </summary>
    private const float LayoutTweenDuration = 0.24f;
    /// <summary>
    /// Per-character step of every typewriter; a 40-character line takes about 1.8 s.
    /// </summary>
    private const float TypewriterCharDelay = 0.045f;
    private const float TypewriterPitch = 0.7f;
    private const float TypewriterVolume = 0.55f;
    private const float TextSwapFadeDuration = 0.15f;
    /// <summary>
    /// Gap in card units between the docked card and the top-right safe-area corner.
    /// </summary>
    private const float CornerMargin = 24f;
    /// <summary>
    /// Fraction of GameplayHudMotion's offset the docked card follows; an offset of (10, -5) moves
    /// the card by (6.2, -3.1).
    /// </summary>
    private const float ContractMotionScale = 0.62f;
    private const string TypewriterClipFileName = "digital_text_sequence_terminal_01.wav";
    /// <summary>
    /// Every adapter root is this many units tall, so the card has the same size relative to the
    /// screen at any resolution.
    /// </summary>
    private const float ReferenceHeight = 1080f;
    /// <summary>
    /// Stage count reported in RunLobbyWarmStage's log; stages 0, 1 and 2 are handled there.
    /// </summary>
    internal const int LobbyWarmStageCount = 3;

    /// <summary>
    /// Icon left of the title; SelectContractIcon picks its shape from the displayed contract.
    /// </summary>
    private ContractHudLineArt _contractIcon;
    /// <summary>
    /// Line art bound to the objective text that draws its row markers; AnimateObjectiveAdvance
    /// drives its CheckProgress from 0 to 1 to tick a completed row.
    /// </summary>
    private ContractHudLineArt _objectiveMarks;
    private RectTransform _iconRect;
    /// <summary>
    /// Objective the live card last selected; RenderLivePanel compares it with the new selection to
    /// detect a completed step.
    /// </summary>
    private MoonContractObjective? _activeObjective;
    /// <summary>
    /// True while the selected objective reports drive-departed; the title is then built struck and
    /// coloured with the dim role.
    /// </summary>
    private bool _titleStruck;
    /// <summary>
    /// True while AnimateObjectiveAdvance runs; RenderLivePanel then returns early unless the newly
    /// selected objective has failed.
    /// </summary>
    private bool _presentationBusy;
    /// <summary>
    /// Header pose between 1, the centred arrival header, and 0, the docked header; ApplyCardLayout
    /// reapplies it whenever the size changes.
    /// </summary>
    private float _headerExpansion;
    /// <summary>
    /// Watches the main objective rows for changes, runs their cues and exposes the glow that
    /// drives the frame.
    /// </summary>
    private ContractHudRowCueRenderer _rowCues;
    private ContractHudFrame _cardFrame;
    /// <summary>
    /// Current frame glow amount and whether it is a failure glow; ReapplyCardGlow and
    /// ApplyMainBracketColour blend with them.
    /// </summary>
    private float _cardGlow;
    private bool _cardGlowFailure;
    /// <summary>
    /// Set by TickRowCues on any frame the HUD audio is not visible; ConsumeChangeDetection passes
    /// it to TransitionAudible and clears it.
    /// </summary>
    private bool _audioHiddenSinceLastPoll;
    /// <summary>
    /// Result of the last ConsumeChangeDetection; RenderLivePanel hands it to
    /// AnimateObjectiveAdvance, which plays its tick only when this is true.
    /// </summary>
    private bool _audioEligibleForLastPoll;

    /// <summary>
    /// Set when a restyle arrives during a side reveal; RemeasureAfterRestyle remeasures the side
    /// text once the card is at rest.
    /// </summary>
    private bool _sideRemeasurePending;
    /// <summary>
    /// SideSectionHeight at the last resize; -1 guarantees the next TickSideSection sees a change
    /// and resizes.
    /// </summary>
    private float _sideAppliedHeight;
    /// <summary>
    /// Unscaled time of the next local side-section poll; TickSideSection advances it by
    /// LocalSidePollSeconds after each poll.
    /// </summary>
    private float _nextSidePollAt;

	/// <summary>
	/// Falls back to Always when the bootstrap or its config entry is missing.
	/// </summary>
	private static ContractCardMode CardMode =>
		TelviVia.Bootstrap.ContractsBootstrap.ContractCardDisplay?.Value
		?? ContractCardMode.Always;

	// Only release the card's footprint when the mode can leave the card hidden between uses.
	private bool CardModeHidesLiveCard => ContractCardModeFade.ReleasesFootprint(CardMode);

	// The presentation fade is a child of the shell's CanvasGroup so a mode fade never
	// overwrites the shell group's hide/arrival control of the same property.
	private void BuildCardModeGroup(GameObject card)
	{
		_modeGroup = card.AddComponent<CanvasGroup>();
		_modeGroup.interactable = false;
		_modeGroup.blocksRaycasts = false;
		_modeGroup.alpha = 1f;
		// Mirrors the value written to _modeGroup so WriteModeGroupAlpha can skip redundant
		// writes.
		_modeGroupAlpha = 1f;
	}

	// One card per awake interval: whatever the surface publishes after this, including its
	// own close, is observed and ignored.
	private void WakeCardMode(bool snap)
	{
		// Wake stamps the realtime clock; a snap wake also recomputes the alpha at once in the
		// branch below.
		_cardModeFade.Wake(Time.realtimeSinceStartup, snap);
		if (snap)
		{
			// Take the opaque value this frame. The per-frame tick runs on another Unity phase
			// and can be the close tick that released the caller's window.
			TickCardMode(0f);
		}
	}

	/// <summary>
	/// Called by ShowContract and OpenSectionsOnlyCard, so every newly opened card starts from a
	/// fresh content baseline and opaque.
	/// </summary>
	private void OpenCardMode()
	{
		// Every open reseeds the content baseline alongside the window, so a stale seed
		// cannot lift on the next unchanged observation.
		_cardModeFade.ReseedContent();
		WakeCardMode(snap: true);
	}

	// Semantic content the fade observes every frame it could be fading, whatever path
	// later repaints the card. The caller supplies the rows it has already resolved.
	private void ObserveCardModeContent(IReadOnlyList<MoonContractObjective> objectives)
	{
		// The key combines the contract id with the resolved rows; the fade compares it with the
		// previous observation at this realtime.
		_cardModeFade.ObserveContent(
			ContractCardModeFade.ContentKey((int)_displayedContract, objectives),
			Time.realtimeSinceStartup);
	}

	/// <summary>
	/// Runs every Update with the unscaled frame time, and from WakeCardMode with zero so a snap
	/// takes effect in the calling frame.
	/// </summary>
	private void TickCardMode(float deltaTime)
	{
		// The mode is read once so the alpha step and the footprint decision below use the same
		// setting.
		var mode = CardMode;
		_cardModeAlpha = _cardModeFade.Step(mode, Time.realtimeSinceStartup, deltaTime);
		WriteModeGroupAlpha();

		var releasesFootprint = ContractCardModeFade.ReleasesFootprint(mode);
		// Only a change of the footprint decision goes on; an unchanged decision costs nothing
		// more per frame.
		if (releasesFootprint == _cardModeReleasesFootprint)
		{
			return;
		}

		_cardModeReleasesFootprint = releasesFootprint;
		if (releasesFootprint)
		{
			// A card that may now be hidden between uses must not keep looping the typewriter;
			// PlayTypewriterSound also refuses while the mode can hide the card.
			StopTypewriterSound();
		}

		// The footprint release has to reach the prompt bridge directly.
		if (_adapterRoot != null && _adapterRoot.gameObject.activeSelf)
		{
			// UpdateReservedPromptTop reads CardModeHidesLiveCard, so it has to run here for the
			// released or reclaimed footprint to reach prompts this frame.
			UpdateReservedPromptTop();
		}
	}

	private void WriteModeGroupAlpha()
	{
		// Both factors multiply: a mode alpha of 0.5 with a flicker alpha of 0.8 writes 0.4.
		var alpha = _cardModeAlpha * _flickerAlpha;
		if (_modeGroup == null || alpha == _modeGroupAlpha)
		{
			return;
		}

		_modeGroup.alpha = alpha;
		_modeGroupAlpha = alpha;
	}

	/// <summary>
	/// Snapshots the card into _cardSource for a themed view: contract, plain title, the first
	/// shown optional section, the fault text, the belt's line and the optional section's reveal
	/// progress.
	/// </summary>
	private void PublishCardSource()
	{
		if (!_isShowing)
		{
			// Hard-hide and unload paths tear the card down in place.
			_cardSource.PublishHidden();
			return;
		}

		// A sections-only card has no title or main rows, so staged main content is cleared and a
		// null title is sent.
		if (_sectionsOnly)
		{
			_cardSource.ClearStaged();
		}

		// The lethal flag is sent only alongside belt text, so a hidden belt cannot leave a lethal
		// tint on the view.
		var beltText = _alertBelt.IsActive ? _alertBelt.PassText : null;
		var optionalSlot = CardSectionSlot(ContractHudSideKind.Optional);
		var faultSlot = CardSectionSlot(ContractHudSideKind.Fault);
		_cardSource.Publish(
			_displayedContract,
			_sectionsOnly ? null : CardTitle(),
			optionalSlot >= 0,
			optionalSlot >= 0 ? _cardSections[optionalSlot] : default(HudCheckRow),
			faultSlot >= 0 ? _cardFault : null,
			null,
			beltText,
			beltText != null && _alertBelt.HasLethal,
			optionalSlot >= 0 ? CardSideVisibleCharacters(optionalSlot) : -1);
	}

	/// <summary>
	/// Translates the slot's reveal state into the visible-character count the themed view should
	/// show: pending or opening counts as not yet revealed, typing passes the typewriter's
	/// progress, and otherwise the text's own limit applies.
	/// </summary>
	private int CardSideVisibleCharacters(int i)
	{
		var slot = _sideSlots[i];
		var revealing = _sideRevealSlot == i;
		var typing = revealing && _sideRevealCoroutine != null && !_sideRevealOpening;
		return ContractHudSideRevealPolicy.CardVisibleCharacters(
			slot.RevealPending || (revealing && _sideRevealOpening),
			typing,
			slot.Text != null ? slot.Text.maxVisibleCharacters : int.MaxValue);
	}

	/// <summary>
	/// Returns the first slot of the kind that currently has height, or -1. Slots 1 and 2 are both
	/// Optional, so the crashed-ship slot is chosen only while slot 1 has no height.
	/// </summary>
	private int CardSectionSlot(ContractHudSideKind kind)
	{
		for (var i = 0; i < _sideSlots.Length; i++)
		{
			if (_sideSlots[i].Kind == kind && SideSlotHeight(i) > 0f)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Called from RebuildSideText(i), so the themed view's row and fault text are staged together
	/// with the slot's text.
	/// </summary>
	private void StageCardSection(int i, ContractHudSideSection section)
	{
		_cardSections[i] = ContractHudCardRows.Row(section.Row);
		if (_sideSlots[i].Kind == ContractHudSideKind.Fault)
		{
			_cardFault = ContractHudCardRows.Fault(section.Title, _cardSections[i]);
		}
	}

	/// <summary>
	/// Converts only when a different string object is on the title, e.g. a struck
	/// "&lt;s&gt;SURVEY&lt;/s&gt;" title is sent as "SURVEY".
	/// </summary>
	private string CardTitle()
	{
		var shown = _titleText != null ? _titleText.text : null;
		if (!ReferenceEquals(shown, _cardTitleShown))
		{
			_cardTitleShown = shown;
			_cardTitle = ToPlainObjectiveText(shown);
		}
		return _cardTitle;
	}

	/// <summary>
	/// Publishes first so a themed view measures the current content, derives the height from the
	/// stock height and the view, then records whether the view still calls its height provisional.
	/// </summary>
	private float CardHeight(float stockHeight)
	{
		var attachment = ReplayedCard();
		var height = ContractHudCardSource.CardHeight(stockHeight, attachment);
		NoteCardHeight(attachment);
		return height;
	}

	/// <summary>
	/// Docked arrival height: the arrival's base height plus the current side sections, passed
	/// through the themed view like any other card height.
	/// </summary>
	private float ArrivalDockedHeight()
	{
		return CardHeight(ContractHudArrival.ArrivalDestinationHeight(_arrivalBaseHeight, SideSectionHeight));
	}

	/// <summary>
	/// Height after a belt change, derived from the card's current height rather than a fresh text
	/// measurement.
	/// </summary>
	private float BeltChangedCardHeight()
	{
		var attachment = ReplayedCard();
		var height = ContractHudCardSource.BeltChangedHeight(_cardRect.sizeDelta.y, attachment);
		NoteCardHeight(attachment);
		return height;
	}

	/// <summary>
	/// Only a contract card view receives a fresh publish before measuring; other attachments are
	/// returned untouched.
	/// </summary>
	private HudSurfaceAttachment ReplayedCard()
	{
		var attachment = _themeBinding.Card.Attachment;
		if (attachment is IHudContractCardView)
		{
			PublishCardSource();
		}
		return attachment;
	}

	/// <summary>
	/// Cleared for any attachment that is not a contract card view, so only such views can hold the
	/// card in the provisional state.
	/// </summary>
	private void NoteCardHeight(HudSurfaceAttachment card)
	{
		_cardHeightProvisional = card is IHudContractCardView view && view.HeightIsProvisional;
	}

	/// <summary>
	/// Promotes the committed height once the view stops reporting provisional, resizing the card
	/// with animation to the last live text.
	/// </summary>
	private void SettleProvisionalCardHeight()
	{
		// Only promote the seam at rest or mid-arrival, where the arrival owns geometry.
		if (!(_isShowing && _animCoroutine != null && _arrivalBaseHeight > 0f) && !LiveCardAtRest)
		{
			return;
		}
		if (!(_themeBinding.Card.Attachment is IHudContractCardView card))
		{
			_cardHeightProvisional = false;
			return;
		}
		// PreferredHeight is read and discarded before HeightIsProvisional is checked; only the
		// provisional result decides what happens next.
		_ = card.PreferredHeight;
		if (card.HeightIsProvisional)
		{
			return;
		}
		_cardHeightProvisional = false;
		ResizeLiveCard(_lastLiveText, animate: true);
	}

	/// <summary>
	/// Called once from TypeArrivalMainRow after the first typed step, so a themed view can settle
	/// its height on the text it now holds.
	/// </summary>
	private void RemeasureArrivedCard(string objective)
	{
		if (_themeBinding.Card.Attachment is IHudContractCardView)
		{
			ResizeLiveCard(objective, animate: true);
		}
	}

	/// <summary>
	/// Logs the stock height, the view's preferred height, whether it is provisional and the belt
	/// dock width, only when one of the four changed since the last line.
	/// </summary>
	private void LogCardSize(float stockHeight)
	{
		if (!(_themeBinding.Card.Attachment is IHudContractCardView view))
		{
			return;
		}

		var preferred = view.PreferredHeight;
		var provisional = view.HeightIsProvisional;
		var dock = view.BeltDock;
		var plateUnits = dock != null ? dock.rect.width : 0f;
		// Exact float equality is intended here: the same measurement twice must not log twice.
		if (stockHeight == _loggedStockHeight
			&& preferred == _loggedPreferredHeight
			&& plateUnits == _loggedPlateUnits
			&& provisional == _loggedProvisional)
		{
			return;
		}

		_loggedStockHeight = stockHeight;
		_loggedPreferredHeight = preferred;
		_loggedPlateUnits = plateUnits;
		_loggedProvisional = provisional;
		TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(string.Format(
			CultureInfo.InvariantCulture,
			"[MoonContracts] card size: stock={0:0.#} preferred={1:0.#} provisional={2} plate={3:0}px ({4:0.#}cu)",
			stockHeight, preferred, provisional ? "true" : "false",
			plateUnits * SettledScale, plateUnits));
	}

	// Every presentation but Off lays the card out as a stack of blocks.
	private bool StackStyled => _presentation != ContractCardPresentation.Off;

    /// <summary>
    /// Both presentations draw the card without its frame; ApplySideSectionTheme also makes the
    /// section dividers transparent for them.
    /// </summary>
    private bool StyleHidesFrame =>
        _presentation == ContractCardPresentation.Minimal
        || _presentation == ContractCardPresentation.Bracket;

    private ContractHudCardMetrics CardMetrics =>
        ContractHudCardMetrics.For(_presentation);

    /// <summary>
    /// Applied presentation; _presentationTarget is the resolved setting, and _presentationPending
    /// is true while the two differ and the change still waits for a safe frame.
    /// </summary>
    private ContractCardPresentation _presentation = ContractCardPresentation.Off;
    private ContractCardPresentation _presentationTarget = ContractCardPresentation.Off;
    private bool _presentationPending;
    /// <summary>
    /// Style last sent to the belt, compared so SetStyle runs only on a change.
    /// </summary>
    private ContractCardPresentation _beltStyle = ContractCardPresentation.Off;
    /// <summary>
    /// Last stock-face decision for the belt's fonts; ReFaceBelt compares BeltStockFace against it.
    /// </summary>
    private bool _beltStockFace;
    /// <summary>
    /// Compaction currently applied to the sub-block text; SubBlocksCompact is the wanted value and
    /// TickCardStyle flips this one when the card allows.
    /// </summary>
    private bool _subCompact;
    /// <summary>
    /// Theme inks cached by RebuildCardInks for the stacked row formatters.
    /// </summary>
    private ContractHudStackInks _cardInks;
    private TextMeshProUGUI _statusText;
    private RectTransform _statusRect;
    /// <summary>
    /// Cross-fade of the status block; ShowStatusBlock never starts a second one while this is set.
    /// </summary>
    private Coroutine _statusFadeCoroutine;
    /// <summary>
    /// True once the running fade has swapped in the new text, so ShowStatusBlock may write the
    /// corrected text directly.
    /// </summary>
    private bool _statusFadeSwapped;
    // The coroutine reference clears when the wait returns, before the finish writes later in
    // the same frame; this flag carries the span across that boundary for reentrant callers.
    private bool _statusFadeRunning;
    /// <summary>
    /// Identity hash of the composed status block; _statusShownIdentity is the identity on screen,
    /// and a difference means rows were added, removed or reordered.
    /// </summary>
    private int _statusIdentity;
    private int _statusShownIdentity;
    /// <summary>
    /// Heights in card units measured in the latest stacked or legacy measurement; LayoutStatusText
    /// and StoreStackLayout place the blocks from them.
    /// </summary>
    private float _mainBlockHeight;
    private float _statusBlockHeight;
    /// <summary>
    /// Geometry the brackets read every frame; StoreStackLayout rewrites it on each
    /// ApplyCardLayout.
    /// </summary>
    private CardStackLayout _stackLayout;
    /// <summary>
    /// A legacy card is a fixed 500 units wide; a stacked card takes the width tracker's current
    /// width.
    /// </summary>
    private float CurrentCardWidth => StackStyled ? _widthTracker.Current : 500f;

    /// <summary>
    /// Width left for wrapped text between the side paddings, used to measure side sections at the
    /// width they will be drawn.
    /// </summary>
    private float CardTextRoom => ContractHudCardWidth.TextRoom(
        CurrentCardWidth, CardMetrics.SidePadding, 0f);

    // Held while the belt is shown or reserved, so the sub text does not re-wrap
    // mid-announcement.
    private bool SubBlocksCompact => StackStyled && !_themeBinding.Belt.IsThemed && BeltShownOrReserved;

    // A stacked card whose belt is not themed draws the belt in the stock face.
    private bool BeltStockFace => StackStyled && !_themeBinding.Belt.IsThemed;

    /// <summary>
    /// Whether a presentation change may be applied now without tearing an animation: a hidden card
    /// only waits for its fade, a shown card waits for the arrival, an advance, the objective
    /// typewriter, a swap fade and a side reveal.
    /// </summary>
    private bool CardStyleApplySafe
    {
        get
        {
            if (!_isShowing)
            {
                return _fadeCoroutine == null;
            }
            return _animCoroutine == null
                && !_presentationBusy
                && _objectiveTypeCoroutine == null
                && _textSwapFadeCoroutine == null
                && _sideRevealCoroutine == null;
        }
    }

    /// <summary>
    /// Runs first in Update: a pending presentation applies when safe, the belt follows the card
    /// style, and the sub-block compaction flips only when no arrival or side reveal is running.
    /// </summary>
    private void TickCardStyle()
    {
        ApplyPendingCardPresentation(restyleLiveCard: true);
        ApplyBeltStyle();
        if (SubBlocksCompact != _subCompact && _animCoroutine == null && _sideRevealCoroutine == null)
        {
            SetSubCompaction(!_subCompact, resize: true);
        }
    }

    /// <summary>
    /// Resolves the configured style, the preview and whether the card is themed into a target
    /// presentation; a missing setting uses the default style.
    /// </summary>
    private void ResolveCardStyleTarget()
    {
        var setting = TelviVia.Bootstrap.ContractsBootstrap.ContractCardStyleConfig;
        var target = ContractCardStyleSettings.Resolve(
            (ContractCardStyle?)((int?)setting?.Value) ?? ContractCardStyleSettings.Default,
            ContractCardStyleSettings.Preview,
            _themeBinding.Card.IsThemed);
        // Pending is recomputed only when the target moves; moving back to the applied
        // presentation clears it.
        if (target == _presentationTarget)
        {
            return;
        }
        _presentationTarget = target;
        _presentationPending = target != _presentation;
    }

    /// <summary>
    /// The per-frame and post-animation path: applies the target only while CardStyleApplySafe
    /// holds, so a busy card picks it up later.
    /// </summary>
    private void ApplyPendingCardPresentation(bool restyleLiveCard)
    {
        ResolveCardStyleTarget();
        if (_presentationPending && CardStyleApplySafe)
        {
            ApplyCardPresentation(restyleLiveCard);
        }
    }

    // Used where a card is (re)opened: the pending presentation applies at once rather than
    // waiting for a safe frame.
    private void ApplyCardPresentationNow()
    {
        // Resolves first so a setting changed while the card was closed is picked up at open.
        ResolveCardStyleTarget();
        if (_presentationPending)
        {
            ApplyCardPresentation(restyleLiveCard: false);
        }
    }

    // A change that crosses the themed boundary re-hosts the title and body fonts and the
    // theme style. Every other crossing is only the main block's footprint.
    private void ApplyCardPresentation(bool restyleLiveCard)
    {
        // The old themed state is read before the presentation changes, because the font and theme
        // refresh below runs only on a themed crossing.
        var wasThemed = _presentation == ContractCardPresentation.Themed;
        _presentationPending = false;
        // The presentation is assigned before the node pass, because ApplyCardStyleToNodes,
        // AssignCardFonts and the width tracker read StackStyled through it.
        _presentation = _presentationTarget;
        _subCompact = SubBlocksCompact;
        _widthTracker.Rebound();

        ApplyCardStyleToNodes();
        var themed = _presentation == ContractCardPresentation.Themed;
        if (wasThemed != themed)
        {
            AssignCardFonts();
            _themeBinding.RefreshStyle();
        }
        ResetStyleChrome();
        ApplyBeltStyle();
        // Marks every side slot dirty so the next RebuildDirtySideText rebuilds them in the new
        // format.
        _sideTextDirty = true;
        if (restyleLiveCard)
        {
            // A live card is rebuilt and its chrome restarted only when the caller asks; hidden or
            // opening cards get new chrome when they next settle.
            RestyleLiveCard();
            RestartStyleChrome();
        }
    }

    /// <summary>
    /// Pushes the applied presentation onto existing nodes: frame visibility, marker shapes, font
    /// sizes, the status text's presence, the failure flash and which chrome objects are active.
    /// </summary>
    private void ApplyCardStyleToNodes()
    {
        var stack = StackStyled;

        if (_cardFrame != null)
        {
            _cardFrame.StyleHidden = StyleHidesFrame;
        }

        if (_objectiveMarks != null)
        {
            // The main objective markers are checkboxes in every presentation; only the side slots
            // change shape.
            _objectiveMarks.Marker = ContractHudLineArt.MarkerShape.Checkbox;
        }
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            if (slot.Marks != null)
            {
                // Stacked cards pick a marker per section kind from the composer, mapped through
                // MarkerShapeOf; legacy cards use checkboxes.
                slot.Marks.Marker = stack
                    ? MarkerShapeOf(ContractHudCardStackComposer.SubMarker(slot.Kind))
                    : ContractHudLineArt.MarkerShape.Checkbox;
            }
            if (slot.Text != null)
            {
                slot.Text.fontSize = stack ? SubBlockFontSize : LegacySideFontSize;
            }
        }
        if (_objectiveText != null)
        {
            _objectiveText.fontSize = ContractHudSkinPolicy.BodyFontSize(stack);
        }

        ApplySideSectionTheme();

        // Leaving the stacked layout clears the status block, since only stacked cards draw one.
        if (!stack)
        {
            ClearStatusText();
        }
        if (_statusText != null && _statusText.gameObject.activeSelf != stack)
        {
            _statusText.gameObject.SetActive(stack);
        }

        // The failure flash is the frame's alone: the accent rule has no border to flash.
        if (_rowCues != null)
        {
            // Only Minimal lets the row cues flash the frame on failure.
            _rowCues.FailureFlash = _presentation == ContractCardPresentation.Minimal;
        }

        ApplyChromeNodeActivity();
    }

    /// <summary>
    /// Maps the composer's marker to the line-art shape; any marker without its own case draws a
    /// checkbox.
    /// </summary>
    private static ContractHudLineArt.MarkerShape MarkerShapeOf(ContractHudStackMarker marker)
    {
        switch (marker)
        {
            case ContractHudStackMarker.Warning:
                return ContractHudLineArt.MarkerShape.Warning;
            case ContractHudStackMarker.Diamond:
                return ContractHudLineArt.MarkerShape.Diamond;
            default:
                return ContractHudLineArt.MarkerShape.Checkbox;
        }
    }

    /// <summary>
    /// Sends a changed style to the belt and remeasures it only when its fonts were re-faced.
    /// </summary>
    private void ApplyBeltStyle()
    {
        // The themed face already draws its plate in the user's preset, so handing the card's
        // look to the belt would band a second rectangle around it.
        var style = _themeBinding.Belt.IsThemed ? ContractCardPresentation.Themed : _presentation;
        // Comparing with the last sent style keeps SetStyle from running every frame, since
        // TickCardStyle calls this each Update.
        if (style != _beltStyle)
        {
            _beltStyle = style;
            _alertBelt.SetStyle(style);
        }
        if (ReFaceBelt())
        {
            _alertBelt.Remeasure();
        }
    }

    /// <summary>
    /// Returns true when the stock-face decision flipped, after reassigning the belt's fonts and
    /// refreshing its theme, so the caller knows a remeasure is due.
    /// </summary>
    private bool ReFaceBelt()
    {
        var stock = BeltStockFace;
        if (stock == _beltStockFace)
        {
            return false;
        }
        _beltStockFace = stock;
        _alertBelt.AssignFont(AssignBeltFont);
        _themeBinding.RefreshBelt();
        return true;
    }

    // Skipped while no section is reserved: with nothing under the status block the
    // compaction is never observable.
    private void SetSubCompaction(bool compact, bool resize)
    {
        // The flag is stored even when the rebuild is skipped, so the next section that reserves
        // space is formatted with the current compaction.
        _subCompact = compact;
        if (!AnySideSectionReserved())
        {
            return;
        }
        RebuildSideText();
        // Only a settled, showing card with built text is resized; elsewhere the arrival or the
        // next layout measures with the new text.
        if (resize && _isShowing && _isSettled && _cardRect != null && _objectiveText != null)
        {
            ResizeLiveCard(_objectiveText.text, animate: true);
        }
    }

    /// <summary>
    /// Used before the arrival measures, so its measurement already reflects the belt's compaction;
    /// it never resizes because the arrival sizes the card itself.
    /// </summary>
    private void SyncSubCompaction()
    {
        if (SubBlocksCompact != _subCompact)
        {
            SetSubCompaction(!_subCompact, resize: false);
        }
    }

    /// <summary>
    /// True when any side section holds space on the card, used to skip compaction rebuilds with
    /// nothing to show.
    /// </summary>
    private bool AnySideSectionReserved()
    {
        for (var i = 0; i < _sideSections.Length; i++)
        {
            if (_sideSections[i].Reserved)
            {
                return true;
            }
        }
        return false;
    }

    // Rebuilds the live card's text and size in the current presentation.
    private void RestyleLiveCard()
    {
        // The side text is rebuilt even for a hidden or unsettled card so its sections come back
        // in the current presentation.
        if (_cardRect == null || _objectiveText == null)
        {
            return;
        }
        RebuildSideText();
        if (!_isShowing || !_isSettled)
        {
            return;
        }

        // A sections-only card is already showing its rows; only the layout needs
        // to carry through.
        if (!_sectionsOnly && (_displayedContract != MoonContractType.None || MoonContractState.CurrentLevelSupportsSalvageContract()))
        {
            // Stacked cards compose their main rows and status block; legacy cards build the
            // single or paired objective line.
            var text = StackStyled ? ComposeStackBody(GetPresentedObjectives()) : BuildLiveObjectiveText(compact: true);
            _lastLiveText = text;
            _objectiveText.text = text;
            // The restyled text shows in full at once, with no typewriter, and the status block is
            // swapped without a cross-fade.
            _objectiveText.maxVisibleCharacters = int.MaxValue;
            _objectiveText.alpha = 1f;
            ShowStatusBlock(false);
        }

        // The resize runs for sections-only cards too, so the layout follows the new presentation.
        ResizeLiveCard(_objectiveText.text, animate: true);
    }

    /// <summary>
    /// Composing fills _statusBlock and _statusIdentity as a side effect; callers that show the
    /// status block rely on them being current after this returns.
    /// </summary>
    private string ComposeStackBody(IReadOnlyList<MoonContractObjective> objectives)
    {
        _cardStack.Compose(_displayedContract, objectives);
        _statusBlock = ContractHudCardStackComposer.FormatStatusBlock(_cardStack, _cardInks);
        _statusIdentity = StatusIdentity(_cardStack);
        return ContractHudCardStackComposer.FormatMainRows(_cardStack, _cardInks);
    }

    /// <summary>
    /// Ordinal comparison of the composed and the shown status text.
    /// </summary>
    private bool StatusBlockChanged =>
        !string.Equals(_statusBlock, _statusShownBlock, StringComparison.Ordinal);

    // Equal slot counts can still reorder or swap slots; a count-only signature would tie-dissolve.
    private bool StatusValueOnlyChanged =>
        StatusBlockChanged && _statusIdentity == _statusShownIdentity;

    /// <summary>
    /// Polynomial hash in base 31 over the voided flag, the row count and each row's identity; a
    /// voided stack with two rows starts at 1·31+2 = 33. Large values wrap in the default unchecked
    /// int arithmetic.
    /// </summary>
    private static int StatusIdentity(ContractHudCardStack stack)
    {
        var rows = stack.StatusRows;
        var h = (stack.Voided ? 1 : 0) * 31 + rows.Count;
        for (var i = 0; i < rows.Count; i++)
        {
            h = h * 31 + StatusLineIdentity(rows[i]);
        }
        return h;
    }

    /// <summary>
    /// Identity of one status row: its key's hash when it has a key, otherwise a base-31 hash
    /// seeded with 17 over the text before the value separator.
    /// </summary>
    private static int StatusLineIdentity(MoonContractObjective row)
    {
        if (!string.IsNullOrEmpty(row.Key))
        {
            return row.Key.GetHashCode();
        }

        // Rows without stable keys: stop at the value separator and hash characters directly;
        // this runs every 250 ms while the contract card is active.
        var text = row.Text ?? string.Empty;
        // The last separator is used, so "Scrap · 3/5" and "Scrap · 4/5" hash the same while a
        // text without a separator is hashed whole.
        var valueStart = text.LastIndexOf(StatusValueSeparator, StringComparison.Ordinal);
        if (valueStart < 0)
        {
            valueStart = text.Length;
        }
        var h = 17;
        for (var i = 0; i < valueStart; i++)
        {
            h = h * 31 + text[i];
        }
        return h;
    }

    /// <summary>
    /// Records the composed block as shown, then either writes it directly or starts a cross-fade
    /// when the rows themselves changed and the caller asked for one.
    /// </summary>
    private void ShowStatusBlock(bool crossFade)
    {
        if (_statusText == null || !StackStyled)
        {
            return;
        }

        // Read before the shown identity is overwritten on the next lines.
        var identityChanged = _statusIdentity != _statusShownIdentity;
        _statusShownBlock = _statusBlock;
        _statusShownIdentity = _statusIdentity;

        // One exchange per change: a second one mid-fade would resurrect rows that have
        // since cleared. A value-only save delta is already observable, so it never crosses.
        if (_statusFadeCoroutine != null)
        {
            // An in-flight swap gets its corrected text now so there is no frame of stale
            // rows to catch.
            if (_statusFadeSwapped)
            {
                _statusText.text = _statusShownBlock;
            }
            return;
        }

        // StartCoroutine needs an active component, so an inactive card writes the text directly;
        // the exchange is 0.075 s out and 0.075 s in.
        if (crossFade && identityChanged && isActiveAndEnabled)
        {
            StartStatusFade(0.075f, 0.075f);
        }
        else
        {
            _statusText.text = _statusShownBlock;
            _statusText.alpha = 1f;
        }
    }

    // Arrival: the block rises under the objective with the card instead of joining
    // it at the crossing, and holds at full strength from there.
    private void FadeInStatusBlock()
    {
        // Takes the composed block as shown and fades it in from transparent over
        // TextSwapFadeDuration, with no fade-out phase.
        if (_statusText == null || !StackStyled)
        {
            return;
        }

        StopStatusFade();
        _statusShownBlock = _statusBlock;
        _statusShownIdentity = _statusIdentity;
        // An empty block or inactive component has nothing to fade, so it is written at full
        // strength.
        if (_statusShownBlock.Length == 0 || !isActiveAndEnabled)
        {
            _statusText.text = _statusShownBlock;
            _statusText.alpha = 1f;
            return;
        }

        _statusText.alpha = 0f;
        StartStatusFade(0f, TextSwapFadeDuration);
    }

    // The fade may finish inside StartCoroutine; the running flag then leaves no
    // stale coroutine reference behind.
    private void StartStatusFade(float outSeconds, float inSeconds)
    {
        // The flag is raised before StartCoroutine, because the coroutine body runs up to its
        // first yield inside that call.
        _statusFadeRunning = true;
        var fade = StartCoroutine(FadeStatusSwap(outSeconds, inSeconds));
        // If EndStatusFade already ran during StartCoroutine, no handle is kept, so the card does
        // not look busy with a finished fade.
        _statusFadeCoroutine = _statusFadeRunning ? fade : null;
    }

    /// <summary>
    /// Fades the current text out from its present alpha, swaps in _statusShownBlock, then fades
    /// in; out and in phases are skipped when the outgoing or incoming text is empty.
    /// </summary>
    private IEnumerator FadeStatusSwap(float outSeconds, float inSeconds)
    {
        _statusFadeSwapped = false;
        var from = _statusText.alpha;
        var elapsed = 0f;
        if (_statusText.text.Length > 0)
        {
            while (elapsed < outSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                _statusText.alpha = Mathf.Lerp(from, 0f, Mathf.Clamp01(elapsed / outSeconds));
                yield return null;
                // The status text can be destroyed with the shell between frames, so the fade ends
                // itself instead of touching it.
                if (_statusText == null)
                {
                    EndStatusFade();
                    yield break;
                }
            }
        }

        // The shown block is read at the swap, not at the start, so a correction made by
        // ShowStatusBlock mid-fade is what appears.
        _statusText.text = _statusShownBlock;
        _statusFadeSwapped = true;
        if (_statusShownBlock.Length > 0)
        {
            elapsed = 0f;
            while (elapsed < inSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                _statusText.alpha = Mathf.Lerp(0f, 1f, Mathf.Clamp01(elapsed / inSeconds));
                yield return null;
                if (_statusText == null)
                {
                    EndStatusFade();
                    yield break;
                }
            }
        }
        // Ends at full strength even when the in phase was skipped for an empty block.
        _statusText.alpha = 1f;
        EndStatusFade();
    }

    /// <summary>
    /// Clears both the running flag and the handle, marking the status block free for the next
    /// exchange.
    /// </summary>
    private void EndStatusFade()
    {
        _statusFadeRunning = false;
        _statusFadeCoroutine = null;
    }

    /// <summary>
    /// Stops a running fade and snaps the status text to the shown block at full strength.
    /// </summary>
    private void StopStatusFade()
    {
        if (_statusFadeCoroutine == null)
        {
            return;
        }
        StopCoroutine(_statusFadeCoroutine);
        EndStatusFade();
        if (_statusText == null)
        {
            return;
        }
        _statusText.text = _statusShownBlock;
        _statusText.alpha = 1f;
    }

    /// <summary>
    /// Forgets composed and shown status state, identities and measured height, so the next card
    /// starts with no status block.
    /// </summary>
    private void ClearStatusText()
    {
        StopStatusFade();
        _statusBlock = string.Empty;
        _statusIdentity = 0;
        _statusShownBlock = string.Empty;
        _statusShownIdentity = 0;
        _statusBlockHeight = 0f;
        if (_statusText == null)
        {
            return;
        }
        _statusText.text = string.Empty;
        _statusText.alpha = 1f;
    }

    // Cached so the row builders do not resolve theme inks per row.
    private void RebuildCardInks()
    {
        // ContractUiTheme.StackInks is read once here and reused by every row formatter until the
        // theme changes.
        _cardInks = ContractUiTheme.StackInks();
    }

    private void BuildStatusText()
    {
        // The status text is a child of the objective rect, so it moves with the main block and
        // shares its side insets.
        var go = new GameObject("StatusText", typeof(RectTransform));
        go.transform.SetParent(_objectiveRect, false);

        _statusText = go.AddComponent<TextMeshProUGUI>();
        _statusText.fontSize = StatusFontSize;
        _statusText.fontStyle = FontStyles.Normal;
        _statusText.color = Color.white;
        _statusText.alignment = TextAlignmentOptions.TopLeft;
        _statusText.enableWordWrapping = true;
        _statusText.overflowMode = TextOverflowModes.Overflow;
        _statusText.richText = true;
        _statusText.raycastTarget = false;
        _statusText.text = string.Empty;

        _statusRect = _statusText.rectTransform;
        // Below the main rect: the block's top edge is placed from the measured main height
        // every resize, so it can never paint over the title area.
        _statusRect.anchorMin = new Vector2(0f, 1f);
        // Stretches horizontally across the objective rect with a top-left pivot, so
        // LayoutStatusText only sets the vertical offsets.
        _statusRect.anchorMax = Vector2.one;
        _statusRect.pivot = new Vector2(0f, 1f);
        _statusRect.offsetMin = Vector2.zero;
        _statusRect.offsetMax = Vector2.zero;

        AssignVanillaFont(_statusText);

        // A new text object starts with no fade running and no composed or shown block.
        EndStatusFade();
        _statusBlock = string.Empty;
        _statusIdentity = 0;
        _statusShownBlock = string.Empty;
        _statusShownIdentity = 0;
        _mainBlockHeight = 0f;
        _statusBlockHeight = 0f;
    }

    // TextMeshPro's GetPreferredValues treats its width argument as a wrap width, so a stack
    // probe passes a width no rendered line reaches to keep each block at its natural shape
    // before the card width exists.
    private Vector2 MeasureStackCardSize(string objectiveText, bool compact, in ContractHudCardMetrics metrics)
    {
        // A null objective is measured as empty text.
        var normalizedObjectiveText = objectiveText ?? string.Empty;
        // A sections-only card has no title or main block, so only its side sections set width and
        // height.
        var title = !_sectionsOnly;
        var haveStatus = title && _statusText != null && _statusBlock.Length > 0;

        // Width starts from the widest shown sub line, then grows to the title and unwrapped
        // objective and status widths.
        var wide = WidestSubLine();
        if (title)
        {
            // The title is measured at its docked size so an arrival-sized title does not widen
            // the docked card.
            var titleWidth = MeasureDockedTitleWidth();
            wide = Mathf.Max(wide, ContractHudCardStackComposer.LineExtent(ContractHudStackLine.Title, titleWidth));

            wide = Mathf.Max(wide, _objectiveText.GetPreferredValues(
                normalizedObjectiveText, UnwrappedExtent, UnwrappedExtent).x);
            if (haveStatus)
            {
                wide = Mathf.Max(wide, _statusText.GetPreferredValues(
                    _statusBlock, UnwrappedExtent, UnwrappedExtent).x);
            }
        }

        // The tracker turns the widest content and side padding into the card width; heights are
        // then measured at the text room of that width.
        var width = _widthTracker.Next(wide, metrics.SidePadding);
        var textRoom = ContractHudCardWidth.TextRoom(width, metrics.SidePadding, 0f);
        // Side heights are remeasured at the new text room before SideSectionHeight sums them, so
        // a width change cannot leave stale section heights.
        RemeasureSideHeights(textRoom);
        _mainBlockHeight = title
            ? _objectiveText.GetPreferredValues(normalizedObjectiveText, textRoom, UnwrappedExtent).y
            : 0f;
        _statusBlockHeight = haveStatus
            ? _statusText.GetPreferredValues(_statusBlock, textRoom, UnwrappedExtent).y
            : 0f;
        var subHeight = SideSectionHeight;

        if (_sectionsOnly)
        {
            return new Vector2(width, ContractHudSideSectionLayout.SectionsOnlyHeight(metrics.BottomPadding, subHeight));
        }

        // The gap counts only when a status block exists, e.g. main 60 and status 28 give a main
        // block of 60 + 4 + 28 = 92.
        var mainBlock = _mainBlockHeight
            + (_statusBlockHeight > 0f ? StatusBlockGap + _statusBlockHeight : 0f);
        // Compact cards use the compact minimum height; the docked height stacks top padding,
        // title, gap, main block, bottom padding and side sections.
        var height = ContractHudArrival.DockedHeight(
            mainBlock,
            compact ? metrics.CompactMinHeight : metrics.MinHeight,
            metrics.TopPadding,
            metrics.TitleHeight,
            metrics.TitleGap,
            metrics.BottomPadding,
            subHeight);
        return new Vector2(width, height);
    }

    // The title is measured at its current size and scaled to the docked font size.
    private float MeasureDockedTitleWidth()
    {
        // Without a title there is nothing to size for.
        if (_titleText == null)
        {
            return 0f;
        }

        var renderedSize = _titleText.fontSize;
        var measured = _titleText.GetPreferredValues(
            _titleText.text, 2000f, 100f).x;
        // The negated test also catches NaN, returning the unscaled measurement for any size that
        // is not positive.
        if (!(renderedSize > 0f))
        {
            return measured;
        }
        // Scales to the docked size, e.g. 240 units measured at 46 become 240 · 32 / 46 ≈ 167.
        return measured * (DockedTitleFontSize / renderedSize);
    }

    /// <summary>
    /// Widest natural line among side slots that currently have height.
    /// </summary>
    private float WidestSubLine()
    {
        var widest = 0f;
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (SideSlotHeight(i) > 0f && _sideSlots[i].ContentWidth > widest)
            {
                widest = _sideSlots[i].ContentWidth;
            }
        }
        return widest;
    }

    /// <summary>
    /// Width a sections-only card opens at: the legacy width, or the stacked width measured from
    /// freshly rebuilt side text.
    /// </summary>
    private float MeasureSectionsOnlyOpeningWidth()
    {
        if (!StackStyled)
        {
            return CurrentCardWidth;
        }
        RebuildDirtySideText();
        // An empty objective is measured; with _sectionsOnly set, only the sub lines decide the
        // width.
        return MeasureStackCardSize(string.Empty, compact: true, CardMetrics).x;
    }

    // The main rect's right inset is held fixed while the width glides toward its
    // target, so the right-aligned rows slide with the card instead of lagging it.
    private float BodyRightInset(float cardWidth)
    {
        // Example: padding 16, card width 420 during a tween and tracker width 400 give an inset
        // of 16 + 420 − 400 = 36.
        var pad = CardMetrics.SidePadding;
        if (!StackStyled)
        {
            return pad;
        }
        return pad + cardWidth - _widthTracker.Current;
    }

    /// <summary>
    /// Places the status text directly under the measured main block: main height 60 with status
    /// height 28 gives a band from −64 to −92.
    /// </summary>
    private void LayoutStatusText()
    {
        if (_statusRect == null)
        {
            return;
        }

        // Written every resize, so the status band always follows the measured main block.
        var gap = _mainBlockHeight + StatusBlockGap;
        _statusRect.offsetMin = new Vector2(0f, -(gap + _statusBlockHeight));
        _statusRect.offsetMax = new Vector2(0f, -gap);
    }

    /// <summary>
    /// Records the card's geometry as distances down from its top edge, for the brackets and the
    /// title rule.
    /// </summary>
    private void StoreStackLayout(Vector2 size)
    {
        var m = CardMetrics;
        _stackLayout.Width = size.x;
        _stackLayout.Height = size.y;
        _stackLayout.InnerLeft = m.SidePadding;
        _stackLayout.InnerRight = size.x - m.SidePadding;
        // Zero-height main and title bands read as not shown to TickBracket.
        if (_sectionsOnly)
        {
            // No title and no main block on a sections-only card.
            _stackLayout.TitleTop = 0f;
            _stackLayout.TitleBottom = 0f;
            _stackLayout.MainTop = 0f;
            _stackLayout.MainBottom = 0f;
        }
        else
        {
            // Tops are the fixed padding; only the bottom edge moves, so the boot
            // rise and the compact collapse never retop the title band.
            _stackLayout.TitleTop = m.TopPadding;
            _stackLayout.TitleBottom = m.TopPadding + m.TitleHeight;
            _stackLayout.MainTop = _stackLayout.TitleTop;
            _stackLayout.MainBottom = _stackLayout.TitleBottom + m.TitleGap + _mainBlockHeight
                + (_statusBlockHeight > 0f ? StatusBlockGap + _statusBlockHeight : 0f);
        }
        for (var i = 0; i < SideSlotCount; i++)
        {
            // Hidden and emptied sections keep zero offsets, so they read as not shown.
            var top = 0f;
            var bottom = 0f;
            if (_sideHeights[i] > 0f && SideSlotShown(i))
            {
                // SectionBottom gives the distance up from the card's bottom, so it is turned into
                // a distance from the top: height 300 and offset 16 give 284.
                bottom = size.y - ContractHudSideSectionLayout.SectionBottom(m.BottomPadding, _sideHeights, i);
                // The top padding is taken off the band, so for a 50-unit slot the bracket spans
                // 244 to 284 and skips the padding above the text.
                top = bottom - _sideHeights[i] + SideSectionTopPadding;
            }
            _stackLayout.SetSub(i, top, bottom);
        }
        LayoutTitleRule();
    }

    /// <summary>
    /// Lays the rule RuleOffset below the title band, spanning the inner width and never negative.
    /// </summary>
    private void LayoutTitleRule()
    {
        if (_titleRuleRect == null)
        {
            return;
        }
        _titleRuleRect.anchoredPosition = new Vector2(_stackLayout.InnerLeft, -(_stackLayout.TitleBottom + ContractHudCardMetrics.RuleOffset));
        _titleRuleRect.sizeDelta = new Vector2(Mathf.Max(0f, _stackLayout.InnerRight - _stackLayout.InnerLeft), ContractHudCardMetrics.RuleThickness);
    }

    /// <summary>
    /// Hides every objective character and starts the settle clock, so TypeArrivalMainRow can type
    /// the row in from nothing.
    /// </summary>
    private void OnCardSettled()
    {
        _objectiveText.alpha = ContractHudArrival.ContentVisible(_isSettled, available: true) ? 1f : 0f;
        _objectiveText.maxVisibleCharacters = 0;
        _settledAt = Time.unscaledTime;
        // Only presentations that flicker on settle schedule the flicker and the delayed chrome
        // start.
        if (!ContractHudStyleMotion.FlickersOnSettle(_presentation))
        {
            return;
        }
        // The flicker starts on settle, and the chrome draws in after its own delay.
        _flickerStart = _settledAt;
        _chromeStartAt = _settledAt + ContractHudStyleMotion.ChromeStartDelay(_presentation);
    }

    /// <summary>
    /// Waits the presentation's typewriter delay after settle, fades the status block in, then
    /// drives the typewriter step by step so it can remeasure after the first step.
    /// </summary>
    private IEnumerator TypeArrivalMainRow(string objective)
    {
        var typeAt = _settledAt + ContractHudStyleMotion.TypewriterDelay(_presentation);
        while (Time.unscaledTime < typeAt)
        {
            yield return null;
        }
        FadeInStatusBlock();
        var typing = TypewriterText(_objectiveText, objective, ContractHudTypewriterOwner.Arrival);
        var remeasured = false;
        // The inner enumerator is pumped by hand rather than yielded whole so RemeasureArrivedCard
        // can run once mid-typing.
        while (typing.MoveNext())
        {
            yield return typing.Current;
            if (!remeasured)
            {
                remeasured = true;
                RemeasureArrivedCard(objective);
            }
        }
    }

    /// <summary>
    /// Starts the hide chrome and alpha fade; HideCard has already reset the card state behind it.
    /// </summary>
    private void BeginHideFade()
    {
        _fadeCoroutine = StartCoroutine(FadeOut());
    }

    // Runs before the fade. The brackets collapse at their own rate from wherever they are,
    // wait out the remainder of the hide beat, and the flicker then plays just ahead of the
    // fade, so the floor always comes from a completed hide.
    private IEnumerator PlayHideChrome()
    {
        // Captured so a restyle during the hide cannot change which chrome plays.
        var presentation = _presentation;
        if (!ContractHudStyleMotion.FlickersOnSettle(presentation))
        {
            yield break;
        }

        var now = Time.unscaledTime;
        var delay = ContractHudStyleMotion.HideDelayBeforeFade(presentation);
        if (presentation == ContractCardPresentation.Bracket
            && !CollapseBracketSegments(now))
        {
            // Every bracket was gone already, so the fade follows the flicker immediately.
            delay -= ContractHudStyleMotion.BracketGrowSeconds;
        }

        // The flicker is scheduled to finish together with the wait: with a 0.5 s delay and a 0.2
        // s flicker it starts 0.3 s from now; it is never scheduled in the past.
        var flickerAt = now + Mathf.Max(0f, delay - ContractHudStyleMotion.FlickerSeconds);
        var end = now + delay;
        // A null shell group means the shell was destroyed, and the chrome stops waiting.
        while (Time.unscaledTime < flickerAt && _canvasGroup != null)
        {
            yield return null;
        }
        if (_canvasGroup == null)
        {
            yield break;
        }
        // Setting the start lets TickFlicker drive the alpha and offset from Update; this
        // coroutine only waits.
        _flickerStart = flickerAt;
        while (Time.unscaledTime < end && _canvasGroup != null)
        {
            yield return null;
        }
        // The flicker is cancelled before the fade so the fade starts from the card's full alpha
        // and position.
        CancelFlicker();
    }

    // Returns whether any bracket showed, so its absence shortens the wait.
    private bool CollapseBracketSegments(float now)
    {
        // Visibility is read before Collapse so a bracket that was showing still counts.
        var any = _mainSegment.Visible;
        _mainSegment.Collapse(now);
        for (var i = 0; i < _subSegments.Length; i++)
        {
            any |= _subSegments[i].Visible;
            _subSegments[i].Collapse(now);
        }
        return any;
    }

    /// <summary>
    /// Creates the title rule, anchored top-left, and one bracket for the main block and each side
    /// slot, then leaves everything hidden and coloured with the accent.
    /// </summary>
    private void BuildStyleChrome()
    {
        _titleRule = ContractHudStyleGraphics.Create<ContractHudRuleGraphic>(_cardRect, "TitleRule");
        _titleRule.Thickness = ContractHudCardMetrics.RuleThickness;
        _titleRuleRect = _titleRule.rectTransform;
        _titleRuleRect.anchorMin = new Vector2(0f, 1f);
        _titleRuleRect.anchorMax = new Vector2(0f, 1f);
        _titleRuleRect.pivot = new Vector2(0f, 1f);

        _mainBracket = CreateBracketGraphic("BracketMain");
        for (var i = 0; i < _subBrackets.Length; i++)
        {
            _subBrackets[i] = CreateBracketGraphic(SubBracketNames[i]);
        }
        RefreshChromeAccent();
        ResetStyleChrome();
    }

    /// <summary>
    /// Brackets stretch over the whole card; their drawn span comes from Centre and HalfSpan, not
    /// from the rect.
    /// </summary>
    private ContractHudBracketGraphic CreateBracketGraphic(string name)
    {
        var graphic = ContractHudStyleGraphics.Create<ContractHudBracketGraphic>(_cardRect, name);
        graphic.LineThickness = ContractHudStyleMotion.BracketLineUnits;
        graphic.EndTickLength = ContractHudStyleMotion.BracketEndTickUnits;
        var rect = graphic.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return graphic;
    }

    // Style-chrome nodes nothing draws for stay inactive.
    private void ApplyChromeNodeActivity()
    {
        // The rule exists only in Minimal and the brackets only in Bracket; other presentations
        // keep those objects inactive.
        SetChromeNodeActive(_titleRule, _presentation == ContractCardPresentation.Minimal);
        var bracketed = _presentation == ContractCardPresentation.Bracket;
        SetChromeNodeActive(_mainBracket, bracketed);
        for (var i = 0; i < _subBrackets.Length; i++)
        {
            SetChromeNodeActive(_subBrackets[i], bracketed);
        }
    }

    /// <summary>
    /// Writes SetActive only on a change.
    /// </summary>
    private static void SetChromeNodeActive(Graphic graphic, bool active)
    {
        if (graphic != null && graphic.gameObject.activeSelf != active)
        {
            graphic.gameObject.SetActive(active);
        }
    }

    // Everything the presentations draw comes back hidden, ready to be drawn on arrival.
    private void ResetStyleChrome()
    {
        // NaN start times never compare as reached, so TickStyleChrome does not start chrome until
        // one is scheduled again.
        CancelFlicker();
        _chromeStartAt = float.NaN;
        _ruleDrawStart = float.NaN;
        _chromeLive = false;
        if (_titleRule != null)
        {
            _titleRule.Fill = 0f;
        }

        // Each segment is reset and pushed to its graphic so the hidden state is drawn at once.
        _mainSegment.Reset();
        PushSegment(_mainSegment, _mainBracket);
        for (var i = 0; i < _subSegments.Length; i++)
        {
            _subSegments[i].Reset();
            PushSegment(_subSegments[i], _subBrackets[i]);
        }
        ApplyChromeNodeActivity();
    }

    // The hide path only discards the start bookkeeping: it must not call ResetStyleChrome,
    // or any segment still open would pop closed against the floor the fade fades from.
    // Collapsing segments are driven by PlayHideChrome instead.
    private void HoldStyleChromeForHide()
    {
        // Start times are cleared, but segments and the rule keep their state for PlayHideChrome
        // to collapse.
        CancelFlicker();
        _chromeStartAt = float.NaN;
        _chromeLive = false;
    }

    /// <summary>
    /// Marks chrome live and starts the main piece for the presentation; the sub brackets start on
    /// their own in TickBracket once chrome is live.
    /// </summary>
    private void StartStyleChrome(float at)
    {
        _chromeStartAt = float.NaN;
        _chromeLive = true;
        if (_sectionsOnly)
        {
            // No docked card to frame; the sub brackets start on their own.
            return;
        }
        if (_presentation == ContractCardPresentation.Minimal)
        {
            _ruleDrawStart = at;
        }
        else if (_presentation == ContractCardPresentation.Bracket)
        {
            _mainSegment.Begin(at);
        }
    }

    /// <summary>
    /// Used after a restyle; only a settled, showing card restarts its chrome.
    /// </summary>
    private void RestartStyleChrome()
    {
        if (_isShowing && _isSettled)
        {
            StartStyleChrome(Time.unscaledTime);
        }
    }

    /// <summary>
    /// Per frame: flicker, a scheduled chrome start, the rule's draw-in and, in Bracket, the
    /// bracket segments.
    /// </summary>
    private void TickStyleChrome()
    {
        var now = Time.unscaledTime;
        TickFlicker(now);
        // False while the start is NaN, so unscheduled chrome never starts here.
        if (now >= _chromeStartAt)
        {
            StartStyleChrome(_chromeStartAt);
        }

        if (!float.IsNaN(_ruleDrawStart) && _titleRule != null)
        {
            var fill = ContractHudStyleMotion.RuleFill(now - _ruleDrawStart);
            _titleRule.Fill = fill;
            if (fill >= 1f)
            {
                // A fully drawn rule stops being stepped.
                _ruleDrawStart = float.NaN;
            }
        }

        if (_presentation == ContractCardPresentation.Bracket && _mainBracket != null)
        {
            TickBracket(now);
        }
    }

    /// <summary>
    /// Segment index matches block order: the main segment is block 0 and sub segment i is block
    /// i+1.
    /// </summary>
    private readonly ContractHudBracketSegment _mainSegment = new ContractHudBracketSegment();
    private readonly ContractHudBracketSegment[] _subSegments = new ContractHudBracketSegment[]
    {
        new ContractHudBracketSegment(), new ContractHudBracketSegment(), new ContractHudBracketSegment()
    };
    private readonly ContractHudBracketGraphic[] _subBrackets = new ContractHudBracketGraphic[3];

    /// <summary>
    /// Names follow the slot constants: ShipPowerSlot 0, WesleySlot 1, CrashedShipSlot 2.
    /// </summary>
    private static readonly string[] SubBracketNames =
    {
        "BracketShipPower", "BracketSideObjective", "BracketCrashedShip"
    };

    // Per frame, only while the bracket presentation is active. Visible blocks pair
    // contiguously.
    private readonly float[] _segmentTops = new float[4];
    /// <summary>
    /// Index 0 is the main block and 1 to 3 the side slots.
    /// </summary>
    private readonly float[] _segmentBottoms = new float[4];

    /// <summary>
    /// HUD accent the rule and brackets are drawn in; the main bracket blends it toward white or
    /// danger while the card glows.
    /// </summary>
    private Color _chromeAccent = Color.white;
    /// <summary>
    /// NaN marks "not scheduled" for the chrome start, the rule draw and the flicker.
    /// </summary>
    private float _chromeStartAt = float.NaN;
    private float _ruleDrawStart = float.NaN;
    private float _flickerStart = float.NaN;
    /// <summary>
    /// Multiplier the flicker applies to the mode group's alpha; 1 when no flicker runs.
    /// </summary>
    private float _flickerAlpha = 1f;

    /// <summary>
    /// Reads each block's band, then joins each visible block with the previous visible one, so
    /// hidden blocks in between do not break the chain; e.g. main 16–120 and sub 1 at 140–190 with
    /// sub 0 hidden are joined across the gap.
    /// </summary>
    private void TickBracket(float now)
    {
        var lastVisible = -1;
        for (var block = 0; block <= SideSlotCount; block++)
        {
            var top = block == 0 ? _stackLayout.MainTop : _stackLayout.SubTop(block - 1);
            var bottom = block == 0 ? _stackLayout.MainBottom : _stackLayout.SubBottom(block - 1);
            _segmentTops[block] = top;
            _segmentBottoms[block] = bottom;
            // A block with bottom at or above its top is hidden and neither joins nor is joined.
            if (bottom > top)
            {
                if (lastVisible >= 0)
                {
                    ContractHudStyleMotion.BracketJoin(
                        _segmentBottoms[lastVisible], top,
                        out _segmentBottoms[lastVisible], out _segmentTops[block]);
                }
                lastVisible = block;
            }
        }

        StepSegment(_mainSegment, _mainBracket, now, 0);
        for (var i = 0; i < _subSegments.Length; i++)
        {
            var segment = _subSegments[i];
            // A closing slot keeps its height until the collapse, so the block is closed the
            // moment its state starts fading rather than reasserted behind the dissolve.
            var shown = _stackLayout.SubShown(i) && _sideSections[i].Stage != ContractHudSideStage.Fading;
            if (!shown)
            {
                // A hidden or fading slot collapses its bracket even if it was still growing.
                segment.Collapse(now);
            }
            else if (_chromeLive && _isShowing && !segment.Visible && !SideRevealUnderway(i))
            {
                // Each sub block starts its own bracket when it first paints. A reveal is left
                // for its own typewriter start, which owns the beat.
                segment.Begin(now);
            }
            StepSegment(segment, _subBrackets[i], now, i + 1);
        }
    }

    /// <summary>
    /// Steps a segment toward the block's centre and half span, e.g. a band from 140 to 190 gives
    /// centre 165 and half span 25.
    /// </summary>
    private void StepSegment(
        ContractHudBracketSegment segment, ContractHudBracketGraphic graphic, float now, int block)
    {
        var top = _segmentTops[block];
        var bottom = _segmentBottoms[block];
        segment.Step(now, (top + bottom) * 0.5f, (bottom - top) * 0.5f);
        PushSegment(segment, graphic);
    }

    /// <summary>
    /// Copies the segment's state onto its graphic; a missing graphic is skipped.
    /// </summary>
    private static void PushSegment(ContractHudBracketSegment segment, ContractHudBracketGraphic graphic)
    {
        if (graphic == null)
        {
            return;
        }
        graphic.Centre = segment.Centre;
        graphic.HalfSpan = segment.HalfSpan;
        graphic.EndTicks = segment.EndTicksVisible;
    }

    /// <summary>
    /// Applies the flicker's alpha and offset for the elapsed time and cancels it once
    /// FlickerSeconds have passed.
    /// </summary>
    private void TickFlicker(float now)
    {
        if (float.IsNaN(_flickerStart))
        {
            return;
        }
        var elapsed = now - _flickerStart;
        if (elapsed >= ContractHudStyleMotion.FlickerSeconds)
        {
            CancelFlicker();
            return;
        }
        SetFlicker(
            ContractHudStyleMotion.FlickerAlpha(elapsed),
            ContractHudStyleMotion.FlickerOffset(elapsed));
    }

    /// <summary>
    /// Restores full alpha and removes any offset the flicker added.
    /// </summary>
    private void CancelFlicker()
    {
        _flickerStart = float.NaN;
        SetFlicker(1f, 0f);
    }

    // The offset is eased off the card's live position rather than recomputed, because the
    // settled position rides GameplayHudMotion's offset every frame and a flicker must not
    // erase it.
    private void SetFlicker(float alpha, float offset)
    {
        // Only the difference is applied: moving from an offset of 2 to −1 shifts the card by −3.
        if (offset != _flickerOffset)
        {
            if (_cardRect != null)
            {
                // The shift is added to the live position instead of a recomputed one, which keeps
                // the HUD motion offset the position already carries.
                _cardRect.anchoredPosition += new Vector2(offset - _flickerOffset, 0f);
            }
            _flickerOffset = offset;
        }

        if (alpha != _flickerAlpha)
        {
            _flickerAlpha = alpha;
            WriteModeGroupAlpha();
        }
    }

    /// <summary>
    /// Rereads the accent and repaints the rule and sub brackets; the main bracket also folds in
    /// the current glow.
    /// </summary>
    private void RefreshChromeAccent()
    {
        _chromeAccent = ContractUiTheme.HudAccent;
        if (_titleRule != null)
        {
            _titleRule.color = _chromeAccent;
        }
        for (var i = 0; i < _subBrackets.Length; i++)
        {
            if (_subBrackets[i] != null)
            {
                _subBrackets[i].color = _chromeAccent;
            }
        }
        ApplyMainBracketColour();
    }

    // Blends toward white, or toward the danger ink for a failure, so the flash reads
    // whatever accent is bound.
    private void ApplyMainBracketColour()
    {
        // A null main bracket means no chrome was built yet.
        if (_mainBracket == null)
        {
            return;
        }
        var color = _chromeAccent;
        if (_cardGlow > 0f)
        {
            // The blend amount is the glow scaled by GlowStrength, and the accent's alpha is kept
            // so the bracket does not change transparency.
            color = Color.Lerp(
                _chromeAccent,
                _cardGlowFailure ? ContractUiTheme.Danger : ContractUiTheme.White,
                _cardGlow * ContractHudRowFeedback.GlowStrength);
            color.a = _chromeAccent.a;
        }
        _mainBracket.color = color;
    }

    // True when a plugin with the UI GUID is loaded. Plugin load happens once at chainload,
    // so the lookup is cached.
    private const string UiPluginGuid = "com.zenririx.ui";

    /// <summary>
    /// The nullable field caches the first lookup; later reads return it without touching the
    /// plugin table.
    /// </summary>
    private static bool UiPluginPresent
    {
        get
        {
            return _uiPluginPresent ??=
                Chainloader.PluginInfos != null
                && Chainloader.PluginInfos.ContainsKey(UiPluginGuid);
        }
    }

    /// <summary>
    /// Null until UiPluginPresent is first read.
    /// </summary>
    private static bool? _uiPluginPresent;

    // Returns the vanilla control tip rows to their captured scene state. A later card
    // Update simply re-evaluates adoption.
    internal static void RestoreVanillaControlTips()
    {
        // A static entry point, so it works through the current instance and does nothing without
        // one.
        var instance = Instance;
        if (instance != null)
        {
            instance._controlTipOffset.Restore();
            instance.LogControlTipOffsetRestored();
        }
    }

    /// <summary>
    /// Holds the captured original control-tip positions and whether a shift is applied.
    /// </summary>
    private readonly VanillaControlTipOffset _controlTipOffset = new VanillaControlTipOffset();
    /// <summary>
    /// NaN means no shift has been logged since the last restore; LogControlTipOffsetRestored logs
    /// only while it is not NaN.
    /// </summary>
    private float _loggedControlTipShift = float.NaN;

    /// <summary>
    /// A disabled component puts the control tips back and silences the typewriter loop.
    /// </summary>
    private void OnDisable()
    {
        _controlTipOffset.Restore();
        LogControlTipOffsetRestored();
        ClearTypewriterLoop();
    }

    /// <summary>
    /// Per frame: decides whether the vanilla control tips should move out of the card's way,
    /// measures both in screen space and applies the shift.
    /// </summary>
    private void TickControlTipOffset()
    {
        var cardActive = _isShowing && _adapterRoot != null;
        if (!VanillaControlTipOffset.ShouldEngage(
                UiPluginPresent,
                TelviViaHost.HasTornDown,
                cardActive,
                ContractHudLayoutBridge.GetReservedPromptTop()))
        {
            // Tips are restored only when a shift was applied; the log call is guarded by the NaN
            // field.
            if (_controlTipOffset.IsEngaged)
            {
                _controlTipOffset.Restore();
            }
            LogControlTipOffsetRestored();
            return;
        }

        var hud = HUDManager.Instance;
        var lines = hud != null ? hud.controlTipLines : null;
        // No tip lines to move, so any applied shift is undone.
        if (lines == null || lines.Length == 0)
        {
            _controlTipOffset.Restore();
            LogControlTipOffsetRestored();
            return;
        }

        var clearTop = ContractHudLayoutBridge.GetStackedPromptTop();
        // A failed measurement leaves the current shift untouched for this frame.
        if (!TryMeasureControlTipCardSpace(clearTop, out var cardTopScreenY, out var screenPerCardUnit)
            || !TryMeasureControlTipColumn(lines, out var tipTopScreenY, out var screenPerLocal))
        {
            return;
        }

        var shift = VanillaControlTipOffset.ShiftForFootprint(
            clearTop,
            cardTopScreenY,
            screenPerCardUnit,
            tipTopScreenY,
            screenPerLocal);
        // Logged on the first shift and whenever it moves by more than half a unit.
        if (float.IsNaN(_loggedControlTipShift)
            || Mathf.Abs(shift - _loggedControlTipShift) > 0.5f)
        {
            _loggedControlTipShift = shift;
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(string.Format(
                CultureInfo.InvariantCulture,
                "[MoonContracts.ControlTips] offset reservedTop={0:R} stackedTop={1:R} cardTopScreenY={2:R} screenPerCardUnit={3:R} tipTopScreenY={4:R} screenPerTipLocal={5:R} shift={6:R}",
                ContractHudLayoutBridge.GetReservedPromptTop(),
                clearTop,
                cardTopScreenY,
                screenPerCardUnit,
                tipTopScreenY,
                screenPerLocal,
                shift));
        }

        var wasEngaged = _controlTipOffset.IsEngaged;
        _controlTipOffset.Apply(lines, shift);
        // Apply can disengage by itself, in which case the restore is logged.
        if (wasEngaged && !_controlTipOffset.IsEngaged)
        {
            LogControlTipOffsetRestored();
        }
    }

    private void LogControlTipOffsetRestored()
    {
        if (float.IsNaN(_loggedControlTipShift))
        {
            return;
        }

        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.ControlTips] offset restored");
        _loggedControlTipShift = float.NaN;
    }

    // Measures the card host's top edge on screen and the screen height of one card unit,
    // taken over the clear top.
    private bool TryMeasureControlTipCardSpace(
        float clearTop,
        out float topScreenY,
        out float screenPerCardUnit)
    {
        // Outputs are zeroed so a false result never leaves stale values.
        topScreenY = 0f;
        screenPerCardUnit = 0f;
        // The clear top must be a positive finite distance, because it divides below.
        if (!VanillaControlTipOffset.IsFinite(clearTop)
            || clearTop <= 0f
            || _adapterRoot == null
            || !TryRootCanvasCamera(_hostCanvas, out var camera))
        {
            return false;
        }

        var adapterRect = _adapterRoot.rect;
        // The adapter's top-right corner in world space, converted below to a screen y.
        var adapterCorner = _adapterRoot.TransformPoint(
            new Vector3(adapterRect.xMax, adapterRect.yMax, 0f));
        topScreenY = RectTransformUtility.WorldToScreenPoint(camera, adapterCorner).y;

        // A point clearTop units below that corner, so the two screen heights give the screen size
        // of one card unit.
        var clearTopCorner = _adapterRoot.TransformPoint(
            new Vector3(adapterRect.xMax, adapterRect.yMax - clearTop, 0f));
        var clearTopScreenY = RectTransformUtility.WorldToScreenPoint(camera, clearTopCorner).y;
        // Example: top at 900 px, clear point at 780 px and a clear top of 160 give 0.75 px per
        // card unit.
        screenPerCardUnit = (topScreenY - clearTopScreenY) / clearTop;
        return VanillaControlTipOffset.IsFinite(topScreenY)
            && VanillaControlTipOffset.IsFinite(clearTopScreenY)
            && VanillaControlTipOffset.IsFinite(screenPerCardUnit);
    }

    // One screen-Y scale applies to every line; each line is measured at its original,
    // unshifted position.
    private bool TryMeasureControlTipColumn(
        TextMeshProUGUI[] lines,
        out float topScreenY,
        out float screenPerLocal)
    {
        // MinValue lets the first line raise the top.
        topScreenY = float.MinValue;
        screenPerLocal = 0f;
        Canvas canvas = null;
        // The first non-null line supplies the canvas for the camera.
        for (var i = 0; i < lines.Length && canvas == null; i++)
        {
            if (lines[i] != null)
            {
                canvas = lines[i].canvas;
            }
        }

        if (!TryRootCanvasCamera(canvas, out var camera))
        {
            return false;
        }

        var hasScale = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line == null)
            {
                continue;
            }

            var rect = line.rectTransform;
            var parent = rect.parent;
            if (parent == null)
            {
                return false;
            }

            // The captured original minus the current position moves each line's measurement back
            // to where it started; a line with no capture is measured where it is.
            var originalY = _controlTipOffset.TryGetOriginal(
                i,
                rect,
                out var canonical)
                ? canonical.y - rect.anchoredPosition.y
                : 0f;
            var offset = parent.TransformVector(new Vector3(0f, originalY, 0f));
            rect.GetWorldCorners(TipCorners);
            // World corners 1 and 2 are a rect's top-left and top-right, so the higher of the two
            // is the line's top on screen.
            var lineTop = Mathf.Max(
                RectTransformUtility.WorldToScreenPoint(camera, TipCorners[1] + offset).y,
                RectTransformUtility.WorldToScreenPoint(camera, TipCorners[2] + offset).y);
            topScreenY = Mathf.Max(topScreenY, lineTop);

            // The scale is taken once, from the first non-null line: the screen-y change of one
            // local unit upward.
            if (!hasScale)
            {
                var local = rect.localPosition + new Vector3(0f, originalY, 0f);
                var origin = RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(local)).y;
                var unit = RectTransformUtility.WorldToScreenPoint(
                    camera,
                    parent.TransformPoint(local + Vector3.up)).y;
                screenPerLocal = unit - origin;
                hasScale = true;
            }
        }

        return hasScale
            && VanillaControlTipOffset.IsFinite(topScreenY)
            && VanillaControlTipOffset.IsFinite(screenPerLocal);
    }

    // Returns false until the card's root canvas can provide the required camera: overlay
    // has no camera because RectTransformUtility.WorldToScreenPoint already uses the
    // overlay-null convention; other modes need a non-null root-canvas world camera.
    private static bool TryRootCanvasCamera(Canvas canvas, out Camera camera)
    {
        // Callers pass the out camera straight to RectTransformUtility, so it starts null.
        camera = null;
        if (canvas == null)
        {
            return false;
        }

        // Measure through the root canvas camera so nested conversion cannot
        // distort the uniform top delta or per-unit scale.
        var rootCanvas = canvas.rootCanvas;
        if (rootCanvas == null)
        {
            return false;
        }

        if (rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            // Overlay canvases succeed with a null camera.
            return true;
        }

        camera = rootCanvas.worldCamera;
        return camera != null;
    }

    /// <summary>
    /// Reads the arrival state, so "settled" means the card has docked.
    /// </summary>
    private bool _isSettled => _arrivalState.IsSettled;

    /// <summary>
    /// Sets up the singleton, the typewriter source and its clip load, hides the card, then wires
    /// scene, theme, visibility and HUD motion events.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // A 2D looping source, since the typewriter sound plays for as long as its owners hold it.
        _typewriterAudioSource = gameObject.AddComponent<AudioSource>();
        _typewriterAudioSource.playOnAwake = false;
        _typewriterAudioSource.loop = true;
        _typewriterAudioSource.spatialBlend = 0f;
        _typewriterAudioSource.volume = TypewriterVolume;
        _typewriterAudioSource.pitch = TypewriterPitch;
        _loadTypewriterAudioCoroutine = StartCoroutine(LoadTypewriterAudio());
        ContractHudClipLibrary.EnsureLoaded(this);
        RebuildCardInks();
        // No shell exists yet, so the hide takes its no-shell branch and publishes a hidden card.
        Hide(immediate: true);

        SceneManager.sceneLoaded += OnSceneLoaded;
        UiTheme.ThemeChanged += OnUiThemeChanged;
        // Theme binding callbacks are wired before Subscribe so the first notification already
        // reaches them.
        _alertBelt.CuesRaised = _themeBinding.PlayBeltCues;
        _themeBinding.Restyled = OnThemeRestyled;
        _themeBinding.ThemeSwitched = RepaintCardInks;
        _themeBinding.BeltSteadyCues = _alertBelt.SteadyCues;
        _themeBinding.Card.SetSource(_cardSource);
        _themeBinding.Subscribe();
        GameplayUiVisibility.UnderPauseMenuVisibilityChanged += OnGameplayUiVisibilityChanged;
        GameplayHudMotion.MotionSampled += OnHudMotionSampled;
        GameplayHudMotion.LayoutChanged += OnHudLayoutChanged;
        // With no shell built yet this mainly sets the reserved prompt top for the current
        // visibility.
        ApplyPresentationVisibility(ShouldPresent());
    }

    /// <summary>
    /// Undoes Awake's subscriptions and drops the runtime clip, the materials, the prompt
    /// reservation and any tip shift.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseHudTextMaterials();
        SceneManager.sceneLoaded -= OnSceneLoaded;
        UiTheme.ThemeChanged -= OnUiThemeChanged;
        _themeBinding.Unsubscribe();
        GameplayUiVisibility.UnderPauseMenuVisibilityChanged -= OnGameplayUiVisibilityChanged;
        GameplayHudMotion.MotionSampled -= OnHudMotionSampled;
        GameplayHudMotion.LayoutChanged -= OnHudLayoutChanged;
        ClearTypewriterLoop();
        if (_typewriterClip != null)
        {
            // The clip was created from the downloaded file at runtime, so it is destroyed
            // explicitly.
            Destroy(_typewriterClip);
            _typewriterClip = null;
        }
        ContractHudLayoutBridge.SetReservedPromptTop(0f);
        _controlTipOffset.Restore();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Any scene but this one hides the card at once.
        if (scene.name != "SampleSceneRelay")
        {
            Hide(immediate: true);
        }
    }

    /// <summary>
    /// Opens the card for the current contract, or the salvage card where salvage is supported,
    /// then starts the arrival.
    /// </summary>
    internal void ShowContract()
    {
        // Assignments are refreshed first so the contract read next is current.
        MoonContractState.RefreshAssignments("hud reveal", false, false);
        var contract = MoonContractState.GetCurrentContract();
        _noContractSkipLevel = null;
        // With no contract and no salvage support the skip is remembered for
        // RestoreSalvageCardForOrdinaryMoon.
        if (contract == MoonContractType.None && !MoonContractState.CurrentLevelSupportsSalvageContract())
        {
            RememberNoContractSkip();
            TelviVia.Bootstrap.ContractsBootstrap.Log.LogDebug("No active moon contract - skipping HUD.");
            return;
        }

        var definition = MoonContractCatalog.Get(contract);
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts] HUD reveal contract: " + MoonContractState.GetCurrentContractDebugContext()
            + ", title='" + definition.Title + "'.");

        // Arrival bookkeeping is reset before any build, so a build that needs several frames
        // still sees an unsettled card.
        _arrivalState = _arrivalState.Begin();
        _sectionsOnly = false;
        _arrivalBaseHeight = 0f;
        _arrivalDockedHeight = 0f;
        _arrivalBeltReserved = false;
        _sideAppliedHeight = -1f;
        _restyleRemeasurePending = false;
        // Kept transparent until the arrival wipe raises it.
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 0f;
        }
        // Pending reveals are kept so they play again once the new card docks.
        StopSideReveal(keepPending: true);
        StopLayoutTween();
        _alertBelt.Hide();
        _alertBelt.ResetEdges();
        _displayedContract = contract;
        _pinnedCompleteKeys.Clear();
        _regressionLoggedKeys.Clear();
        // Without a shell there is nothing to animate.
        if (!EnsureCardBuilt())
        {
            return;
        }

        ApplyUnitAdapter(force: false);
        OpenCardMode();
        EnsureVanillaFont();
        ApplyTheme();
        ApplyPresentationVisibility(ShouldPresent());

        // Stops every coroutine of a previous card before the arrival begins, so none of them
        // writes to the new one.
        if (_animCoroutine != null)
        {
            StopCoroutine(_animCoroutine);
            _animCoroutine = null;
        }
        ClearArrivalReveal();
        if (_liveCoroutine != null)
        {
            StopCoroutine(_liveCoroutine);
            _liveCoroutine = null;
        }
        if (_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
            _fadeCoroutine = null;
        }
        StopObjectiveTypewriter();
        if (_textSwapFadeCoroutine != null)
        {
            StopCoroutine(_textSwapFadeCoroutine);
            _textSwapFadeCoroutine = null;
        }

        ClearStatusText();
        _widthTracker.Rebound();
        // The presentation is applied at once, because the arrival measures with it.
        ApplyCardPresentationNow();
        ResetStyleChrome();
        LayoutSideSection();
        ClearTypewriterLoop();
        MoonContractRuntimePatch.MarkRevealFrame();
        // AnimateSequence runs the approved arrival; its coroutine handle marks the arrival
        // window.
        _animCoroutine = StartCoroutine(AnimateSequence(definition.Title, definition.Briefing));
    }

    /// <summary>
    /// Converts a Stopwatch tick delta to milliseconds, e.g. 25,000 ticks at a 10,000,000 Hz
    /// frequency give 2.5 ms.
    /// </summary>
    private static double RevealMillisecondsSince(long startTimestamp)
    {
        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Only a full salvage card (contract None, not sections-only) is faded out; the skip is
    /// remembered after HideCard, which leaves it alone.
    /// </summary>
    internal bool HideSalvageCardForNoContractMoon()
    {
        if (!_isShowing || _sectionsOnly || _displayedContract != MoonContractType.None)
        {
            return false;
        }
        HideCard(immediate: false);
        RememberNoContractSkip();
        return true;
    }

    /// <summary>
    /// Reopens a card hidden by the salvage skip only on the same level object and landing day,
    /// while landed, not leaving and not in the ship phase.
    /// </summary>
    internal bool RestoreSalvageCardForOrdinaryMoon()
    {
        var start = StartOfRound.Instance;
        if (start == null
            || _noContractSkipLevel == null
            || !ReferenceEquals(start.currentLevel, _noContractSkipLevel)
            || LandingDay(start) != _noContractSkipDay
            || !start.shipHasLanded
            || start.shipIsLeaving
            || start.inShipPhase)
        {
            return false;
        }
        // A full card already showing needs no restore; a sections-only card is replaced.
        if (_isShowing && !_sectionsOnly)
        {
            return false;
        }
        ShowContract();
        return true;
    }

    private void RememberNoContractSkip()
    {
        var start = StartOfRound.Instance;
        _noContractSkipLevel = start != null ? start.currentLevel : null;
        _noContractSkipDay = start != null ? LandingDay(start) : -1;
    }

    /// <summary>
    /// Uses days spent as the landing day, or 0 without game stats.
    /// </summary>
    private static int LandingDay(StartOfRound start)
    {
        return start.gameStats == null ? 0 : start.gameStats.daysSpent;
    }

    /// <summary>
    /// Unlike HideCard, the public Hide forgets the salvage skip.
    /// </summary>
    internal void Hide(bool immediate = false)
    {
        _noContractSkipLevel = null;
        _noContractSkipDay = -1;
        HideCard(immediate);
    }

    /// <summary>
    /// Stops every card coroutine and resets arrival, side sections, alerts and content; the shell
    /// itself is faded or hidden, not destroyed.
    /// </summary>
    private void HideCard(bool immediate)
    {
        if (_animCoroutine != null)
        {
            StopCoroutine(_animCoroutine);
            _animCoroutine = null;
        }
        if (_liveCoroutine != null)
        {
            StopCoroutine(_liveCoroutine);
            _liveCoroutine = null;
        }
        if (_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
            _fadeCoroutine = null;
        }
        if (_textSwapFadeCoroutine != null)
        {
            StopCoroutine(_textSwapFadeCoroutine);
            _textSwapFadeCoroutine = null;
        }
        StopObjectiveTypewriter();
        ClearTypewriterLoop();
        StopLayoutTween();
        ClearArrivalReveal();
        _arrivalDockedHeight = 0f;
        _arrivalBaseHeight = 0f;
        _arrivalBeltReserved = false;
        _restyleRemeasurePending = false;
        // A fading hide keeps the chrome so PlayHideChrome can collapse it; an immediate hide or
        // missing shell resets it.
        ResetPresentation(keepChrome: !immediate && _canvasGroup != null);
        ResetSideSection();
        ContractHudWordPulse.Clear();
        _pinnedCompleteKeys.Clear();
        _regressionLoggedKeys.Clear();
        _alertBelt.Hide();
        ContractHudAlerts.Clear();
        WeatherChangeAlerts.Reset();
        _sectionsOnly = false;
        _isShowing = false;
        _arrivalState = _arrivalState.Begin();
        _isCompact = false;
        _displayedContract = MoonContractType.None;
        _lastLiveText = string.Empty;
        _lastSemanticSignature = string.Empty;

        if (immediate || _canvasGroup == null)
        {
            // _isShowing is already false, so this publishes the hidden card at once.
            PublishCardSource();
            ClearStatusText();
        }
        else
        {
            // On a fading hide only the belt is withdrawn now; FadeOut publishes the fully hidden
            // card when it ends.
            _cardSource.PublishBeltHidden();
        }

        ApplyPresentationVisibility(ShouldPresent());
        // Prompts get the space back at once rather than after the fade.
        ContractHudLayoutBridge.SetReservedPromptTop(0f);
        if (_canvasGroup == null)
        {
            // With no shell, and on an immediate hide, the pending presentation applies now
            // because no fade will do it later.
            ApplyPendingCardPresentation(restyleLiveCard: false);
            return;
        }
        if (immediate)
        {
            _canvasGroup.alpha = 0f;
            ApplyPendingCardPresentation(restyleLiveCard: false);
            return;
        }
        BeginHideFade();
    }

    /// <summary>
    /// Opens a card holding only side sections: no arrival, docked at once at the settled scale,
    /// title and main rows empty, and the live loop started.
    /// </summary>
    private bool OpenSectionsOnlyCard()
    {
        if (!EnsureCardBuilt())
        {
            return false;
        }
        if (_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
            _fadeCoroutine = null;
        }

        ClearStatusText();
        _widthTracker.Rebound();
        ApplyCardPresentationNow();
        _sectionsOnly = true;
        _isShowing = true;
        // Docks straight away so side sections count as visible content.
        _arrivalState = _arrivalState.Dock();
        _isCompact = true;
        _canvasGroup.alpha = 1f;
        _cardRect.localScale = Vector3.one * SettledScale;
        ResetStyleChrome();
        _chromeLive = true;
        OpenCardMode();
        _titleText.text = string.Empty;
        _objectiveText.text = string.Empty;
        PublishCardSource();
        _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
        _liveCoroutine = StartCoroutine(LiveUpdateLoop());
        ApplyUnitAdapter(force: false);
        ApplyTheme();
        ApplyPresentationVisibility(ShouldPresent());
        return true;
    }

    /// <summary>
    /// Builds the shell if needed and then, if still pending, the belt and side sections.
    /// </summary>
    internal bool EnsureCardBuilt()
    {
        if (!EnsureCardShellBuilt(out _))
        {
            return false;
        }
        if (_cardSectionsPending)
        {
            BuildCardSections();
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the shell whenever the parent it should live under differs from the one it was
    /// built under, e.g. when the HUD container appears after the fallback canvas was used.
    /// </summary>
    private bool EnsureCardShellBuilt(out bool built)
    {
        built = false;
        var hudContainer = ResolveVanillaHudContainer();
        var parent = hudContainer != null ? hudContainer : EnsureFallbackCanvas().transform;
        if (_adapterRoot != null && _attachedParent != null && _attachedParent == parent)
        {
            return true;
        }

        // The old shell is destroyed and its text materials released before the new one is built,
        // and all references to it are cleared.
        _themeBinding.Unbind();
        _cardHeightProvisional = false;
        StopStatusFade();
        if (_adapterRoot != null)
        {
            Destroy(_adapterRoot.gameObject);
        }
        ReleaseHudTextMaterials();
        _adapterRoot = null;
        _canvasGroup = null;
        _cardRect = null;
        _modeGroup = null;
        CancelFlicker();
        _arrivalMask = null;
        _arrivalFlashing = false;
        // The fallback canvas is dropped once the real HUD container exists.
        if (hudContainer != null && _fallbackCanvas != null)
        {
            Destroy(_fallbackCanvas.gameObject);
            _fallbackCanvas = null;
        }

        BuildCardShell(parent);
        _attachedParent = parent;
        built = true;
        return _adapterRoot != null;
    }

    /// <summary>
    /// True once the HUD container, clock and weight counter exist and the container has at least a
    /// 1×1 rect.
    /// </summary>
    internal static bool LobbyWarmInputsReady()
    {
        var hud = HUDManager.Instance;
        if (hud == null || hud.HUDContainer == null || hud.clockNumber == null || hud.weightCounter == null)
        {
            return false;
        }
        var container = hud.HUDContainer.transform as RectTransform;
        return container != null && container.rect.width >= 1f && container.rect.height >= 1f;
    }

    /// <summary>
    /// Splits the card's construction over three calls: stage 0 creates the instance, stage 1
    /// builds the shell, stage 2 builds the sections and fonts; each logs its time, and a stage
    /// with nothing to do returns without logging.
    /// </summary>
    internal static void RunLobbyWarmStage(int stage)
    {
        var started = Stopwatch.GetTimestamp();
        string step;
        if (stage == 0)
        {
            if (Instance != null)
            {
                return;
            }
            EnsureInstance();
            step = "HUD.Warm.EnsureInstance";
        }
        else
        {
            var hud = Instance;
            if (hud == null)
            {
                return;
            }
            if (stage == 1)
            {
                // Stage 1 logs only when a shell was actually built during this call.
                if (!hud.EnsureCardShellBuilt(out var built) || !built)
                {
                    return;
                }
                step = "HUD.Warm.EnsureCardBuilt.Card";
            }
            else
            {
                if (hud._adapterRoot == null || !hud._cardSectionsPending)
                {
                    return;
                }
                hud.EnsureCardBuilt();
                hud.EnsureVanillaFont();
                step = "HUD.Warm.EnsureCardBuilt.Sections";
            }
        }

        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.Timing] HUD warm step " + (stage + 1) + "/" + LobbyWarmStageCount + ": "
            + step + "=" + RevealMillisecondsSince(started).ToString("0.00") + "ms");
    }

    private static Transform ResolveVanillaHudContainer()
    {
        var hud = HUDManager.Instance;
        var container = hud != null ? hud.HUDContainer : null;
        return container != null ? container.transform : null;
    }

    /// <summary>
    /// Overlay canvas with a 1920×1080 reference scaled by height, used only while the vanilla HUD
    /// container is missing.
    /// </summary>
    private Canvas EnsureFallbackCanvas()
    {
        if (_fallbackCanvas != null)
        {
            return _fallbackCanvas;
        }

        var go = new GameObject("FallbackCanvas");
        go.transform.SetParent(transform, false);
        _fallbackCanvas = go.AddComponent<Canvas>();
        _fallbackCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _fallbackCanvas.sortingOrder = 100;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, ReferenceHeight);
        scaler.matchWidthOrHeight = 1f;
        return _fallbackCanvas;
    }

    /// <summary>
    /// Creates the shell: a centred, scaled root with a CanvasGroup, and a card anchored by its
    /// top-right corner holding the frame, title, objective, line art, status text and chrome.
    /// </summary>
    private void BuildCardShell(Transform parent)
    {
        var root = new GameObject("ZENRIRIX_ContractHud", typeof(RectTransform), typeof(CanvasGroup));
        root.transform.SetParent(parent, false);
        root.transform.SetAsLastSibling();
        _adapterRoot = root.GetComponent<RectTransform>();
        _adapterRoot.anchorMin = new Vector2(0.5f, 0.5f);
        _adapterRoot.anchorMax = new Vector2(0.5f, 0.5f);
        _adapterRoot.pivot = new Vector2(0.5f, 0.5f);

        _canvasGroup = root.GetComponent<CanvasGroup>();
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;
        _canvasGroup.alpha = 0f;

        var canvas = parent.GetComponentInParent<Canvas>();
        // The root canvas supplies the scale factor for the unit adapter and the camera for screen
        // conversions.
        _hostCanvas = canvas != null ? canvas.rootCanvas : null;
        _borderImages.Clear();
        _borderObjects.Clear();
        _borderObjectsCached = false;
        _vanillaFontVerified = false;
        ContractHudLayoutBridge.SetReservedPromptTop(0f);
        // Forced so the new root is sized even if the parent's size matches the last one.
        ApplyUnitAdapter(force: true);

        var card = new GameObject("ContractCard", typeof(RectTransform), typeof(RectMask2D));
        card.transform.SetParent(_adapterRoot, false);
        _cardRect = card.GetComponent<RectTransform>();
        _arrivalMask = card.GetComponent<RectMask2D>();
        // The mask stays off until the arrival wipe turns it on.
        _arrivalMask.enabled = false;
        BuildCardModeGroup(card);
        _cardRect.anchorMin = Vector2.one;
        _cardRect.anchorMax = Vector2.one;
        _cardRect.pivot = Vector2.one;
        _cardRect.anchoredPosition = GetSettledPosition();

        CreateBorder(card.transform);

        var titleGo = new GameObject("TitleText");
        titleGo.transform.SetParent(card.transform, false);
        _titleText = titleGo.AddComponent<TextMeshProUGUI>();
        _titleText.fontSize = DockedTitleFontSize;
        _titleText.fontStyle = FontStyles.Normal;
        _titleText.color = ContractUiTheme.Role(ContractUiTheme.CardLook.TextRole);
        _titleText.alignment = TextAlignmentOptions.TopLeft;
        // The title does not wrap; ApplyHeaderPose shrinks its font instead when it is too wide.
        _titleText.enableWordWrapping = false;
        _titleText.overflowMode = TextOverflowModes.Overflow;
        _titleText.raycastTarget = false;
        _titleText.richText = true;
        _titleRect = _titleText.rectTransform;
        AssignVanillaFont(_titleText);

        var objectiveGo = new GameObject("ObjectiveText");
        objectiveGo.transform.SetParent(card.transform, false);
        _objectiveText = objectiveGo.AddComponent<TextMeshProUGUI>();
        _objectiveText.fontSize = ContractHudSkinPolicy.BodyFontSize(StackStyled);
        _objectiveText.fontStyle = FontStyles.Normal;
        _objectiveText.color = ContractUiTheme.Role(ContractUiTheme.CardLook.TextRole);
        _objectiveText.alignment = TextAlignmentOptions.TopLeft;
        _objectiveText.enableWordWrapping = true;
        _objectiveText.overflowMode = TextOverflowModes.Overflow;
        _objectiveText.richText = true;
        _objectiveText.raycastTarget = false;
        _objectiveRect = _objectiveText.rectTransform;
        AssignVanillaFont(_objectiveText);
        _rowCues = new ContractHudRowCueRenderer(_objectiveText);

        BuildPresentationArt(card.transform);
        BuildStatusText();
        BuildStyleChrome();
        // Puts every new object on the parent's layer so the HUD camera renders it.
        ApplyLayerRecursively(root, parent.gameObject.layer);
        _themeBinding.BindCard(_cardRect);
        // Belt and side sections are left for EnsureCardBuilt, so they can be built on a later
        // frame.
        _cardSectionsPending = true;
        _widthTracker.Rebound();
        ResolveCardStyleTarget();
        // A pending presentation is applied in full; otherwise the current one is pushed onto the
        // new nodes.
        if (_presentationPending)
        {
            ApplyCardPresentation(restyleLiveCard: false);
            return;
        }
        ApplyCardStyleToNodes();
    }

    /// <summary>
    /// Builds the belt and side sections into the card, lays them out at the current size, then
    /// binds the belt to the theme and styles everything.
    /// </summary>
    private void BuildCardSections()
    {
        _cardSectionsPending = false;
        Transform parent = _cardRect;
        _alertBelt.Build(parent, AssignBeltFont);
        BuildSideSection(parent);
        ApplyCardLayout(_cardRect.sizeDelta);
        // The layer is reapplied because the belt and sections added new children.
        ApplyLayerRecursively(_adapterRoot.gameObject, _adapterRoot.parent.gameObject.layer);
        _themeBinding.BindBelt(_alertBelt.Root);
        ApplyCardStyleToNodes();
        ApplyBeltStyle();
    }

    /// <summary>
    /// Sets the layer on the object and all descendants, depth first.
    /// </summary>
    private static void ApplyLayerRecursively(GameObject root, int layer)
    {
        root.layer = layer;
        var t = root.transform;
        for (var i = 0; i < t.childCount; i++)
        {
            ApplyLayerRecursively(t.GetChild(i).gameObject, layer);
        }
    }

    /// <summary>
    /// Scales the root so it is ReferenceHeight units tall inside its parent: a 1280×720 parent
    /// gives a scale of 0.667 and a root of 1920×1080 units.
    /// </summary>
    private void ApplyUnitAdapter(bool force)
    {
        if (_adapterRoot == null)
        {
            return;
        }

        var parentRect = _adapterRoot.parent as RectTransform;
        var parentSize = parentRect != null ? parentRect.rect.size : Vector2.zero;
        // An unsized parent falls back to the screen size divided by the canvas scale factor, or
        // by the height ratio to 1080.
        if (parentSize.x < 1f || parentSize.y < 1f)
        {
            var scaleFactor = _hostCanvas != null && _hostCanvas.scaleFactor > 0.001f
                ? _hostCanvas.scaleFactor
                : Mathf.Max(0.001f, Screen.height / ReferenceHeight);
            parentSize = new Vector2(Screen.width / scaleFactor, Screen.height / scaleFactor);
        }
        // Changes under half a unit are ignored unless forced (0.25 is 0.5 squared).
        if (!force && (parentSize - _adapterParentSize).sqrMagnitude < 0.25f)
        {
            return;
        }

        _adapterParentSize = parentSize;
        var scale = parentSize.y / ReferenceHeight;
        _adapterRoot.localScale = new Vector3(scale, scale, 1f);
        _adapterRoot.anchoredPosition = Vector2.zero;
        _adapterRoot.sizeDelta = new Vector2(parentSize.x / scale, ReferenceHeight);
        // A forced build has no live card yet; a showing card is re-docked and its prompt
        // reservation re-sent.
        if (!force && _cardRect != null && _isShowing)
        {
            if (_isSettled)
            {
                _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
            }
            UpdateReservedPromptTop();
        }
    }

    /// <summary>
    /// Screen pixels per card unit: canvas scale factor times the root's scale, e.g. 1.5 × 1 = 1.5;
    /// never below 0.001.
    /// </summary>
    private float PixelsPerCardUnit()
    {
        var scaleFactor = _hostCanvas != null && _hostCanvas.scaleFactor > 0.001f
            ? _hostCanvas.scaleFactor
            : Mathf.Max(0.001f, Screen.height / ReferenceHeight);
        var adapterScale = _adapterRoot != null ? _adapterRoot.localScale.y : 1f;
        return Mathf.Max(0.001f, scaleFactor * adapterScale);
    }

    /// <summary>
    /// Waits until the HUD clock, and for stacked cards the weight counter, exist before fonting;
    /// then runs once per shell.
    /// </summary>
    private void EnsureVanillaFont()
    {
        var hud = HUDManager.Instance;
        if (_vanillaFontVerified
            || hud == null
            || hud.clockNumber == null
            || (StackStyled && hud.weightCounter == null))
        {
            return;
        }

        AssignCardFonts();
        _alertBelt.AssignFont(AssignBeltFont);
        _vanillaFontVerified = true;
        _themeBinding.RefreshStyle();
        _alertBelt.Remeasure();
    }

    private void AssignCardFonts()
    {
        if (_titleText != null)
        {
            AssignVanillaFont(_titleText);
        }
        if (_objectiveText != null)
        {
            AssignVanillaFont(_objectiveText);
        }
        if (_statusText != null)
        {
            AssignVanillaFont(_statusText);
        }
        AssignSideSectionFonts();
    }

    private void AssignVanillaFont(TextMeshProUGUI tmp)
    {
        AssignVanillaFont(tmp, StackStyled);
    }

    /// <summary>
    /// Belt text takes the stock HUD face when the belt is not themed and the card is stacked; when
    /// that face cannot be applied the plain vanilla font is used.
    /// </summary>
    private void AssignBeltFont(TextMeshProUGUI tmp)
    {
        _beltStockFace = BeltStockFace;
        var stockFace = _beltStockFace
            ? VanillaHudText.StockFace(HUDManager.Instance)
            : default(VanillaHudFace);
        if (!ContractHudTextFace.TryApplyBeltStock(tmp, StackStyled, _themeBinding.Belt.IsThemed, in stockFace))
        {
            AssignVanillaFont(tmp, false);
        }
    }

    /// <summary>
    /// Tries the stock face, then the 3270 HUD font with a per-text material copy carrying the
    /// clock's underlay, then the clock's own font, then any loaded font whose name matches.
    /// </summary>
    private void AssignVanillaFont(TextMeshProUGUI tmp, bool stackStyled)
    {
        var stockFace = stackStyled
            ? VanillaHudText.StockFace(HUDManager.Instance)
            : default(VanillaHudFace);
        if (ContractHudTextFace.TryApplyStock(tmp, stackStyled, in stockFace))
        {
            return;
        }

        if (VanillaFonts.TryGetHud3270Sdf(out var hudFont))
        {
            tmp.font = hudFont;
            var baseMaterial = hudFont.material;
            if (baseMaterial == null)
            {
                return;
            }

            Material clockMaterial = null;
            if (HUDManager.Instance != null && HUDManager.Instance.clockNumber != null)
            {
                clockMaterial = HUDManager.Instance.clockNumber.fontSharedMaterial;
            }

            // A copy made for another shader is destroyed and recreated from the base material.
            if (_hudTextMaterials.TryGetValue(tmp, out var material)
                && material != null
                && material.shader != baseMaterial.shader)
            {
                Destroy(material);
                material = null;
            }

            if (material == null)
            {
                material = new Material(baseMaterial);
                material.name = "ContractHUD " + tmp.name;
                _hudTextMaterials[tmp] = material;
            }
            else
            {
                // A reused copy takes the base material's properties and keywords again, so
                // underlay changes do not accumulate.
                material.CopyPropertiesFromMaterial(baseMaterial);
                material.shaderKeywords = baseMaterial.shaderKeywords;
            }

            if (clockMaterial != null)
            {
                VanillaFonts.CarryHudUnderlay(material, clockMaterial);
            }
            // The per-text copy keeps one text's material edits from affecting other texts that
            // share the font.
            tmp.fontSharedMaterial = material;
            tmp.UpdateMeshPadding();
            return;
        }

        if (HUDManager.Instance != null && HUDManager.Instance.clockNumber != null)
        {
            var clock = HUDManager.Instance.clockNumber;
            var clockFont = clock.font;
            if (clockFont != null)
            {
                tmp.font = clockFont;
                if (clock.fontSharedMaterial != null)
                {
                    if (!_hudTextMaterials.TryGetValue(tmp, out var material))
                    {
                        material = new Material(clock.fontSharedMaterial);
                        material.name = "ContractHUD " + tmp.name;
                        _hudTextMaterials.Add(tmp, material);
                    }
                    else
                    {
                        material.CopyPropertiesFromMaterial(clock.fontSharedMaterial);
                    }
                    tmp.fontSharedMaterial = material;
                    tmp.UpdateMeshPadding();
                }
                return;
            }
        }

        // Last resort: the first loaded font asset whose name matches one of the three fragments.
        foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (font.name.Contains("3270") || font.name.Contains("edunline") || font.name.Contains("EdgeOf"))
            {
                tmp.font = font;
                return;
            }
        }
    }

    /// <summary>
    /// Destroys every per-text material copy and empties the table; called on shell rebuild and on
    /// destroy.
    /// </summary>
    private void ReleaseHudTextMaterials()
    {
        foreach (var material in _hudTextMaterials.Values)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
        _hudTextMaterials.Clear();
    }

    /// <summary>
    /// The frame is registered so ApplyTheme colours it with the frame role.
    /// </summary>
    private void CreateBorder(Transform parent)
    {
        _cardFrame = ContractHudFrame.Create(parent, "BorderFrame");
        _borderImages.Add(_cardFrame);
    }

    private IEnumerator AnimateSequence(string title, string objective)
    {
        yield return AnimateApprovedArrival();
    }

    /// <summary>
    /// Assigns the text and forces a mesh update so the character count is known, then reveals one
    /// character per step from the start count, holding the owner's typewriter loop.
    /// </summary>
    private IEnumerator TypewriterText(TextMeshProUGUI tmp, string fullText, ContractHudTypewriterOwner owner, int startVisibleCharacters = 0)
    {
        tmp.text = fullText ?? string.Empty;
        tmp.maxVisibleCharacters = 0;
        tmp.ForceMeshUpdate(false, false);
        var visibleCharacters = tmp.textInfo.characterCount;
        var first = Mathf.Clamp(startVisibleCharacters, 0, visibleCharacters);
        // Text with no visible characters, or a start at or past the end, is shown whole with no
        // sound.
        if (visibleCharacters <= 0)
        {
            tmp.maxVisibleCharacters = int.MaxValue;
            yield break;
        }

        tmp.maxVisibleCharacters = first;
        if (first >= visibleCharacters)
        {
            tmp.maxVisibleCharacters = int.MaxValue;
            yield break;
        }

        StartTypewriterLoop(owner);
        for (var shown = first + 1; shown <= visibleCharacters; shown++)
        {
            tmp.maxVisibleCharacters = shown;
            // Realtime waits keep typing at its pace when the game's time scale changes.
            yield return new WaitForSecondsRealtime(TypewriterCharDelay);
        }
        // The limit is lifted at the end so later edits to the text are not clipped.
        tmp.maxVisibleCharacters = int.MaxValue;
        ReleaseTypewriterLoop(owner);
    }

    /// <summary>
    /// The card is anchored by its top-right corner, so centring it offsets by half the root minus
    /// half the scaled card: a 1920×1080 root and a 600×200 card at scale 1 give (−660, −440).
    /// </summary>
    private Vector2 GetCenteredPosition()
    {
        var width = _adapterRoot != null && _adapterRoot.rect.width > 1f
            ? _adapterRoot.rect.width
            : Screen.width / Mathf.Max(0.001f, Screen.height / ReferenceHeight);
        var height = _adapterRoot != null && _adapterRoot.rect.height > 1f
            ? _adapterRoot.rect.height
            : ReferenceHeight;
        var size = _cardRect.sizeDelta * _cardRect.localScale.x;
        return new Vector2(-width * 0.5f + size.x * 0.5f, -height * 0.5f + size.y * 0.5f);
    }

    /// <summary>
    /// Docked corner position in card units: margin plus safe-area insets, pushed down when the
    /// belt is shown or reserved; no insets and no belt give (−24, −24).
    /// </summary>
    private Vector2 GetSettledPosition()
    {
        var pixelsPerUnit = PixelsPerCardUnit();
        var safeArea = Screen.safeArea;
        var rightInset = Mathf.Max(0f, Screen.width - safeArea.xMax) / pixelsPerUnit;
        var topInset = Mathf.Max(0f, Screen.height - safeArea.yMax) / pixelsPerUnit;
        var beltPush = 0f;
        if (BeltShownOrReserved)
        {
            var themed = _themeBinding.Belt.IsThemed;
            var above = 0f;
            if (themed)
            {
                MeasureBeltExtents(out above, out _);
            }
            // The 44-unit belt band, the part of a themed belt above the card and the settled
            // scale decide the push.
            beltPush = ContractHudSkinPolicy.BeltPushDown(themed, 44f, above, SettledScale);
        }
        return new Vector2(-(CornerMargin + rightInset), -(CornerMargin + topInset + beltPush));
    }

    /// <summary>
    /// Before settle the arrival's reservation counts; after it only an active belt.
    /// </summary>
    private bool BeltShownOrReserved =>
        (_isSettled && _alertBelt.IsActive) || (!_isSettled && _arrivalBeltReserved);

    /// <summary>
    /// How far the belt reaches above and below the card's rect, in card-local units, each clamped
    /// at zero.
    /// </summary>
    private void MeasureBeltExtents(out float above, out float below)
    {
        above = 0f;
        below = 0f;
        var beltRect = _alertBelt.Root as RectTransform;
        if (_cardRect == null || beltRect == null)
        {
            return;
        }

        beltRect.GetWorldCorners(BeltCorners);
        var top = float.MinValue;
        var bottom = float.MaxValue;
        for (var i = 0; i < BeltCorners.Length; i++)
        {
            var y = _cardRect.InverseTransformPoint(BeltCorners[i]).y;
            if (y > top)
            {
                top = y;
            }
            if (y < bottom)
            {
                bottom = y;
            }
        }

        var cardBounds = _cardRect.rect;
        above = Mathf.Max(0f, top - cardBounds.yMax);
        below = Mathf.Max(0f, cardBounds.yMin - bottom);
    }

    /// <summary>
    /// Docked position plus the scaled HUD motion offset and any flicker offset.
    /// </summary>
    private Vector2 GetMotionAdjustedSettledPosition()
    {
        return GetSettledPosition()
            + GameplayHudMotion.CurrentOffset * ContractMotionScale
            + new Vector2(_flickerOffset, 0f);
    }

    /// <summary>
    /// Every 0.25 s of realtime while the card shows: rescale, follow HUD visibility and, unless
    /// the HUD is hidden or the local player is dead, sample weather alerts, repaint and re-send
    /// the prompt top.
    /// </summary>
    private IEnumerator LiveUpdateLoop()
    {
        while (_isShowing)
        {
            var hudHidden = IsVanillaHudHidden();
            ApplyUnitAdapter(force: false);
            ApplyPresentationVisibility(GameplayUiVisibility.IsVisibleUnderPauseMenu && !hudHidden);
            if (!hudHidden && !IsLocalPlayerSpectating())
            {
                WeatherChangeAlerts.Sample();
                RenderLivePanel(force: false);
                UpdateReservedPromptTop();
            }
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    /// <summary>
    /// Reads HUDManager's hudHidden through a field reference resolved once; a failed lookup is
    /// logged and the HUD is then treated as shown.
    /// </summary>
    private static bool IsVanillaHudHidden()
    {
        var hud = HUDManager.Instance;
        if (hud == null)
        {
            return false;
        }

        if (!_hudHiddenRefResolved)
        {
            _hudHiddenRefResolved = true;
            try
            {
                _hudHiddenRef = AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden");
            }
            catch (Exception ex)
            {
                _hudHiddenRef = null;
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts] HUDManager.hudHidden is unavailable; the contract card will not follow vanilla HUD hides: " + ex.Message);
            }
        }

        if (_hudHiddenRef == null)
        {
            return false;
        }
        return _hudHiddenRef(hud);
    }

    private static bool IsLocalPlayerSpectating()
    {
        var network = GameNetworkManager.Instance;
        var player = network != null ? network.localPlayerController : null;
        return player != null && player.isPlayerDead;
    }

    /// <summary>
    /// Polls contract and alert state and chooses the cheapest repaint: an advance animation, a
    /// value-only status update, a belt-only relayout, or a full text swap.
    /// </summary>
    private void RenderLivePanel(bool force)
    {
        if (_displayedContract == MoonContractType.None && !MoonContractState.CurrentLevelSupportsSalvageContract())
        {
            return;
        }

        // Refreshes the signature into the shared builder; the string is not created here.
        AppendLiveSemanticSignature(_signatureBuilder);
        var beltChanged = UpdateAlertBelt();
        if (_isSettled)
        {
            _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
        }

        var objectives = GetPresentedObjectives();
        ObserveCardModeContent(objectives);
        ConsumeChangeDetection(objectives, seedOnly: false);
        var selected = ContractHudObjectivePresentation.Select(objectives);
        var busy = _presentationBusy;
        // During an advance only a failed selection interrupts it; anything else waits for the
        // advance to finish.
        if (busy)
        {
            // Only a failure interrupts an advance that is still presenting.
            if (!selected.HasValue || !selected.Value.IsFailed)
            {
                return;
            }
            StopObjectiveTypewriter();
            _objectiveText.alpha = 1f;
        }

        var completed = ContractHudObjectivePresentation.CompletedPrevious(objectives, _activeObjective, selected);
        _activeObjective = selected;
        // A completed step plays the advance unless the repaint is forced or a blackout pair is
        // showing.
        if (!force && completed.HasValue && ContractHudObjectivePresentation.BlackoutPair(objectives) == null)
        {
            _objectiveTypeCoroutine = StartCoroutine(AnimateObjectiveAdvance(completed.Value, _audioEligibleForLastPoll));
            return;
        }

        _isCompact = true;
        var stack = StackStyled;
        var text = stack ? ComposeStackBody(objectives) : BuildLiveObjectiveText(compact: true);
        // Same main rows and same status identity but changed values: the status text is rewritten
        // in place with no cross-fade and the card resized to fit.
        if (stack && !force && !busy && text == _lastLiveText && StatusValueOnlyChanged)
        {
            _cardSource.Step = ContractHudCardRows.Live(_displayedContract, objectives, _cardSource.Rows);
            PublishCardSource();
            if (ContractHudObjectivePresentation.IsDriveDeparted(selected) != _titleStruck)
            {
                ApplyLiveTitle(selected);
            }
            ShowStatusBlock(false);
            ResizeLiveCard(_lastLiveText, animate: true);
            if (beltChanged)
            {
                _themeBinding.RefreshLayout();
            }
            return;
        }

        // Nothing the text shows changed; only the struck title and a belt change are handled.
        if (!force && text == _lastLiveText && (!stack || !StatusBlockChanged))
        {
            if (ContractHudObjectivePresentation.IsDriveDeparted(selected) != _titleStruck)
            {
                ApplyLiveTitle(selected);
            }
            if (beltChanged)
            {
                ApplyCardLayout(_cardRect.sizeDelta);
                // A belt change resizes only when it changes the card's height.
                if (BeltChangedCardHeight() != _cardRect.sizeDelta.y)
                {
                    ResizeLiveCard(_lastLiveText, animate: true);
                }
                _themeBinding.RefreshLayout();
                UpdateReservedPromptTop();
            }
            return;
        }

        // Full path: new step rows, title, objective text, and a status cross-fade unless forced.
        _cardSource.Step = ContractHudCardRows.Live(_displayedContract, objectives, _cardSource.Rows);
        ApplyLiveTitle(selected);
        ApplyObjectiveText(text, force);
        if (stack)
        {
            ShowStatusBlock(!force);
        }
    }

    /// <summary>
    /// Recomputes the struck flag and title, repaints and republishes.
    /// </summary>
    private void ApplyLiveTitle(MoonContractObjective? selected)
    {
        _titleStruck = ContractHudObjectivePresentation.IsDriveDeparted(selected);
        _titleText.text = BuildLiveTitle();
        ApplyTheme();
        PublishCardSource();
    }

    /// <summary>
    /// Stops any advance, records the text, resizes (animated unless forced) and either fades the
    /// text over or writes it at once.
    /// </summary>
    private void ApplyObjectiveText(string nextText, bool force, bool fadeSwap = false)
    {
        StopObjectiveTypewriter();
        _lastLiveText = nextText;
        ResizeLiveCard(nextText, !force);
        if (fadeSwap && isActiveAndEnabled)
        {
            if (_textSwapFadeCoroutine != null)
            {
                StopCoroutine(_textSwapFadeCoroutine);
            }
            _textSwapFadeCoroutine = StartCoroutine(FadeObjectiveSwap(nextText));
            return;
        }

        _objectiveText.alpha = 1f;
        _objectiveText.text = nextText;
        _objectiveText.maxVisibleCharacters = int.MaxValue;
    }

    /// <summary>
    /// Fades the objective out over 0.075 s, swaps the text, and fades it back in over another
    /// 0.075 s.
    /// </summary>
    private IEnumerator FadeObjectiveSwap(string nextText)
    {
        var half = 0.075f;
        var elapsed = 0f;
        while (elapsed < half)
        {
            elapsed += Time.unscaledDeltaTime;
            _objectiveText.alpha = Mathf.Lerp(1f, 0f, Mathf.Clamp01(elapsed / half));
            yield return null;
        }

        _objectiveText.text = nextText;
        _objectiveText.maxVisibleCharacters = int.MaxValue;
        elapsed = 0f;
        while (elapsed < half)
        {
            elapsed += Time.unscaledDeltaTime;
            _objectiveText.alpha = Mathf.Lerp(0f, 1f, Mathf.Clamp01(elapsed / half));
            yield return null;
        }
        _objectiveText.alpha = 1f;
        _textSwapFadeCoroutine = null;
    }

    /// <summary>
    /// Also clears the busy flag, so an interrupted advance cannot leave the card blocked.
    /// </summary>
    private void StopObjectiveTypewriter()
    {
        _presentationBusy = false;
        if (_objectiveTypeCoroutine != null)
        {
            StopCoroutine(_objectiveTypeCoroutine);
            _objectiveTypeCoroutine = null;
        }
        ReleaseTypewriterLoop(ContractHudTypewriterOwner.Objective);
    }

    // Drops rich-text tags and carriage returns.
    private static string ToPlainObjectiveText(string text)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length);
        var inTag = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Everything from a '<' through the next '>' is dropped, so
            // "<color=#fff>A</color>\r\nB" becomes "A\nB"; an unclosed '<' drops the rest.
            if (c == '<')
            {
                inTag = true;
            }
            else if (inTag)
            {
                if (c == '>')
                {
                    inTag = false;
                }
            }
            else if (c != '\r')
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cached per contract and struck state; the cached contract starts at −1 so the first call
    /// always builds.
    /// </summary>
    private string BuildLiveTitle()
    {
        if (_cachedTitle != null && _cachedTitleContract == _displayedContract && _cachedTitleStruck == _titleStruck)
        {
            return _cachedTitle;
        }

        _cachedTitleContract = _displayedContract;
        _cachedTitleStruck = _titleStruck;
        var name = _displayedContract == MoonContractType.None
            ? "SALVAGE"
            : MoonContractCatalog.Get(_displayedContract).DisplayName.ToUpperInvariant();
        _cachedTitle = ContractHudObjectivePresentation.Title(name, _titleStruck);
        return _cachedTitle;
    }

    /// <summary>
    /// Pins completed keys so an objective reported incomplete after completing stays complete on
    /// the card, and logs each such key once per card.
    /// </summary>
    private List<MoonContractObjective> GetPresentedObjectives()
    {
        var objectives = MoonContractState.GetObjectives(_displayedContract);
        _regressedKeyScratch.Clear();
        ContractHudObjectivePresentation.PinCompletedActions(objectives, _pinnedCompleteKeys, _regressedKeyScratch);
        for (var i = 0; i < _regressedKeyScratch.Count; i++)
        {
            var key = _regressedKeyScratch[i];
            if (_regressionLoggedKeys.Add(key))
            {
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                    string.Format("[MoonContracts] Objective '{0}' on {1} reported incomplete after completing; ", key, _displayedContract)
                    + "the card keeps it complete for the round. The provider should latch it (#880).");
            }
        }
        return objectives;
    }

    /// <summary>
    /// Picks the legacy text: the salvage row, a blackout pair on two lines, "Objectives complete",
    /// a failed row with an optional voided line, or the selected row with its status context.
    /// </summary>
    private string BuildLiveObjectiveText(bool compact)
    {
        if (_displayedContract == MoonContractType.None)
        {
            return FormatObjectiveLine(ContractHudCardRows.Salvage);
        }

        var objectives = GetPresentedObjectives();
        var blackoutPair = ContractHudObjectivePresentation.BlackoutPair(objectives);
        if (blackoutPair != null)
        {
            return FormatObjectiveLine(blackoutPair[0]) + "\n" + FormatObjectiveLine(blackoutPair[1]);
        }

        var selected = ContractHudObjectivePresentation.Select(objectives);
        if (!selected.HasValue)
        {
            return "Objectives complete";
        }

        if (selected.Value.IsFailed)
        {
            if (!ContractHudObjectivePresentation.AppendsVoidedLine(selected.Value))
            {
                return FormatObjectiveLine(selected.Value);
            }
            return FormatObjectiveLine(selected.Value) + "\n" + FormatVoidedLine();
        }

        return FormatObjectiveLine(ContractHudObjectivePresentation.WithStatusContext(selected.Value, objectives));
    }

    private static string FormatVoidedLine()
    {
        return "<color=" + ContractUiTheme.RoleHex(ContractUiTheme.CardLook.DimRole) + ">Contract voided.</color>";
    }

    /// <summary>
    /// Colours a row: failed rows are dim when lost and danger otherwise; lethal rows are danger;
    /// complete rows are dim.
    /// </summary>
    private static string FormatObjectiveLine(MoonContractObjective objective)
    {
        var look = ContractUiTheme.CardLook;
        string color;
        if (objective.IsFailed)
        {
            color = objective.Lost ? ContractUiTheme.RoleHex(look.DimRole) : ContractUiTheme.DangerHex;
        }
        else
        {
            color = objective.Lethal
                ? ContractUiTheme.DangerHex
                : ContractUiTheme.RoleHex(objective.IsComplete ? look.DimRole : look.TextRole);
        }

        // Status rows have no marker and no indent.
        if (objective.Kind == MoonContractObjectiveKind.Status)
        {
            return "<color=" + color + ">" + ContractHudObjectivePresentation.Escape(objective.Text) + "</color>";
        }

        var box = objective.IsFailed ? "[!]" : objective.IsComplete ? "[X]" : "[ ]";
        var label = ContractHudObjectivePresentation.WithCounter(objective);
        // The box glyphs are written fully transparent, so they only reserve the 32-unit indent;
        // the visible marker is left to the line art bound to this text.
        return "<indent=32><pos=0><alpha=#00>" + box + "<alpha=#FF><pos=32><color=" + color + ">" + label + "</color></indent>";
    }

    private string BuildLiveSemanticSignature()
    {
        AppendLiveSemanticSignature(_signatureBuilder);
        return _signatureBuilder.ToString();
    }

    /// <summary>
    /// Builds "contract|" followed by one "|kind:key:complete/total:state" entry per objective,
    /// e.g. "3||1:scrap:2/5:A", then the escalation parts.
    /// </summary>
    private void AppendLiveSemanticSignature(StringBuilder sb)
    {
        sb.Length = 0;
        sb.Append((int)_displayedContract).Append('|');
        if (_displayedContract != MoonContractType.None)
        {
            AppendObjectiveSignature(sb, GetPresentedObjectives());
        }
        AppendEscalationSignatures(sb);
    }

    private static void AppendObjectiveSignature(StringBuilder sb, IReadOnlyList<MoonContractObjective> objectives)
    {
        if (objectives == null)
        {
            return;
        }

        for (var i = 0; i < objectives.Count; i++)
        {
            var objective = objectives[i];
            sb.Append('|').Append((int)objective.Kind)
                .Append(':').Append(objective.SignatureKey)
                .Append(':').Append(objective.Complete)
                .Append('/').Append(objective.Total)
                .Append(':').Append(objective.IsFailed ? 'F' : objective.IsComplete ? 'C' : 'A');
        }
    }

    /// <summary>
    /// Each active escalation adds its title and objectives, then the alert list adds its own part.
    /// </summary>
    private static void AppendEscalationSignatures(StringBuilder sb)
    {
        if (MoonEscalationState.HasActiveEscalation)
        {
            sb.Append("|E:").Append(MoonEscalationState.ActiveTitle);
            AppendObjectiveSignature(sb, MoonEscalationState.GetActiveObjectives());
        }
        if (CodeRebirthCrashedShipObjectiveState.IsActive)
        {
            sb.Append("|E:").Append(CodeRebirthCrashedShipObjectiveState.ActiveTitle);
            AppendObjectiveSignature(sb, CodeRebirthCrashedShipObjectiveState.GetActiveObjectives());
        }
        if (ShipPowerEscalationObjectiveState.IsActive)
        {
            sb.Append("|E:").Append(ShipPowerEscalationObjectiveState.ActiveTitle);
            AppendObjectiveSignature(sb, ShipPowerEscalationObjectiveState.GetActiveObjectives());
        }
        ContractHudAlerts.AppendSignature(sb);
    }

    /// <summary>
    /// Rebuilds belt segments from the escalations and alerts, passes them to the belt only once
    /// the card has settled, and returns whether the belt changed.
    /// </summary>
    private bool UpdateAlertBelt()
    {
        _beltSegments.Clear();
        if (MoonEscalationState.HasActiveEscalation)
        {
            AppendBeltSegments(MoonEscalationState.ActiveTitle, MoonEscalationState.GetActiveObjectives(), audible: true);
        }
        if (CodeRebirthCrashedShipObjectiveState.IsActive)
        {
            AppendBeltSegments(CodeRebirthCrashedShipObjectiveState.ActiveTitle, CodeRebirthCrashedShipObjectiveState.GetActiveObjectives(), audible: false);
        }
        ContractHudAlerts.Collect(_beltSegments);

        // Edges are only observed on a settled card, so the arrival cannot raise belt cues early.
        var edgesRaised = _isSettled && _alertBelt.ObserveEdges(_beltSegments);
        var wasActive = _alertBelt.IsActive;
        var changed = _alertBelt.SetSegments(
            ContractHudArrival.ContentVisible(_isSettled, _beltSegments.Count > 0) ? _beltSegments : null);
        // A new edge or a belt that just appeared wakes the card-mode fade.
        if (edgesRaised || (!wasActive && _alertBelt.IsActive))
        {
            WakeCardMode(snap: false);
        }
        if (changed)
        {
            _themeBinding.RefreshBelt();
            PublishCardSource();
        }
        return changed;
    }

    /// <summary>
    /// Adds one belt segment for an escalation: its lead row, lethal if any row is lethal, with
    /// progress counting completed non-status rows.
    /// </summary>
    private static void AppendBeltSegments(string title, IReadOnlyList<MoonContractObjective> objectives, bool audible)
    {
        if (objectives == null || objectives.Count == 0)
        {
            return;
        }

        // The first incomplete row leads the segment; a finished list shows its last row.
        var current = objectives[objectives.Count - 1];
        // For rows [done, open, done status] the lead is the open row and progress is 1.
        for (var i = 0; i < objectives.Count; i++)
        {
            if (!objectives[i].IsComplete)
            {
                current = objectives[i];
                break;
            }
        }

        var lethal = false;
        var progress = 0;
        for (var i = 0; i < objectives.Count; i++)
        {
            var objective = objectives[i];
            lethal |= objective.Lethal;
            if (objective.IsComplete && objective.Kind != MoonContractObjectiveKind.Status)
            {
                progress++;
            }
        }

        _beltSegmentBuilder.Length = 0;
        ContractHudAlertText.Append(_beltSegmentBuilder, title, in current);
        _beltSegments.Add(new ContractHudAlertSegment
        {
            Text = _beltSegmentBuilder.ToString(),
            Key = ContractHudAlertText.Identity(title, in current, lethal),
            Lethal = lethal,
            Source = title ?? string.Empty,
            Audible = audible,
            Failed = current.IsFailed,
            Progress = progress,
        });
    }

    /// <summary>
    /// Per-frame order: style, fonts, row cues, side sections, remeasures, chrome, card-mode fade
    /// and tip shift; the belt ticks last, only for a shown card with an active belt.
    /// </summary>
    private void Update()
    {
        TickCardStyle();
        if (_isShowing)
        {
            EnsureVanillaFont();
        }
        TickRowCues();
        TickSideSection();
        if (_restyleRemeasurePending || _sideRemeasurePending)
        {
            RemeasureAfterRestyle();
        }
        if (_cardHeightProvisional)
        {
            SettleProvisionalCardHeight();
        }
        TickStyleChrome();
        TickCardMode(Time.unscaledDeltaTime);
        TickControlTipOffset();

        if (!_isShowing || !_alertBelt.IsActive)
        {
            return;
        }
        if (_adapterRoot == null || !_adapterRoot.gameObject.activeInHierarchy)
        {
            return;
        }
        _alertBelt.Tick(Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Legacy cards are 500 units wide with text room of 500 minus both paddings; stacked cards are
    /// measured by MeasureStackCardSize.
    /// </summary>
    private Vector2 MeasureStockCardSize(string objectiveText, bool compact)
    {
        var metrics = CardMetrics;
        if (StackStyled)
        {
            return MeasureStackCardSize(objectiveText, compact, in metrics);
        }

        var width = 500f;
        var room = width - metrics.SidePadding * 2f;
        var mainHeight = _objectiveText.GetPreferredValues(objectiveText ?? string.Empty, room, UnwrappedExtent).y;
        _mainBlockHeight = mainHeight;
        _statusBlockHeight = 0f;
        var minHeight = compact ? metrics.CompactMinHeight : metrics.MinHeight;
        var docked = ContractHudArrival.DockedHeight(
            mainHeight, minHeight, metrics.TopPadding, metrics.TitleHeight, metrics.TitleGap, metrics.BottomPadding, SideSectionHeight);
        return new Vector2(
            width,
            _sectionsOnly ? ContractHudSideSectionLayout.SectionsOnlyHeight(metrics.BottomPadding, SideSectionHeight) : docked);
    }

    /// <summary>
    /// Resizes the card for a text. Mid-arrival only the docked target moves; otherwise the card is
    /// measured, passed through the themed view, and applied at once or tweened.
    /// </summary>
    private void ResizeLiveCard(string objectiveText, bool animate)
    {
        if (_cardRect == null || _titleText == null || _objectiveText == null)
        {
            return;
        }

        // While the arrival owns the size, a settled card is laid out at the new target without a
        // tween.
        if (_isShowing && _animCoroutine != null && _arrivalBaseHeight > 0f)
        {
            // Mid-arrival the flight owns the size; only the docked destination moves.
            var stockHeight = ContractHudArrival.ArrivalDestinationHeight(_arrivalBaseHeight, SideSectionHeight);
            _arrivalDockedHeight = CardHeight(stockHeight);
            LogCardSize(stockHeight);
            _sideAppliedHeight = SideSectionHeight;
            if (_isSettled)
            {
                ApplyCardLayout(new Vector2(CurrentCardWidth, _arrivalDockedHeight));
                _themeBinding.RefreshLayout();
            }
            return;
        }

        var stockSize = MeasureStockCardSize(objectiveText, _isCompact);
        var target = new Vector2(stockSize.x, CardHeight(stockSize.y));
        LogCardSize(stockSize.y);
        _sideAppliedHeight = SideSectionHeight;
        if (!animate)
        {
            StopLayoutTween();
            ApplyCardLayout(target);
            _themeBinding.RefreshLayout();
            return;
        }

        // Targets within 0.1 units (0.01 squared) of the current size do not start a tween.
        if ((target - _cardRect.sizeDelta).sqrMagnitude <= 0.01f)
        {
            // A stacked card with no tween still reapplies its layout so inner blocks follow new
            // heights; otherwise only the belt is laid out.
            if (StackStyled && _layoutTweenCoroutine == null)
            {
                ApplyCardLayout(target);
                return;
            }
            LayoutAlertBelt();
            return;
        }

        StopLayoutTween();
        _layoutTweenCoroutine = StartCoroutine(AnimateCardLayout(_cardRect.sizeDelta, target));
    }

    /// <summary>
    /// Smoothstep between two sizes over LayoutTweenDuration: t = 0.25 eases to 0.15625 and t = 0.5
    /// to 0.5.
    /// </summary>
    private IEnumerator AnimateCardLayout(Vector2 startSize, Vector2 targetSize)
    {
        var elapsed = 0f;
        while (elapsed < LayoutTweenDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            var t = Mathf.Clamp01(elapsed / LayoutTweenDuration);
            var eased = t * t * (3f - 2f * t);
            ApplyCardLayout(Vector2.Lerp(startSize, targetSize, eased));
            yield return null;
        }
        ApplyCardLayout(targetSize);
        _themeBinding.RefreshLayout();
        _layoutTweenCoroutine = null;
    }

    private void StopLayoutTween()
    {
        if (_layoutTweenCoroutine != null)
        {
            StopCoroutine(_layoutTweenCoroutine);
            _layoutTweenCoroutine = null;
        }
    }

    /// <summary>
    /// Applies a size and lays out everything inside it; the size is written first because the side
    /// sections, header and stack geometry read it.
    /// </summary>
    private void ApplyCardLayout(Vector2 size)
    {
        if (_cardRect == null || _titleRect == null || _objectiveRect == null)
        {
            return;
        }

        _cardRect.sizeDelta = size;
        LayoutSideSection();
        ApplyHeaderPose(_headerExpansion);
        LayoutAlertBelt();

        var metrics = CardMetrics;
        _objectiveRect.anchorMin = Vector2.zero;
        _objectiveRect.anchorMax = Vector2.one;
        _objectiveRect.pivot = new Vector2(0.5f, 0.5f);
        _objectiveRect.offsetMin = new Vector2(
            metrics.SidePadding,
            ContractHudSideSectionLayout.BodyBottom(metrics.BottomPadding, SideSectionHeight));
        // The top inset leaves room for padding, title and title gap; the bottom inset clears the
        // side sections.
        _objectiveRect.offsetMax = new Vector2(
            -BodyRightInset(size.x),
            -(metrics.TopPadding + metrics.TitleHeight + metrics.TitleGap));
        LayoutStatusText();
        StoreStackLayout(size);
        UpdateReservedPromptTop();
    }

    /// <summary>
    /// Places the belt 44 units above the card's top, the same band GetSettledPosition pushes down
    /// for.
    /// </summary>
    private void LayoutAlertBelt()
    {
        _alertBelt.Layout(-44f, 0f);
    }

    /// <summary>
    /// Sends the card's footprint to the layout bridge, or zero without a shell; a themed belt's
    /// overhang below the card is included.
    /// </summary>
    private void UpdateReservedPromptTop()
    {
        if (_cardRect == null || _canvasGroup == null)
        {
            ContractHudLayoutBridge.SetReservedPromptTop(0f);
            return;
        }

        var beltBelow = 0f;
        if (_themeBinding.Belt.IsThemed && BeltShownOrReserved)
        {
            MeasureBeltExtents(out _, out beltBelow);
        }

        ContractHudLayoutBridge.SetReservedPromptTop(ContractHudSkinPolicy.ReservedPromptTop(
            _isShowing,
            GameplayUiVisibility.IsVisibleUnderPauseMenu && !CardModeHidesLiveCard,
            _canvasGroup.alpha,
            _isSettled,
            _cardRect.localScale.y,
            _cardRect.sizeDelta.y,
            _arrivalDockedHeight,
            Mathf.Abs(GetSettledPosition().y),
            LiveCardPromptClearance,
            beltBelow));
    }

    /// <summary>
    /// Resolves and downloads the typewriter clip; each throwing call is wrapped on its own because
    /// C# does not allow a yield inside a try block that has a catch.
    /// </summary>
    private IEnumerator LoadTypewriterAudio()
    {
        string path = null;
        Exception lookupError = null;
        try
        {
            path = ContractHudClipLibrary.ResolvePath(TypewriterClipFileName, out _);
        }
        catch (Exception ex)
        {
            lookupError = ex;
        }

        if (lookupError != null)
        {
            MarkTypewriterAudioUnavailable("path lookup threw " + lookupError.GetType().Name + ": " + lookupError.Message);
            yield break;
        }
        if (string.IsNullOrEmpty(path))
        {
            MarkTypewriterAudioUnavailable("'" + TypewriterClipFileName + "' is missing.");
            yield break;
        }

        UnityWebRequest request = null;
        Exception createError = null;
        try
        {
            // AbsoluteUri turns the local path into a file URI the web request accepts.
            request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV);
        }
        catch (Exception ex)
        {
            createError = ex;
        }

        if (createError != null || request == null)
        {
            var detail = createError != null
                ? createError.GetType().Name + ": " + createError.Message
                : "Unity returned no request";
            MarkTypewriterAudioUnavailable("request creation for '" + path + "' failed: " + detail);
            yield break;
        }

        using (request)
        {
            UnityWebRequestAsyncOperation operation = null;
            Exception sendError = null;
            try
            {
                operation = request.SendWebRequest();
            }
            catch (Exception ex)
            {
                sendError = ex;
            }

            if (sendError != null || operation == null)
            {
                var detail = sendError != null
                    ? sendError.GetType().Name + ": " + sendError.Message
                    : "Unity returned no asynchronous operation";
                MarkTypewriterAudioUnavailable("request for '" + path + "' could not start: " + detail);
                yield break;
            }

            // Waits for the download before checking its result.
            yield return operation;
            if (request.result != UnityWebRequest.Result.Success)
            {
                MarkTypewriterAudioUnavailable("request for '" + path + "' failed: " + request.error);
                yield break;
            }

            AudioClip clip = null;
            Exception decodeError = null;
            try
            {
                clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    clip.name = "LGU_ContractTypewriter";
                }
            }
            catch (Exception ex)
            {
                decodeError = ex;
            }

            if (decodeError != null)
            {
                if (clip != null)
                {
                    Destroy(clip);
                }
                MarkTypewriterAudioUnavailable("decoding '" + path + "' threw " + decodeError.GetType().Name + ": " + decodeError.Message);
                yield break;
            }
            if (clip == null)
            {
                MarkTypewriterAudioUnavailable("decoding '" + path + "' returned no audio clip.");
                yield break;
            }

            // The clip is kept only after a successful decode; every failure above marks the audio
            // unavailable instead.
            _typewriterClip = clip;
        }
    }

    /// <summary>
    /// Records the failure so PlayTypewriterSound uses the vanilla bleep, and logs the reason only
    /// the first time.
    /// </summary>
    private void MarkTypewriterAudioUnavailable(string reason)
    {
        _typewriterAudioLoadFailed = true;
        if (_typewriterFallbackWarningLogged)
        {
            return;
        }
        _typewriterFallbackWarningLogged = true;
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
            "[MoonContracts] Contract typewriter audio unavailable (" + reason + "); using vanilla HUDManager.dialogueBleeps[0] when available.");
    }

    /// <summary>
    /// First vanilla dialogue bleep, or null without a HUD or bleeps.
    /// </summary>
    private static AudioClip ResolveVanillaTypewriterClip()
    {
        var hud = HUDManager.Instance;
        if (hud == null || hud.dialogueBleeps == null || hud.dialogueBleeps.Length == 0)
        {
            return null;
        }
        return hud.dialogueBleeps[0];
    }

    /// <summary>
    /// Restarts the source with the loaded clip, or with the vanilla bleep after a load failure;
    /// nothing plays while the card mode can hide the card.
    /// </summary>
    private void PlayTypewriterSound()
    {
        if (_typewriterAudioSource == null || CardModeHidesLiveCard)
        {
            return;
        }

        var clip = _typewriterClip;
        if (clip == null && _typewriterAudioLoadFailed)
        {
            clip = ResolveVanillaTypewriterClip();
        }
        if (clip == null)
        {
            return;
        }

        _typewriterAudioSource.Stop();
        _typewriterAudioSource.clip = clip;
        _typewriterAudioSource.pitch = TypewriterPitch;
        _typewriterAudioSource.volume = TypewriterVolume;
        _typewriterAudioSource.Play();
    }

    private void StopTypewriterSound()
    {
        if (_typewriterAudioSource != null)
        {
            _typewriterAudioSource.Stop();
        }
    }

    /// <summary>
    /// Registers the owner and starts the sound only if it is not already playing and the card root
    /// is active.
    /// </summary>
    private void StartTypewriterLoop(ContractHudTypewriterOwner owner)
    {
        _typewriterLoop.Acquire(owner);
        if (_typewriterAudioSource != null
            && !_typewriterAudioSource.isPlaying
            && _adapterRoot != null
            && _adapterRoot.gameObject.activeSelf)
        {
            PlayTypewriterSound();
        }
    }

    /// <summary>
    /// The sound stops when Release reports true for this owner.
    /// </summary>
    private void ReleaseTypewriterLoop(ContractHudTypewriterOwner owner)
    {
        if (_typewriterLoop.Release(owner))
        {
            StopTypewriterSound();
        }
    }

    private void ClearTypewriterLoop()
    {
        _typewriterLoop.Clear();
        StopTypewriterSound();
    }

    /// <summary>
    /// Plays the hide chrome, fades the shell alpha to zero over 0.5 s, then publishes the hidden
    /// card, clears the status block and chrome, and applies any pending presentation.
    /// </summary>
    private IEnumerator FadeOut()
    {
        var chrome = PlayHideChrome();
        while (chrome.MoveNext())
        {
            yield return chrome.Current;
        }

        var duration = 0.5f;
        var start = _canvasGroup != null ? _canvasGroup.alpha : 0f;
        var elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // A shell destroyed mid-fade still gets the final bookkeeping.
            if (_canvasGroup == null)
            {
                _fadeCoroutine = null;
                PublishCardSource();
                ClearStatusText();
                ResetStyleChrome();
                ApplyPendingCardPresentation(restyleLiveCard: false);
                yield break;
            }
            _canvasGroup.alpha = Mathf.Lerp(start, 0f, elapsed / duration);
            yield return null;
        }

        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 0f;
        }
        _fadeCoroutine = null;
        PublishCardSource();
        ClearStatusText();
        ResetStyleChrome();
        ApplyPendingCardPresentation(restyleLiveCard: false);
    }

    /// <summary>
    /// Shows or hides the card's children named Border*, collected on the first call; the cache
    /// flag starts the remembered state opposite so the first call applies.
    /// </summary>
    private void SetBorderVisible(bool visible, bool reapplyTheme = true)
    {
        if (reapplyTheme)
        {
            ApplyTheme();
        }
        if (_cardRect == null)
        {
            return;
        }

        if (!_borderObjectsCached)
        {
            _borderObjects.Clear();
            var card = _cardRect.transform;
            for (var i = 0; i < card.childCount; i++)
            {
                var child = card.GetChild(i);
                if (child.name.StartsWith("Border"))
                {
                    _borderObjects.Add(child.gameObject);
                }
            }
            _borderObjectsCached = true;
            _borderVisible = !visible;
        }

        if (_borderVisible == visible)
        {
            return;
        }
        _borderVisible = visible;
        for (var i = 0; i < _borderObjects.Count; i++)
        {
            if (_borderObjects[i] != null)
            {
                _borderObjects[i].SetActive(visible);
            }
        }
    }

    /// <summary>
    /// Repaints every part from the current card look, then the chrome accent, the glow and the
    /// themed view's style.
    /// </summary>
    private void ApplyTheme()
    {
        var look = ContractUiTheme.CardLook;
        var textColor = ContractUiTheme.Role(look.TextRole);
        if (_titleText != null)
        {
            _titleText.color = _titleStruck ? ContractUiTheme.Role(look.DimRole) : textColor;
        }
        if (_objectiveText != null)
        {
            _objectiveText.color = textColor;
        }
        _alertBelt.ApplyTheme();
        ApplySideSectionTheme();
        if (_contractIcon != null)
        {
            _contractIcon.color = textColor;
        }
        if (_objectiveMarks != null)
        {
            _objectiveMarks.color = textColor;
        }

        var frameColor = ContractUiTheme.Role(look.FrameRole);
        for (var i = 0; i < _borderImages.Count; i++)
        {
            if (_borderImages[i] != null)
            {
                _borderImages[i].color = frameColor;
            }
        }
        RefreshChromeAccent();
        ReapplyCardGlow();
        _themeBinding.RefreshStyle();
    }

    private void OnUiThemeChanged(HudColorPreset preset)
    {
        RepaintCardInks();
    }

    /// <summary>
    /// Rebuilds inks and accent; when a card exists it repaints, re-renders a settled card and
    /// relays it out.
    /// </summary>
    private void RepaintCardInks()
    {
        _sideTextDirty = true;
        RebuildCardInks();
        RefreshChromeAccent();
        if (ContractHudSkinPolicy.RepaintPath(_cardRect != null) == ContractHudSkinRepaint.None)
        {
            return;
        }

        ApplyTheme();
        if (_isShowing && _isSettled)
        {
            RenderLivePanel(force: true);
        }
        if (_cardRect != null)
        {
            ApplyCardLayout(_cardRect.sizeDelta);
            _themeBinding.RefreshLayout();
        }
    }

    /// <summary>
    /// After the themed view restyles, re-faces and remeasures the belt, rebuilds side text unless
    /// a reveal runs, and resizes a resting card or defers it until rest.
    /// </summary>
    private void OnThemeRestyled()
    {
        if (_cardRect == null)
        {
            return;
        }

        ReFaceBelt();
        _alertBelt.Remeasure();
        if (_sideRevealCoroutine == null)
        {
            RebuildSideText();
        }
        else
        {
            _sideRemeasurePending = true;
        }
        if (_isShowing && _isSettled)
        {
            _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
        }

        _restyleRemeasurePending = false;
        if (LiveCardAtRest)
        {
            ResizeLiveCard(_lastLiveText, animate: false);
            return;
        }

        // A busy card is remeasured once it comes to rest.
        _restyleRemeasurePending = _isShowing;
        ApplyCardLayout(_cardRect.sizeDelta);
        _themeBinding.RefreshLayout();
    }

    /// <summary>
    /// True only when the card shows, has settled, and none of its layout or text animations is
    /// running.
    /// </summary>
    private bool LiveCardAtRest =>
        _isShowing
        && _isSettled
        && _animCoroutine == null
        && !_presentationBusy
        && _layoutTweenCoroutine == null
        && _objectiveTypeCoroutine == null
        && _textSwapFadeCoroutine == null
        && _sideRevealCoroutine == null;

    /// <summary>
    /// Runs the deferred remeasure once the card is at rest.
    /// </summary>
    private void RemeasureAfterRestyle()
    {
        if (!LiveCardAtRest)
        {
            return;
        }
        _restyleRemeasurePending = false;
        RemeasureSideTextAfterRestyle();
        ResizeLiveCard(_lastLiveText, animate: false);
    }

    private void OnGameplayUiVisibilityChanged(bool visible)
    {
        ApplyPresentationVisibility(visible && !IsVanillaHudHidden());
    }

    private bool ShouldPresent()
    {
        return GameplayUiVisibility.IsVisibleUnderPauseMenu && !IsVanillaHudHidden();
    }

    /// <summary>
    /// Uses the sampled offset directly instead of rereading it.
    /// </summary>
    private void OnHudMotionSampled(Vector2 offset)
    {
        if (!_isShowing || !_isSettled || _cardRect == null)
        {
            return;
        }
        _cardRect.anchoredPosition = GetSettledPosition() + offset * ContractMotionScale + new Vector2(_flickerOffset, 0f);
    }

    /// <summary>
    /// Forces the unit adapter, since the HUD layout can change without the parent size moving.
    /// </summary>
    private void OnHudLayoutChanged()
    {
        if (!_isShowing || _cardRect == null)
        {
            return;
        }
        ApplyUnitAdapter(force: true);
        if (_isSettled)
        {
            _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
        }
        UpdateReservedPromptTop();
    }

    /// <summary>
    /// Activates or deactivates the root; a hidden card silences the typewriter and releases its
    /// prompt reservation.
    /// </summary>
    private void ApplyPresentationVisibility(bool visible)
    {
        var becameVisible = false;
        if (_adapterRoot != null && _adapterRoot.gameObject.activeSelf != visible)
        {
            _adapterRoot.gameObject.SetActive(visible);
            becameVisible = visible;
        }

        if (!visible)
        {
            StopTypewriterSound();
            ContractHudLayoutBridge.SetReservedPromptTop(0f);
            return;
        }

        // A themed card view measured while hidden is remeasured once it shows again.
        if (becameVisible && _isShowing && _themeBinding.Card.Attachment is IHudContractCardView)
        {
            _restyleRemeasurePending = true;
        }
        UpdateReservedPromptTop();
    }

    /// <summary>
    /// The shown card's world corners, for overlays that follow the card; false while no card is
    /// shown.
    /// </summary>
    internal static bool TryGetCardWorldCorners(Vector3[] corners)
    {
        // Fewer than four corners cannot be filled.
        var hud = Instance;
        if (hud == null || !hud._isShowing || hud._cardRect == null || corners == null || corners.Length < 4)
        {
            return false;
        }
        hud._cardRect.GetWorldCorners(corners);
        return true;
    }

    /// <summary>
    /// The alert belt's world corners while the belt shows a line; false otherwise.
    /// </summary>
    internal static bool TryGetAlertBeltWorldCorners(Vector3[] corners)
    {
        // Only a showing card with an active belt gives corners.
        var hud = Instance;
        var belt = hud != null && hud._isShowing && hud._alertBelt.IsActive
            ? hud._alertBelt.Root as RectTransform
            : null;
        if (belt == null || corners == null || corners.Length < 4)
        {
            return false;
        }
        belt.GetWorldCorners(corners);
        return true;
    }

    /// <summary>
    /// Creates the host object; AddComponent runs Awake, which sets Instance.
    /// </summary>
    internal static void EnsureInstance()
    {
        if (Instance != null)
        {
            return;
        }
        var go = new GameObject("LGUContractHUD_Canvas");
        go.AddComponent<ContractHUDManager>();
    }

    /// <summary>
    /// Adds the contract icon to the card and the objective marker art stretched over the objective
    /// text.
    /// </summary>
    private void BuildPresentationArt(Transform parent)
    {
        var iconGo = new GameObject("ContractIcon", typeof(RectTransform));
        iconGo.transform.SetParent(parent, false);
        _contractIcon = iconGo.AddComponent<ContractHudLineArt>();
        _contractIcon.raycastTarget = false;
        _contractIcon.color = ContractUiTheme.Role(ContractUiTheme.CardLook.TextRole);
        _iconRect = _contractIcon.rectTransform;

        var marksGo = new GameObject("ObjectiveCheckboxes", typeof(RectTransform));
        marksGo.transform.SetParent(_objectiveRect, false);
        _objectiveMarks = marksGo.AddComponent<ContractHudLineArt>();
        _objectiveMarks.raycastTarget = false;
        _objectiveMarks.color = ContractUiTheme.Role(ContractUiTheme.CardLook.TextRole);
        _objectiveMarks.ObjectiveText = _objectiveText;
        var marksRect = _objectiveMarks.rectTransform;
        marksRect.anchorMin = Vector2.zero;
        marksRect.anchorMax = Vector2.one;
        marksRect.offsetMin = Vector2.zero;
        marksRect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Turns the wipe mask off and, if the arrival flash was on, reapplies the theme to drop it.
    /// </summary>
    private void ClearArrivalReveal()
    {
        if (_arrivalMask != null)
        {
            _arrivalMask.enabled = false;
            _arrivalMask.padding = Vector4.zero;
        }
        if (_arrivalFlashing)
        {
            _arrivalFlashing = false;
            ApplyTheme();
        }
    }

    /// <summary>
    /// Flies the card from its centred pose to the corner over FlightSeconds, rereading the
    /// destination every frame so the flight tracks HUD motion and height changes.
    /// </summary>
    private IEnumerator FlyToDocked(Vector2 targetSize)
    {
        var start = new ContractHudArrivalGeometry(
            _cardRect.anchoredPosition.x,
            _cardRect.anchoredPosition.y,
            _cardRect.localScale.x,
            _cardRect.sizeDelta.x,
            _cardRect.sizeDelta.y,
            1f);
        var elapsed = 0f;
        while (elapsed < ContractHudArrival.FlightSeconds)
        {
            elapsed += Time.unscaledDeltaTime;
            // The destination is re-read every frame, so the flight follows HUD motion.
            var settled = GetMotionAdjustedSettledPosition();
            _arrivalDockedHeight = ArrivalDockedHeight();
            var destination = new ContractHudArrivalGeometry(settled.x, settled.y, SettledScale, targetSize.x, _arrivalDockedHeight, 0f);
            var pose = ContractHudArrival.Flight(in start, in destination, elapsed);
            _cardRect.anchoredPosition = new Vector2(pose.X, pose.Y);
            _cardRect.localScale = Vector3.one * pose.Scale;
            _headerExpansion = pose.HeaderPose;
            ApplyCardLayout(new Vector2(pose.Width, pose.Height));
            // No yield after the last step, so docking happens in the frame the flight ends.
            if (elapsed < ContractHudArrival.FlightSeconds)
            {
                yield return null;
            }
        }

        _arrivalState = _arrivalState.Dock();
        // A forced section poll right after docking, so reserved sections join the settled layout
        // at once.
        TickSideSection(forcePoll: true);
        _arrivalDockedHeight = ArrivalDockedHeight();
        ApplyCardLayout(new Vector2(targetSize.x, _arrivalDockedHeight));
        OnCardSettled();
        // The belt is filled now that content may show, then the arrival reservation is dropped.
        UpdateAlertBelt();
        _arrivalBeltReserved = false;
        _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
        UpdateReservedPromptTop();
        _themeBinding.RefreshLayout();
    }

    /// <summary>
    /// Clears the presentation state of the main rows, cues and status fade, and either holds or
    /// resets the chrome.
    /// </summary>
    private void ResetPresentation(bool keepChrome = false)
    {
        _activeObjective = null;
        _titleStruck = false;
        _presentationBusy = false;
        _headerExpansion = 0f;
        _cardHeightProvisional = false;
        if (_objectiveMarks != null)
        {
            _objectiveMarks.CheckProgress = 1f;
        }
        ResetRowCues();
        StopStatusFade();
        if (keepChrome)
        {
            HoldStyleChromeForHide();
        }
        else
        {
            ResetStyleChrome();
        }
        _themeBinding.PlayCard(HudMotionCue.Reset);
    }

    /// <summary>
    /// Shows the icon and maps the contract to a shape; unlisted contracts, None included, use
    /// Case.
    /// </summary>
    private void SelectContractIcon()
    {
        if (_contractIcon == null)
        {
            return;
        }

        _contractIcon.gameObject.SetActive(true);
        ContractHudLineArt.Shape shape;
        switch (_displayedContract)
        {
            case MoonContractType.Survey:
                shape = ContractHudLineArt.Shape.Beacon;
                break;
            case MoonContractType.BlackoutAudit:
                shape = ContractHudLineArt.Shape.Bolt;
                break;
            case MoonContractType.LguDefusal:
                shape = ContractHudLineArt.Shape.Warning;
                break;
            case MoonContractType.PestControl:
            case MoonContractType.LguExtermination:
                shape = ContractHudLineArt.Shape.Target;
                break;
            case MoonContractType.Whistleblower:
            case MoonContractType.LguDataRetrieval:
                shape = ContractHudLineArt.Shape.Document;
                break;
            case MoonContractType.ContainmentBreach:
            case MoonContractType.LguExorcism:
                shape = ContractHudLineArt.Shape.Shield;
                break;
            default:
                shape = ContractHudLineArt.Shape.Case;
                break;
        }
        _contractIcon.Icon = shape;
        _contractIcon.SetVerticesDirty();
    }

    // Expansion 1 is the centred arrival header, 0 the docked one.
    private void ApplyHeaderPose(float expansion)
    {
        // A missing title or card means no shell yet.
        if (_titleText == null || _cardRect == null)
        {
            return;
        }

        _headerExpansion = expansion;
        var cardWidth = _cardRect.sizeDelta.x;
        // Title grows from 32 to 46 and icon from 36 to 58 as expansion goes from 0 to 1.
        _titleText.fontSize = Mathf.Lerp(DockedTitleFontSize, 46f, expansion);
        var titleWidth = _titleText.GetPreferredValues(_titleText.text, 2000f, 100f).x;
        var iconSize = Mathf.Lerp(36f, 58f, expansion);
        var legacy = !StackStyled;
        var metrics = CardMetrics;
        var pad = metrics.SidePadding;
        var iconGap = legacy ? 14f : 8f;
        var titleRoom = legacy ? cardWidth - 110f : cardWidth - 2f * pad - (iconSize + iconGap);
        // Too-wide titles shrink, e.g. 300 units in 250 of room scales the font by 0.833.
        if (titleWidth > titleRoom)
        {
            _titleText.fontSize *= titleRoom / titleWidth;
            titleWidth = titleRoom;
        }

        // Left edge of a centred icon-plus-title group, never inside the side padding.
        var centredLeft = Mathf.Max(pad, (cardWidth - titleWidth - iconSize - (legacy ? 20f : iconGap)) * 0.5f);
        var left = Mathf.Lerp(pad, centredLeft, expansion);
        var top = Mathf.Lerp(metrics.TopPadding, (_cardRect.sizeDelta.y - iconSize) * 0.5f, expansion);
        if (_iconRect != null)
        {
            _iconRect.anchorMin = new Vector2(0f, 1f);
            _iconRect.anchorMax = new Vector2(0f, 1f);
            _iconRect.pivot = new Vector2(0f, 1f);
            _iconRect.anchoredPosition = new Vector2(left, -top);
            _iconRect.sizeDelta = Vector2.one * iconSize;
        }

        _titleRect.anchorMin = new Vector2(0f, 1f);
        _titleRect.anchorMax = new Vector2(0f, 1f);
        _titleRect.pivot = new Vector2(0f, 1f);
        var titleLeft = left + iconSize + iconGap;
        _titleRect.anchoredPosition = new Vector2(titleLeft, -(top + 2f));
        _titleRect.sizeDelta = new Vector2(cardWidth - titleLeft - (legacy ? 18f : pad), Mathf.Max(60f, iconSize));
    }

    // Waits, at most twelve seconds, for the vanilla quota animation to finish appearing.
    private IEnumerator WaitForVanillaTimeArrival()
    {
        // One frame passes first so the quota animation can start before it is checked.
        yield return null;
        var waited = 0f;
        while (waited < 12f)
        {
            var hud = HUDManager.Instance;
            var animator = hud != null ? hud.quotaAnimator : null;
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
            {
                yield break;
            }

            var state = animator.GetCurrentAnimatorStateInfo(0);
            var appearing = state.IsName("QuotaAppear") && state.normalizedTime < 1f;
            // A transition into the appear state also counts as appearing.
            if (animator.IsInTransition(0))
            {
                appearing |= animator.GetNextAnimatorStateInfo(0).IsName("QuotaAppear");
            }
            if (!appearing)
            {
                yield break;
            }

            waited += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Runs the arrival: a centred intro card, a wait for the quota animation, a top-down wipe with
    /// the arrival cue and flash, a hold, the flight to the corner, the typewriter, and finally the
    /// live loop.
    /// </summary>
    private IEnumerator AnimateApprovedArrival()
    {
        ResetPresentation();
        _isShowing = true;
        _arrivalState = _arrivalState.Begin();
        _isCompact = false;
        _arrivalDockedHeight = 0f;
        _arrivalBaseHeight = 0f;
        _arrivalBeltReserved = false;
        _canvasGroup.alpha = 0f;
        _objectiveText.text = string.Empty;
        ClearStatusText();
        _objectiveText.alpha = ContractHudArrival.ContentVisible(_isSettled, true) ? 1f : 0f;
        _objectiveText.maxVisibleCharacters = int.MaxValue;
        _alertBelt.Hide();
        _titleText.text = BuildLiveTitle();
        _cardSource.ClearStaged();
        PublishCardSource();
        SelectContractIcon();
        ApplyTheme();

        _headerExpansion = 1f;
        _cardRect.localScale = Vector3.one * ContractHudArrival.IntroScale;
        ApplyCardLayout(new Vector2(ContractHudArrival.IntroWidth, ContractHudArrival.IntroHeight));
        _themeBinding.RefreshLayout();
        _cardRect.anchoredPosition = GetCenteredPosition();

        // The body is composed after the wait, so it reflects the state when the card appears.
        yield return WaitForVanillaTimeArrival();

        var arrivalRows = GetPresentedObjectives();
        _activeObjective = ContractHudObjectivePresentation.Select(arrivalRows);
        var stack = StackStyled;
        var objective = stack ? ComposeStackBody(arrivalRows) : BuildLiveObjectiveText(compact: true);
        _cardSource.Step = ContractHudCardRows.Live(_displayedContract, arrivalRows, _cardSource.Rows);
        PublishCardSource();
        _lastSemanticSignature = BuildLiveSemanticSignature();
        ObserveCardModeContent(arrivalRows);
        if (stack)
        {
            // The stacked card measures with the belt's compaction already decided.
            UpdateAlertBelt();
            _arrivalBeltReserved = _beltSegments.Count > 0;
            SyncSubCompaction();
        }

        var dockedSize = MeasureStockCardSize(objective, compact: true);
        // The base height leaves out side sections, so sections that change during the arrival
        // only move the destination.
        _arrivalBaseHeight = dockedSize.y - SideSectionHeight;
        _arrivalDockedHeight = ArrivalDockedHeight();
        _sideAppliedHeight = SideSectionHeight;
        if (!stack)
        {
            UpdateAlertBelt();
            _arrivalBeltReserved = _beltSegments.Count > 0;
        }

        // Padding equal to the canvas height hides the card; the wipe lowers it to zero.
        _arrivalMask.padding = new Vector4(0f, _arrivalMask.canvasRect.height, 0f, 0f);
        _arrivalMask.enabled = true;
        _canvasGroup.alpha = 1f;
        var cueSeconds = _themeBinding.PlayCard(HudMotionCue.Arrival);
        var stockFlashFrames = ContractHudArrival.StockFlashFrames(cueSeconds);
        var elapsed = 0f;
        var flashFrames = 0;
        var arrivalCueAttempted = false;
        // The loop runs until both the wipe and the stock flash frames have finished.
        while (elapsed < ContractHudArrival.WipeSeconds || flashFrames < stockFlashFrames)
        {
            elapsed += Time.unscaledDeltaTime;
            var reveal = Mathf.Clamp01(elapsed / ContractHudArrival.WipeSeconds);
            _arrivalMask.padding = new Vector4(0f, _arrivalMask.canvasRect.height * (1f - reveal), 0f, 0f);
            // The arrival sound is tried once, on the first frame with any reveal.
            if (!arrivalCueAttempted && reveal > 0f)
            {
                arrivalCueAttempted = true;
                ContractHudAudio.Play(ContractHudAudioKind.Arrival);
            }

            if (flashFrames < stockFlashFrames)
            {
                _cardFrame.SetGlow(ContractUiTheme.White, 0.55f);
                _arrivalFlashing = true;
                flashFrames++;
            }
            else if (_arrivalFlashing)
            {
                _arrivalFlashing = false;
                ApplyTheme();
            }

            UpdateReservedPromptTop();
            yield return null;
        }

        ClearArrivalReveal();
        yield return new WaitForSecondsRealtime(ContractHudArrival.HoldSeconds);

        _isCompact = true;
        yield return FlyToDocked(dockedSize);
        // Seeds the row cues without sound, so the arrival's rows do not count as changes.
        ConsumeChangeDetection(arrivalRows, seedOnly: true);
        _cardRect.anchoredPosition = GetMotionAdjustedSettledPosition();
        UpdateReservedPromptTop();
        yield return TypeArrivalMainRow(objective);
        yield return new WaitForSecondsRealtime(0.55f);

        _lastLiveText = objective;
        PublishCardSource();
        _arrivalBaseHeight = 0f;
        _arrivalDockedHeight = 0f;
        // The handle is cleared before the pending presentation applies, which CardStyleApplySafe
        // requires.
        _animCoroutine = null;
        ApplyPendingCardPresentation(restyleLiveCard: true);
        _liveCoroutine = StartCoroutine(LiveUpdateLoop());
    }

    // Ticks the completed row, types the next objective beneath it, then swaps to the
    // compact live text.
    private IEnumerator AnimateObjectiveAdvance(MoonContractObjective completed, bool audioEligible)
    {
        // Marks the card busy, so RenderLivePanel holds off except for a failure.
        _presentationBusy = true;
        _isCompact = false;
        var previous = StackStyled
            ? ContractHudCardStackComposer.FormatMainRow(completed, _cardInks)
            : FormatObjectiveLine(completed);
        _objectiveText.text = previous;
        _objectiveText.maxVisibleCharacters = int.MaxValue;
        _objectiveText.alpha = 1f;
        _cardSource.Step = ContractHudCardRows.Advance(completed, false, _displayedContract, GetPresentedObjectives(), _cardSource.Rows);
        PublishCardSource();

        // The advance tick is due 0.15 s into the 0.3 s check animation.
        var advanceCueAt = Time.realtimeSinceStartupAsDouble + 0.15;
        var advanceCueAttempted = false;
        var elapsed = 0f;
        while (elapsed < 0.3f)
        {
            elapsed += Time.unscaledDeltaTime;
            if (!advanceCueAttempted && Time.realtimeSinceStartupAsDouble >= advanceCueAt)
            {
                advanceCueAttempted = true;
                if (audioEligible && ContractHudAudioPolicy.PlaysAdvanceTick(completed))
                {
                    ContractHudAudio.Play(ContractHudAudioKind.ObjectiveAdvance);
                }
            }
            _objectiveMarks.CheckProgress = Mathf.Clamp01(elapsed / 0.3f);
            yield return null;
        }
        _objectiveMarks.CheckProgress = 1f;
        yield return new WaitForSecondsRealtime(0.25f);

        var next = AdvanceBody();
        var expanded = previous + "\n" + next;
        _cardSource.Step = ContractHudCardRows.Advance(completed, true, _displayedContract, GetPresentedObjectives(), _cardSource.Rows);
        PublishCardSource();
        // The card grows to the expanded text, and typing waits until the tween finishes.
        ResizeLiveCard(expanded, animate: true);
        while (_layoutTweenCoroutine != null)
        {
            yield return null;
        }

        _objectiveText.ForceMeshUpdate(false, false);
        // Typing resumes one character past the existing text, so the finished row is not retyped.
        var startVisible = _objectiveText.textInfo.characterCount + 1;
        yield return TypewriterText(_objectiveText, expanded, ContractHudTypewriterOwner.Objective, startVisible);
        yield return new WaitForSecondsRealtime(0.85f);

        next = AdvanceBody();
        // After a 0.85 s hold the text fades over to the compact live body.
        yield return FadeObjectiveSwap(next);
        _isCompact = true;
        _cardSource.Step = ContractHudCardRows.Live(_displayedContract, GetPresentedObjectives(), _cardSource.Rows);
        PublishCardSource();
        ResizeLiveCard(next, animate: true);
        while (_layoutTweenCoroutine != null)
        {
            yield return null;
        }

        _activeObjective = ContractHudObjectivePresentation.Select(GetPresentedObjectives());
        _lastLiveText = next;
        _presentationBusy = false;
        _objectiveTypeCoroutine = null;
    }

    /// <summary>
    /// Stacked bodies also refresh the status block with a cross-fade.
    /// </summary>
    private string AdvanceBody()
    {
        if (!StackStyled)
        {
            return BuildLiveObjectiveText(compact: true);
        }
        var body = ComposeStackBody(GetPresentedObjectives());
        ShowStatusBlock(true);
        return body;
    }

    /// <summary>
    /// Decides whether this poll may sound, lets the row cues observe the rows, and plays their
    /// step cue when allowed.
    /// </summary>
    private void ConsumeChangeDetection(IReadOnlyList<MoonContractObjective> objectives, bool seedOnly)
    {
        _audioEligibleForLastPoll = !seedOnly
            && ContractHudAudioPolicy.TransitionAudible(HudAudioVisible(), _audioHiddenSinceLastPoll);
        _audioHiddenSinceLastPoll = false;
        if (_rowCues == null)
        {
            return;
        }

        _rowCues.Observe(objectives, seedOnly);
        if (!_audioEligibleForLastPoll)
        {
            return;
        }
        if (ContractHudAudioPolicy.TryStepCue(_rowCues.StepCueThisObserve, out var cue))
        {
            ContractHudAudio.Play(cue);
        }
    }

    internal static bool HudAudioVisible()
    {
        return GameplayUiVisibility.IsVisibleUnderPauseMenu && !IsVanillaHudHidden();
    }

    /// <summary>
    /// Records any frame the HUD audio is hidden and advances the main row glow.
    /// </summary>
    private void TickRowCues()
    {
        if (!HudAudioVisible())
        {
            _audioHiddenSinceLastPoll = true;
        }
        if (_rowCues != null && _rowCues.Tick(Time.unscaledTime))
        {
            ApplyCardGlow(_rowCues.Glow, _rowCues.GlowIsFailure);
        }
    }

    private void ResetRowCues()
    {
        _rowCues?.Clear();
        ApplyCardGlow(0f, false);
    }

    /// <summary>
    /// Ignored when both new and current glow are zero, so no repaint runs at rest.
    /// </summary>
    private void ApplyCardGlow(float amount, bool failure)
    {
        if (amount <= 0f && _cardGlow <= 0f)
        {
            return;
        }
        _cardGlow = amount;
        _cardGlowFailure = failure;
        ReapplyCardGlow(force: true);
    }

    private void ReapplyCardGlow(bool force = false)
    {
        // Without force, a zero glow is not reapplied.
        if (_cardFrame == null || (!force && _cardGlow <= 0f))
        {
            return;
        }
        var color = _cardGlowFailure ? ContractUiTheme.Danger : ContractUiTheme.White;
        // The frame glows at 75 % of the cue glow.
        _cardFrame.SetGlow(color, _cardGlow * 0.75f);
        ApplyMainBracketColour();
    }

    /// <summary>
    /// Shown when content is visible for the section, its row is built, and it is not a pending
    /// reveal during an arrival.
    /// </summary>
    private bool SideSlotShown(int i)
    {
        return ContractHudArrival.ContentVisible(_isSettled, _sideSections[i].Reserved)
            && _sideSlots[i].Row != null
            && (!_sideSlots[i].RevealPending || _animCoroutine == null);
    }

    // Mid-arrival a reserved section already counts toward the docked height.
    private float SideSlotHeight(int i)
    {
        // Zero for hidden slots, except a reserved, built, non-pending slot before settle, which
        // already counts toward the docked height.
        if (!SideSlotShown(i)
            && (_isSettled || !_sideSections[i].Reserved || _sideSlots[i].RevealPending || _sideSlots[i].Row == null))
        {
            return 0f;
        }
        return _sideSlots[i].ContentHeight;
    }

    /// <summary>
    /// Reading it also refills _sideHeights, which StoreStackLayout and LayoutSideSection rely on.
    /// </summary>
    private float SideSectionHeight => FillSideHeights(false);

    /// <summary>
    /// Fills the per-slot heights, leaving out pending reveals when asked, and returns the stacked
    /// total.
    /// </summary>
    private float FillSideHeights(bool excludePendingReveals)
    {
        for (var i = 0; i < _sideHeights.Length; i++)
        {
            _sideHeights[i] = excludePendingReveals && _sideSlots[i].RevealPending ? 0f : SideSlotHeight(i);
        }
        return ContractHudSideSectionLayout.StackHeight(_sideHeights);
    }

    /// <summary>
    /// Keeps pending reveals across a rebuild and forces the next tick to resize if any are
    /// pending.
    /// </summary>
    private void BuildSideSection(Transform parent)
    {
        StopSideReveal(keepPending: true);
        if (AnySideRevealPending())
        {
            _sideAppliedHeight = -1f;
        }
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            BuildSideSlot(i, parent);
        }
        ApplySideSectionTheme();
    }

    /// <summary>
    /// Builds a slot's row, text, marker art and divider; the row starts inactive until layout
    /// shows it, and its cues are seeded with the current rows.
    /// </summary>
    private void BuildSideSlot(int i, Transform parent)
    {
        var slot = _sideSlots[i];
        StopSideMotion(i);

        slot.Row = new GameObject(slot.RowName, typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
        slot.Row.SetParent(parent, false);
        slot.Group = slot.Row.GetComponent<CanvasGroup>();
        slot.Group.interactable = false;
        slot.Group.blocksRaycasts = false;

        slot.Text = new GameObject(slot.TextName, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        slot.Text.transform.SetParent(slot.Row, false);
        slot.Text.fontSize = ContractHudSkinPolicy.BodyFontSize(StackStyled);
        slot.Text.fontStyle = FontStyles.Normal;
        slot.Text.alignment = TextAlignmentOptions.TopLeft;
        slot.Text.enableWordWrapping = true;
        slot.Text.overflowMode = TextOverflowModes.Overflow;
        slot.Text.richText = true;
        slot.Text.raycastTarget = false;
        slot.Text.text = string.Empty;
        AssignVanillaFont(slot.Text);
        var textRect = slot.Text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = new Vector2(0f, -SideSectionTopPadding);

        var marksGo = new GameObject(slot.MarksName, typeof(RectTransform));
        marksGo.transform.SetParent(slot.Text.transform, false);
        slot.Marks = marksGo.AddComponent<ContractHudLineArt>();
        slot.Marks.raycastTarget = false;
        slot.Marks.ObjectiveText = slot.Text;
        var marksRect = slot.Marks.rectTransform;
        marksRect.anchorMin = Vector2.zero;
        marksRect.anchorMax = Vector2.one;
        marksRect.offsetMin = Vector2.zero;
        marksRect.offsetMax = Vector2.zero;

        slot.Divider = new GameObject(slot.DividerName, typeof(RectTransform)).AddComponent<Image>();
        slot.Divider.transform.SetParent(slot.Row, false);
        slot.Divider.raycastTarget = false;
        var dividerRect = slot.Divider.rectTransform;
        dividerRect.anchorMin = new Vector2(0f, 1f);
        dividerRect.anchorMax = Vector2.one;
        dividerRect.offsetMin = new Vector2(0f, -1f);
        dividerRect.offsetMax = Vector2.zero;

        slot.Cues = new ContractHudRowCueRenderer(slot.Text);
        slot.Cues.Observe(_sideSections[i].CueRows, true);
        slot.TextDirty = true;
        slot.Row.gameObject.SetActive(false);
    }

    /// <summary>
    /// Activates shown rows and stacks them up from the bottom padding, then shows the title, body
    /// and icon only on a card with main content.
    /// </summary>
    private void LayoutSideSection()
    {
        if (_sideSlots[0].Row == null)
        {
            return;
        }

        FillSideHeights(false);
        var metrics = CardMetrics;
        var rightInset = BodyRightInset(_cardRect != null ? _cardRect.sizeDelta.x : CurrentCardWidth);
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            var shown = SideSlotShown(i);
            if (slot.Row.gameObject.activeSelf != shown)
            {
                slot.Row.gameObject.SetActive(shown);
            }
            if (!shown)
            {
                continue;
            }

            var bottom = ContractHudSideSectionLayout.SectionBottom(metrics.BottomPadding, _sideHeights, i);
            slot.Row.anchorMin = Vector2.zero;
            slot.Row.anchorMax = new Vector2(1f, 0f);
            slot.Row.pivot = new Vector2(0.5f, 0f);
            slot.Row.offsetMin = new Vector2(metrics.SidePadding, bottom);
            slot.Row.offsetMax = new Vector2(-rightInset, bottom + slot.ContentHeight);
            // Whether a divider is drawn depends on whether a main block sits above and on the
            // slot's place in the stack.
            slot.Divider.enabled = ContractHudSideSectionLayout.Divider(!_sectionsOnly, _sideHeights, i);
        }

        _titleText.enabled = !_sectionsOnly;
        _objectiveText.enabled = ContractHudArrival.ContentVisible(_isSettled, !_sectionsOnly);
        if (_statusText != null)
        {
            _statusText.enabled = _objectiveText.enabled;
        }
        if (_contractIcon != null)
        {
            _contractIcon.gameObject.SetActive(!_sectionsOnly);
        }
        if (_objectiveMarks != null)
        {
            _objectiveMarks.gameObject.SetActive(ContractHudArrival.ContentVisible(_isSettled, !_sectionsOnly));
        }
    }

    /// <summary>
    /// Observes the three side sections, opens or closes a sections-only card, republishes, resizes
    /// on height changes, starts the next reveal and sets row alphas.
    /// </summary>
    private void TickSideSection(bool forcePoll = false)
    {
        var now = Time.unscaledTime;
        // The WesleySlot section is checked every frame by revision; the two local sections are
        // polled every LocalSidePollSeconds.
        var optionalChanged = ObserveWesleySection(now);
        var polled = forcePoll || now >= _nextSidePollAt;
        var localChanged = false;
        if (polled)
        {
            _nextSidePollAt = now + LocalSidePollSeconds;
            ReseedLocalRevealsOnNewSession(now);
            localChanged = ObserveShipPowerSection(now);
            localChanged |= ObserveCrashedShipSection(now);
        }

        // Nothing changed, no poll ran and no section is active, so the rest is skipped.
        if (!optionalChanged && !localChanged && !polled && !AnySideSectionActive())
        {
            return;
        }

        // An arrival or unsettled card takes over a running reveal, keeping it pending.
        if (_sideRevealCoroutine != null && (_animCoroutine != null || !_isSettled))
        {
            StopSideReveal(keepPending: true);
            LayoutSideSection();
        }

        for (var i = 0; i < _sideSlots.Length; i++)
        {
            _sideSections[i].Tick(now);
            var active = _sideSections[i].Active;
            // A section that just went inactive drops its cues, motion and scan pin.
            if (_sideSlots[i].WasActive && !active)
            {
                ReleaseSideCues(i);
                StopSideMotion(i);
                _sideScanPins.Release(i);
            }
            _sideSlots[i].WasActive = active;
        }

        if (!_isShowing && SideSectionsWantCard())
        {
            if (!OpenSectionsOnlyCard())
            {
                return;
            }
            localChanged = true;
            // The card opens at its settled footprint, and pending reveals grow in afterwards.
            if (AnySideRevealPending())
            {
                // Open at the settled footprint; pending reveals grow in afterwards.
                var width = MeasureSectionsOnlyOpeningWidth();
                var settledHeight = FillSideHeights(true);
                ApplyCardLayout(new Vector2(
                    width,
                    CardHeight(ContractHudSideSectionLayout.SectionsOnlyHeight(CardMetrics.BottomPadding, settledHeight))));
                _themeBinding.RefreshLayout();
            }
        }

        if (!_isShowing || _cardRect == null)
        {
            return;
        }
        if (_sectionsOnly && CloseSectionsOnlyCardIfUnneeded())
        {
            return;
        }

        RebuildDirtySideText();
        var sectionsRevision = _cardSource.SectionsRevision;
        PublishCardSource();
        var height = SideSectionHeight;
        var heightChanged = height != _sideAppliedHeight;
        var sectionsChanged = _cardSource.SectionsRevision != sectionsRevision
            && _themeBinding.Card.Attachment is IHudContractCardView;
        if (heightChanged || sectionsChanged)
        {
            if (_isSettled && _animCoroutine == null)
            {
                var revealPending = AnySideRevealPending();
                var previousTween = _layoutTweenCoroutine;
                // The resize animates for reveals, for content-only changes and for a shrinking
                // full card.
                ResizeLiveCard(
                    _objectiveText.text,
                    revealPending || !heightChanged || (!_sectionsOnly && height < _sideAppliedHeight));
                if (revealPending && previousTween != _layoutTweenCoroutine)
                {
                    // This tween is remembered as the reveal's opening, so StopSideReveal can
                    // cancel it.
                    _sideOpeningTween = _layoutTweenCoroutine;
                }
            }
            else if (_animCoroutine != null && _arrivalBaseHeight > 0f)
            {
                ResizeLiveCard(_objectiveText.text, animate: false);
            }
        }

        if (_sideRevealCoroutine == null && _animCoroutine == null)
        {
            StartNextSideReveal();
        }

        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            if (slot.Group == null || !SideSlotShown(i))
            {
                continue;
            }
            if (_sideRevealOpening && i == _sideRevealSlot)
            {
                continue;
            }
            // The reveal slot still opening keeps its alpha; the others take their section's fade.
            var alpha = SideObjectivePolicy.RowAlpha(slot.RevealPending, _sideSections[i].Alpha(now));
            if (slot.Group.alpha != alpha)
            {
                slot.Group.alpha = alpha;
            }
        }

        TickSideCues(now);
        if (polled)
        {
            MaintainSideCard(localChanged);
        }
    }

    /// <summary>
    /// Reacts to a new side-objective revision: keeps a reveal for the same objective, feeds the
    /// section and announces completion.
    /// </summary>
    private bool ObserveWesleySection(float now)
    {
        var revision = SideObjectiveState.Revision;
        if (revision == _sideRevision)
        {
            return false;
        }

        var slot = _sideSlots[WesleySlot];
        var snapshot = SideObjectiveNetwork.Current;
        var phase = SideObjectiveState.Phase;
        var underway = SideRevealUnderway(WesleySlot);
        // The same objective in the same phase keeps its running reveal and seeded cues.
        var sameReveal = underway && phase == slot.RevealPhase && snapshot.SameObjective(in _sideRevealSnapshot);
        StopSideReveal(sameReveal, WesleySlot);
        _sideRevision = revision;

        var revealed = _sideReveal.Observe(in snapshot, phase);
        slot.RevealPending |= revealed;
        if (revealed)
        {
            _sideRevealSnapshot = snapshot;
            slot.RevealPhase = phase;
        }

        var section = _sideSections[WesleySlot];
        var stageBefore = section.Stage;
        var row = SideObjectiveState.Row;
        section.Observe(phase, slot.Kind, SideObjectiveState.Title, in row, now);
        OnSideReadingChanged(WesleySlot, sameReveal);
        if (ContractHudSideSection.AnnouncedCompletion(stageBefore, section.Stage, underway))
        {
            OnSideObjectiveCompleted(WesleySlot);
        }
        return true;
    }

    /// <summary>
    /// Builds the ship-power rows when visible, adding a recover row when the policy asks for one,
    /// and feeds the slot.
    /// </summary>
    private bool ObserveShipPowerSection(float now)
    {
        var start = StartOfRound.Instance;
        var restoreNeeded = ShipSystemsServices.IsRestoreObjectiveActive || ShipSystemsServices.IsBatteryBroken;
        var visible = ShipPowerEscalationObjectiveState.RestoredThisRun
            || SideObjectiveLocalPolicy.ShipPowerVisible(
                restoreNeeded || ShipPowerEscalationObjectiveState.IsActive,
                start != null && start.inShipPhase,
                start == null || start.shipIsLeaving,
                ShipSystemsServices.IsRestoreRecoveryActionableInOrbit);

        if (visible)
        {
            ShipPowerEscalationObjectiveState.ReadObjectives(_localSideRows);
            if (SideObjectiveLocalPolicy.NeedsRecoverFallback(restoreNeeded, _localSideRows.Count))
            {
                _localSideRows.Add(new MoonContractObjective(
                    ShipPowerEscalationObjectiveState.RestoreRecoveryObjectiveText,
                    0,
                    1,
                    false,
                    MoonContractObjectiveKind.Action,
                    "shippower.recover",
                    false,
                    false));
            }
        }
        else
        {
            _localSideRows.Clear();
        }

        var phase = SideObjectiveLocalPolicy.Resolve(visible, _localSideRows, "Power restored", "shippower.restored", out var row);
        return ObserveLocalSideSlot(ShipPowerSlot, phase, "SHIP POWER", in row, now);
    }

    /// <summary>
    /// Feeds the crashed-ship slot from the crashed-ship state, or with no rows while inactive.
    /// </summary>
    private bool ObserveCrashedShipSection(float now)
    {
        var active = CodeRebirthCrashedShipObjectiveState.IsActive;
        if (active)
        {
            CodeRebirthCrashedShipObjectiveState.ReadObjectives(_localSideRows);
        }
        else
        {
            _localSideRows.Clear();
        }

        var phase = SideObjectiveLocalPolicy.Resolve(active, _localSideRows, "Wreckage searched", "crashship.searched", out var row);
        return ObserveLocalSideSlot(CrashedShipSlot, phase, "CRASHED SHIP", in row, now);
    }

    /// <summary>
    /// Returns false when neither the section nor the reveal changed; otherwise updates the reveal
    /// and announces completion.
    /// </summary>
    private bool ObserveLocalSideSlot(int i, SideObjectivePhase phase, string title, in MoonContractObjective row, float now)
    {
        var slot = _sideSlots[i];
        var revealed = slot.LocalReveal.Observe(phase, now);
        var underway = SideRevealUnderway(i);
        var sameReveal = !revealed && underway && phase == slot.RevealPhase;
        var stageBefore = _sideSections[i].Stage;
        if (!_sideSections[i].Observe(phase, slot.Kind, title, in row, now) && !revealed)
        {
            return false;
        }

        StopSideReveal(sameReveal, i);
        if (revealed)
        {
            slot.RevealPending = true;
            slot.RevealPhase = phase;
        }
        OnSideReadingChanged(i, sameReveal);
        if (ContractHudSideSection.AnnouncedCompletion(stageBefore, _sideSections[i].Stage, underway))
        {
            OnSideObjectiveCompleted(i);
        }
        return true;
    }

    /// <summary>
    /// A new StartOfRound instance counts as a new session and reseeds the local reveal policies 10
    /// s ahead.
    /// </summary>
    private void ReseedLocalRevealsOnNewSession(float now)
    {
        var start = StartOfRound.Instance;
        if (start == null || ReferenceEquals(start, _sideSessionStart))
        {
            return;
        }

        _sideSessionStart = start;
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (_sideSlots[i].LocalReveal != null)
            {
                _sideSlots[i].LocalReveal.Reseed(now + SideSessionSeedSeconds);
            }
        }
    }

    /// <summary>
    /// Marks the slot dirty, feeds its cues (seeded when the reveal continues) and wakes the card
    /// mode for reserved sections.
    /// </summary>
    private void OnSideReadingChanged(int i, bool seedCues)
    {
        var slot = _sideSlots[i];
        slot.TextDirty = true;
        if (slot.Cues != null)
        {
            slot.Cues.Observe(_sideSections[i].CueRows, seedCues);
        }
        if (_sideSections[i].Reserved)
        {
            WakeCardMode(snap: false);
        }
    }

    private bool AnySideSectionActive()
    {
        for (var i = 0; i < _sideSections.Length; i++)
        {
            if (_sideSections[i].Active)
            {
                return true;
            }
        }
        return false;
    }

    private bool AnySideRevealPending()
    {
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (_sideSlots[i].RevealPending)
            {
                return true;
            }
        }
        return false;
    }

    private bool AnySideRevealUnderway()
    {
        return _sideRevealCoroutine != null || AnySideRevealPending();
    }

    private bool SideRevealUnderway(int i)
    {
        return _sideSlots[i].RevealPending || (_sideRevealCoroutine != null && _sideRevealSlot == i);
    }

    /// <summary>
    /// A held section wants the card while a round is running for round-only slots, or while a
    /// local player exists for the others.
    /// </summary>
    private bool SideSectionsWantCard()
    {
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (!_sideSections[i].HoldsCard)
            {
                continue;
            }
            if (_sideSlots[i].RoundOnly ? RoundAllowsSideCard() : LocalPlayerPresent())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The section policy decides whether an unneeded sections-only card fades, closes at once, or
    /// stays.
    /// </summary>
    private bool CloseSectionsOnlyCardIfUnneeded()
    {
        switch (ContractHudSideSection.CloseSectionsOnlyCard(_sideSections))
        {
            case ContractHudSectionsOnlyClose.Fade:
                HideCard(immediate: false);
                return true;
            case ContractHudSectionsOnlyClose.Immediate:
                HideCard(immediate: true);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Lays out the sections; a sections-only card also rescales, restyles when it changed and
    /// refreshes visibility.
    /// </summary>
    private void MaintainSideCard(bool changed)
    {
        LayoutSideSection();
        var restyle = changed || _sectionsOnly != _sideStyledSectionsOnly;
        _sideStyledSectionsOnly = _sectionsOnly;
        if (!_sectionsOnly)
        {
            return;
        }

        ApplyUnitAdapter(force: false);
        if (restyle)
        {
            ApplyTheme();
        }
        ApplyPresentationVisibility(ShouldPresent());
    }

    private static bool LocalPlayerPresent()
    {
        var network = GameNetworkManager.Instance;
        return network != null && network.localPlayerController != null;
    }

    private static bool RoundAllowsSideCard()
    {
        var start = StartOfRound.Instance;
        return start != null && !start.inShipPhase && !start.shipIsLeaving && LocalPlayerPresent();
    }

    /// <summary>
    /// Starts a reveal for the lowest-index pending slot that is shown, with its row transparent
    /// until the reveal opens.
    /// </summary>
    private void StartNextSideReveal()
    {
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            if (!slot.RevealPending || slot.Text == null || !SideSlotShown(i))
            {
                continue;
            }

            slot.RevealPending = false;
            _sideRevealOpening = true;
            _sideRevealSlot = i;
            slot.Group.alpha = 0f;
            _sideRevealCoroutine = StartCoroutine(RevealSideSection(i));
            return;
        }
    }

    /// <summary>
    /// Waits for a running tween, lets a bracket grow in first, then pops the row and types its
    /// text; an arrival or unsettled card sends it back to pending.
    /// </summary>
    private IEnumerator RevealSideSection(int i)
    {
        var slot = _sideSlots[i];
        var section = _sideSections[i];
        while (_layoutTweenCoroutine != null)
        {
            yield return null;
        }

        if (_animCoroutine != null || !_isSettled)
        {
            // An arrival took over; the reveal waits for the next docked card.
            slot.RevealPending = true;
            EndSideReveal();
            _sideAppliedHeight = -1f;
            LayoutSideSection();
            yield break;
        }
        if (slot.Text == null || !SideSlotShown(i))
        {
            EndSideReveal();
            yield break;
        }

        if (_presentation == ContractCardPresentation.Bracket && _mainBracket != null)
        {
            var segment = _subSegments[i];
            segment.Begin(Time.unscaledTime);
            // In Bracket the typing waits until the bracket reports ready.
            while (segment.Visible && !segment.TypewriterReady)
            {
                yield return null;
                if (_animCoroutine != null || !_isSettled)
                {
                    slot.RevealPending = true;
                    EndSideReveal();
                    _sideAppliedHeight = -1f;
                    LayoutSideSection();
                    yield break;
                }
                if (slot.Text == null || !SideSlotShown(i))
                {
                    EndSideReveal();
                    yield break;
                }
            }
        }

        slot.Text.maxVisibleCharacters = 0;
        _sideRevealOpening = false;
        slot.Group.alpha = section.Alpha(Time.unscaledTime);
        StartSidePop(i);
        yield return TypewriterText(slot.Text, slot.Text.text, ContractHudTypewriterOwner.Side);

        if (_animCoroutine != null || !_isSettled || !SideSlotShown(i))
        {
            if (_animCoroutine != null && section.Reserved)
            {
                slot.RevealPending = true;
                _sideAppliedHeight = -1f;
            }
            EndSideReveal();
            LayoutSideSection();
            yield break;
        }

        if (slot.Cues != null)
        {
            // A completed reveal sweeps its cue, plays its sound and pins its subject.
            slot.Cues.PlayRevealSweep(section.Row.SignatureKey, Time.unscaledTime);
        }
        OnSideObjectiveRevealed(i);
        EndSideReveal();
    }

    /// <summary>
    /// Clears reveal bookkeeping and releases the side typewriter loop.
    /// </summary>
    private void EndSideReveal()
    {
        _sideRevealOpening = false;
        _sideRevealCoroutine = null;
        _sideRevealSlot = -1;
        ReleaseTypewriterLoop(ContractHudTypewriterOwner.Side);
    }

    /// <summary>
    /// Stops the opening tween and reveal for one slot or all, optionally keeping them pending, and
    /// shows their text whole at the section's alpha.
    /// </summary>
    private void StopSideReveal(bool keepPending = false, int only = -1)
    {
        if (only >= 0 && !SideRevealUnderway(only))
        {
            return;
        }

        if (_sideOpeningTween != null)
        {
            if (_sideOpeningTween == _layoutTweenCoroutine)
            {
                StopLayoutTween();
                _sideAppliedHeight = -1f;
            }
            _sideOpeningTween = null;
        }

        if (_sideRevealCoroutine != null && (only < 0 || only == _sideRevealSlot))
        {
            StopCoroutine(_sideRevealCoroutine);
            _sideSlots[_sideRevealSlot].RevealPending = keepPending;
            EndSideReveal();
        }

        var now = Time.unscaledTime;
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (only >= 0 && i != only)
            {
                continue;
            }

            var slot = _sideSlots[i];
            if (!keepPending)
            {
                slot.RevealPending = false;
            }
            if (slot.Text != null)
            {
                slot.Text.maxVisibleCharacters = int.MaxValue;
            }
            if (slot.Group != null && _sideSections[i].Reserved)
            {
                slot.Group.alpha = _sideSections[i].Alpha(now);
            }
        }
    }

    private void OnSideObjectiveRevealed(int i)
    {
        ContractHudAudio.Play(ContractHudAudioPolicy.SideReveal(_sideSlots[i].Kind));
        PinSideSubject(i);
    }

    private void OnSideObjectiveCompleted(int i)
    {
        if (_isShowing)
        {
            ContractHudAudio.Play(ContractHudAudioKind.SideComplete);
        }
        StartSideStrike(i);
        _sideScanPins.Complete(i, ContractHudObjectivePresentation.WithCounter(_sideSections[i].Row));
    }

    /// <summary>
    /// Pin failures are reported rather than thrown into the reveal.
    /// </summary>
    private void PinSideSubject(int i)
    {
        try
        {
            if (!TryResolveSideSubject(i, out var subject, out var point))
            {
                return;
            }
            var section = _sideSections[i];
            _sideScanPins.Reveal(
                i,
                subject,
                point,
                SideObjectiveScanPinPolicy.Header(section.Kind, section.Title),
                ContractHudObjectivePresentation.WithCounter(section.Row));
        }
        catch (Exception ex)
        {
            SideObjectiveScanPins.ReportFault(ex);
        }
    }

    /// <summary>
    /// Only the WesleySlot and crashed-ship slot have a world subject; ship power has none.
    /// </summary>
    private static bool TryResolveSideSubject(int i, out Transform subject, out Vector3 point)
    {
        subject = null;
        point = default(Vector3);
        switch (i)
        {
            case WesleySlot:
            {
                var start = StartOfRound.Instance;
                var player = start != null ? start.localPlayerController : null;
                if (player == null)
                {
                    return false;
                }
                var position = player.transform.position;
                switch (SideObjectiveNetwork.Current.Source)
                {
                    case SideObjectiveSource.WesleyInterior:
                        return SideObjectiveWesleyInteriorSource.TryResolvePinSubject(position, out subject, out point);
                    case SideObjectiveSource.WesleyTrial:
                        return SideObjectiveWesleyTrialSource.TryResolvePinSubject(position, out subject, out point);
                    default:
                        return false;
                }
            }
            case CrashedShipSlot:
                return CodeRebirthCrashedShipObjectiveState.TryGetPinSubject(out subject, out point);
            default:
                return false;
        }
    }

    private void StartSidePop(int i)
    {
        StopSideMotion(i);
        var slot = _sideSlots[i];
        if (slot.Row != null)
        {
            slot.Pop = StartCoroutine(PopSideRow(slot));
        }
    }

    /// <summary>
    /// Pops the row from 0.92 to full size with the smoothstep ease; a destroyed row stops it.
    /// </summary>
    private IEnumerator PopSideRow(SideSlot slot)
    {
        var row = slot.Row;
        row.localScale = new Vector3(SideRowPopScale, SideRowPopScale, 1f);
        var elapsed = 0f;
        while (elapsed < LayoutTweenDuration)
        {
            yield return null;
            if (row == null)
            {
                break;
            }
            elapsed += Time.unscaledDeltaTime;
            var t = Mathf.Clamp01(elapsed / LayoutTweenDuration);
            var scale = Mathf.LerpUnclamped(SideRowPopScale, 1f, t * t * (3f - 2f * t));
            row.localScale = new Vector3(scale, scale, 1f);
        }

        if (row != null)
        {
            row.localScale = Vector3.one;
        }
        slot.Pop = null;
    }

    private void StartSideStrike(int i)
    {
        StopSideStrike(i);
        var slot = _sideSlots[i];
        if (slot.Marks != null)
        {
            slot.Strike = StartCoroutine(StrikeSideRow(slot));
        }
    }

    /// <summary>
    /// Redraws the marker from 0 to 1 over SideStrikeSeconds.
    /// </summary>
    private IEnumerator StrikeSideRow(SideSlot slot)
    {
        var marks = slot.Marks;
        marks.CheckProgress = 0f;
        var elapsed = 0f;
        while (elapsed < SideStrikeSeconds)
        {
            yield return null;
            if (marks == null)
            {
                break;
            }
            elapsed += Time.unscaledDeltaTime;
            marks.CheckProgress = Mathf.Clamp01(elapsed / SideStrikeSeconds);
        }
        slot.Strike = null;
    }

    private void StopSideMotion(int i)
    {
        StopSidePop(i);
        StopSideStrike(i);
    }

    /// <summary>
    /// A stopped pop leaves the row at full size.
    /// </summary>
    private void StopSidePop(int i)
    {
        var slot = _sideSlots[i];
        if (slot.Pop != null)
        {
            StopCoroutine(slot.Pop);
            slot.Pop = null;
        }
        if (slot.Row != null)
        {
            slot.Row.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// A stopped strike leaves the marker fully drawn.
    /// </summary>
    private void StopSideStrike(int i)
    {
        var slot = _sideSlots[i];
        if (slot.Strike != null)
        {
            StopCoroutine(slot.Strike);
            slot.Strike = null;
        }
        if (slot.Marks != null)
        {
            slot.Marks.CheckProgress = 1f;
        }
    }

    /// <summary>
    /// Rebuilds every slot and clears both dirty flags.
    /// </summary>
    private void RebuildSideText()
    {
        _sideTextDirty = false;
        _sideRemeasurePending = false;
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            RebuildSideText(i);
        }
    }

    /// <summary>
    /// A card-wide dirty flag rebuilds every slot; otherwise only dirty slots.
    /// </summary>
    private void RebuildDirtySideText()
    {
        if (_sideTextDirty)
        {
            RebuildSideText();
            return;
        }
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (_sideSlots[i].TextDirty)
            {
                RebuildSideText(i);
            }
        }
    }

    /// <summary>
    /// A running reveal on the slot is stopped but kept pending, since its text is being replaced.
    /// </summary>
    private void RebuildSideText(int i)
    {
        var slot = _sideSlots[i];
        if (_sideRevealCoroutine != null && _sideRevealSlot == i)
        {
            StopSideReveal(true, i);
        }
        slot.TextDirty = false;

        var section = _sideSections[i];
        // Unreserved sections keep their old text and measurements.
        if (slot.Text == null || !section.Reserved)
        {
            return;
        }

        var text = BuildSectionText(section);
        slot.Text.text = text;
        StageCardSection(i, section);
        MeasureSideSlot(slot, text);
    }

    /// <summary>
    /// Stacked sections use the composer; legacy ones use a small header over a row line.
    /// </summary>
    private string BuildSectionText(ContractHudSideSection section)
    {
        if (StackStyled)
        {
            return ContractHudCardStackComposer.FormatSubBlock(
                section.Kind, section.Title, section.Row, _subCompact, section.Dimmed, _cardInks);
        }

        var look = ContractUiTheme.CardLook;
        var color = ContractUiTheme.RoleHex(section.Dimmed ? look.DimRole : look.TextRole);
        var header = ContractHudObjectivePresentation.Escape(ContractHudSideSection.Header(section.Kind, section.Title));
        return SideHeaderSizeTag + "<color=" + color + ">" + header + "</color></size>\n" + FormatObjectiveLine(section.Row);
    }

    /// <summary>
    /// Height includes the 10-unit top padding, measured at the current text room; width is
    /// measured only for stacked cards.
    /// </summary>
    private void MeasureSideSlot(SideSlot slot, string text)
    {
        var room = CardTextRoom;
        slot.MeasuredRoom = room;
        slot.ContentHeight = SideSectionTopPadding + slot.Text.GetPreferredValues(text, room, UnwrappedExtent).y;
        slot.ContentWidth = StackStyled ? slot.Text.GetPreferredValues(text, UnwrappedExtent, UnwrappedExtent).x : 0f;
    }

    /// <summary>
    /// Remeasures reserved slots only when the text room changed since their last measurement.
    /// </summary>
    private void RemeasureSideHeights(float room)
    {
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            if (slot.Text == null || !_sideSections[i].Reserved || slot.MeasuredRoom == room)
            {
                continue;
            }
            slot.MeasuredRoom = room;
            slot.ContentHeight = SideSectionTopPadding + slot.Text.GetPreferredValues(slot.Text.text, room, UnwrappedExtent).y;
        }
    }

    private void RemeasureSideTextAfterRestyle()
    {
        if (!_sideRemeasurePending)
        {
            return;
        }
        _sideRemeasurePending = false;
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            if (slot.Text != null && _sideSections[i].Reserved)
            {
                MeasureSideSlot(slot, slot.Text.text);
            }
        }
    }

    // The strongest side glow drives the card frame unless the main rows glow brighter.
    private void TickSideCues(float now)
    {
        // The first ticking shown slot sets the glow; later ones replace it only when brighter.
        var glow = 0f;
        var failure = false;
        var any = false;
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var cues = _sideSlots[i].Cues;
            if (cues != null && cues.Tick(now) && SideSlotShown(i))
            {
                if (!any || cues.Glow > glow)
                {
                    glow = cues.Glow;
                    failure = cues.GlowIsFailure;
                }
                any = true;
            }
        }

        if (!any)
        {
            return;
        }
        var mainGlow = _rowCues != null ? _rowCues.Glow : 0f;
        // The main rows win when they glow brighter.
        if (glow >= mainGlow)
        {
            ApplyCardGlow(glow, failure);
        }
    }

    /// <summary>
    /// Clears a slot's cues and drops the frame glow only when neither the main rows nor another
    /// slot still glows.
    /// </summary>
    private void ReleaseSideCues(int i)
    {
        var cues = _sideSlots[i].Cues;
        if (cues == null)
        {
            return;
        }

        cues.Clear();
        if (_rowCues != null && _rowCues.Glow > 0f)
        {
            return;
        }
        for (var j = 0; j < _sideSlots.Length; j++)
        {
            if (_sideSlots[j].Cues != null && _sideSlots[j].Cues.Glow > 0f)
            {
                return;
            }
        }
        ApplyCardGlow(0f, false);
    }

    private void ApplySideSectionTheme()
    {
        var textColor = ContractUiTheme.Role(ContractUiTheme.CardLook.TextRole);
        var dividerColor = textColor;
        if (StyleHidesFrame)
        {
            dividerColor.a = 0f;
        }

        for (var i = 0; i < _sideSlots.Length; i++)
        {
            var slot = _sideSlots[i];
            if (slot.Text != null)
            {
                slot.Text.color = textColor;
            }
            if (slot.Divider != null)
            {
                slot.Divider.color = dividerColor;
            }
            if (slot.Marks != null)
            {
                slot.Marks.color = textColor;
            }
        }
    }

    private void AssignSideSectionFonts()
    {
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            if (_sideSlots[i].Text != null)
            {
                AssignVanillaFont(_sideSlots[i].Text);
            }
        }
        _sideTextDirty = true;
    }

    /// <summary>
    /// Resets every section, reveal, cue and scan pin, and forces the next tick to poll and resize.
    /// </summary>
    private void ResetSideSection()
    {
        StopSideReveal();
        for (var i = 0; i < _sideSlots.Length; i++)
        {
            _sideSections[i].Reset();
            var slot = _sideSlots[i];
            slot.TextDirty = true;
            slot.WasActive = false;
            if (slot.Cues != null)
            {
                slot.Cues.Clear();
            }
            StopSideMotion(i);
        }

        _sideScanPins.ReleaseAll();
        _sideRevision = NoSideRevision;
        _nextSidePollAt = 0f;
        _sideStyledSectionsOnly = false;
        _sideTextDirty = true;
        _sideRemeasurePending = false;
        _sideAppliedHeight = -1f;
    }

    private readonly ContractCardModeFade _cardModeFade = new ContractCardModeFade();

    // Applied to the presentation fade child only. It composes with the shell's hide and the
    // flicker, both of which hold the shell group.
    private float _modeGroupAlpha = 1f;
    /// <summary>
    /// Current alpha from the card-mode fade, multiplied with the flicker alpha.
    /// </summary>
    private float _cardModeAlpha = 1f;

    // Staged by every presentation transition, so the consumer's seeding read returns a
    // complete current frame; the hard-hide and unload paths call PublishHidden directly.
    private readonly ContractHudCardSource _cardSource = new ContractHudCardSource();
    /// <summary>
    /// Plain title last produced by CardTitle.
    /// </summary>
    private string _cardTitle = string.Empty;
    /// <summary>
    /// Row staged per side slot for the themed view.
    /// </summary>
    private readonly HudCheckRow[] _cardSections = new HudCheckRow[SideSlotCount];
    private string _cardFault = string.Empty;
    /// <summary>
    /// NaN makes the first LogCardSize call log.
    /// </summary>
    private float _loggedStockHeight = float.NaN;
    private float _loggedPreferredHeight = float.NaN;
    private float _loggedPlateUnits = float.NaN;
    private readonly ContractHudCardStack _cardStack = new ContractHudCardStack();
    private readonly ContractHudCardWidthTracker _widthTracker = new ContractHudCardWidthTracker();
    private string _statusBlock = string.Empty;
    private string _statusShownBlock = string.Empty;

    private readonly ContractHudAlertBelt _alertBelt = new ContractHudAlertBelt();
    private readonly ContractHudTypewriterHold _typewriterLoop = new ContractHudTypewriterHold();

    // The measured layout, measured down from the card's top edge, so both the geometry and
    // the brackets share it.
    private struct CardStackLayout
    {
        /// <summary>
        /// Distances measured down from the card's top edge.
        /// </summary>
        internal float Width;
        internal float Height;
        internal float InnerLeft;
        internal float InnerRight;
        internal float TitleTop;
        internal float TitleBottom;
        internal float MainTop;
        internal float MainBottom;
        private float _sub0Top, _sub0Bottom;
        private float _sub1Top, _sub1Bottom;
        private float _sub2Top, _sub2Bottom;

        /// <summary>
        /// Any slot other than 0 or 1 reads slot 2.
        /// </summary>
        internal float SubTop(int slot) =>
            slot == 1 ? _sub1Top : (slot == 0 ? _sub0Top : _sub2Top);
        internal float SubBottom(int slot) =>
            slot == 1 ? _sub1Bottom : (slot == 0 ? _sub0Bottom : _sub2Bottom);
        internal bool SubShown(int slot) => SubBottom(slot) > SubTop(slot);

        internal void SetSub(int slot, float top, float bottom)
        {
            if (slot == 0) { _sub0Top = top; _sub0Bottom = bottom; return; }
            if (slot == 1) { _sub1Top = top; _sub1Bottom = bottom; return; }
            _sub2Top = top; _sub2Bottom = bottom;
        }
    }

    // Wiring plus the view state of one side section row.
    private sealed class SideSlot
    {
        /// <summary>
        /// Fixed per slot: kind, round-only flag, local reveal policy and object names.
        /// </summary>
        internal readonly ContractHudSideKind Kind;
        internal readonly bool RoundOnly;
        internal readonly ContractHudLocalRevealPolicy LocalReveal;
        internal readonly string RowName;
        internal readonly string TextName;
        internal readonly string MarksName;
        internal readonly string DividerName;

        internal RectTransform Row;
        internal CanvasGroup Group;
        internal TextMeshProUGUI Text;
        internal Image Divider;
        internal ContractHudLineArt Marks;
        internal ContractHudRowCueRenderer Cues;
        internal bool RevealPending;
        internal SideObjectivePhase RevealPhase;
        internal bool TextDirty = true;
        internal bool WasActive;
        internal float ContentHeight;
        internal float ContentWidth;

        // -1 marks "measured at no width yet", so the first remeasure always runs.
        internal float MeasuredRoom = -1f;

        /// <summary>
        /// Pop and strike coroutines, so StopSideMotion can end them.
        /// </summary>
        internal Coroutine Pop;
        internal Coroutine Strike;

        internal SideSlot(
            ContractHudSideKind kind,
            bool roundOnly,
            bool local,
            string rowName,
            string textName,
            string marksName,
            string dividerName)
        {
            Kind = kind;
            RoundOnly = roundOnly;
            // Only local slots have their own reveal policy; WesleySlot uses _sideReveal.
            LocalReveal = local ? new ContractHudLocalRevealPolicy() : null;
            RowName = rowName;
            TextName = textName;
            MarksName = marksName;
            DividerName = dividerName;
        }
    }

    private readonly List<UnityEngine.UI.Image> _borderImages = new List<UnityEngine.UI.Image>();
    private readonly ContractHudThemeBinding _themeBinding = new ContractHudThemeBinding();

    // Per-text copies of the HUD font material, released with the card.
    private readonly Dictionary<TextMeshProUGUI, Material> _hudTextMaterials = new Dictionary<TextMeshProUGUI, Material>();
    /// <summary>
    /// Keys pinned complete for this card; HideCard and ShowContract clear them.
    /// </summary>
    private readonly HashSet<string> _pinnedCompleteKeys = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _regressionLoggedKeys = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<GameObject> _borderObjects = new List<GameObject>();
    /// <summary>
    /// Never a real contract, so BuildLiveTitle's cache misses on first use.
    /// </summary>
    private MoonContractType _cachedTitleContract = (MoonContractType)(-1);

    /// <summary>
    /// Main text last written; a repaint that builds the same text skips the swap.
    /// </summary>
    private string _lastLiveText = string.Empty;
    private string _lastSemanticSignature = string.Empty;

    private readonly ContractHudSideSection[] _sideSections = new ContractHudSideSection[SideSlotCount]
    {
        new ContractHudSideSection(),
        new ContractHudSideSection(),
        new ContractHudSideSection(),
    };

    /// <summary>
    /// Order matches ShipPowerSlot, WesleySlot and CrashedShipSlot.
    /// </summary>
    private readonly SideSlot[] _sideSlots = new SideSlot[]
    {
        new SideSlot(ContractHudSideKind.Fault, roundOnly: false, local: true,
            rowName: "BatteryFailureRow", textName: "BatteryFailureObjective",
            marksName: "BatteryFailureMarker", dividerName: "ObjectiveDivider"),
        new SideSlot(ContractHudSideKind.Optional, roundOnly: true, local: false,
            rowName: "SideObjectiveSection", textName: "SideObjectiveText",
            marksName: "SideObjectiveCheckbox", dividerName: "SideObjectiveDivider"),
        new SideSlot(ContractHudSideKind.Optional, roundOnly: true, local: true,
            rowName: "CrashedShipSection", textName: "CrashedShipText",
            marksName: "CrashedShipCheckbox", dividerName: "CrashedShipDivider"),
    };

    // Filled by FillSideHeights; pending reveals can be left out so an opening card
    // measures before they grow in.
    private readonly float[] _sideHeights = new float[SideSlotCount];

    /// <summary>
    /// Scratch list refilled by each local section observation.
    /// </summary>
    private readonly List<MoonContractObjective> _localSideRows = new List<MoonContractObjective>(2);

    private readonly ContractHudSideRevealPolicy _sideReveal = new ContractHudSideRevealPolicy();

    private readonly SideObjectiveScanPins _sideScanPins = new SideObjectiveScanPins(SideSlotCount);
    /// <summary>
    /// Slot being revealed, or −1.
    /// </summary>
    private int _sideRevealSlot = -1;

    // Nothing is ever keyed at the reset value, so the first frame seeds unconditionally
    // against the sentinel instead of spending a flag.
    private int _sideRevision = NoSideRevision;

    // Marked where the reading changes; ResetSideSection dirties everything.
    private bool _sideTextDirty = true;

    /// <summary>
    /// The reset value for _sideRevision.
    /// </summary>
    private const int NoSideRevision = int.MinValue;

    /// <summary>
    /// Space above each side section's text, included in its measured height.
    /// </summary>
    private const float SideSectionTopPadding = 10f;
    private const string SideHeaderSizeTag = "<size=20>";

    private const int ShipPowerSlot = 0;
    private const int WesleySlot = 1;
    private const int CrashedShipSlot = 2;
    private const int SideSlotCount = 3;

    /// <summary>
    /// Seconds between local side-section polls.
    /// </summary>
    private const float LocalSidePollSeconds = 0.1f;

    private StartOfRound _sideSessionStart;

    private SideObjectiveSnapshot _sideRevealSnapshot;
    private Coroutine _sideRevealCoroutine;
    private Coroutine _sideOpeningTween;
    private bool _sideRevealOpening;

    private const float SideRowPopScale = 0.92f;
    private const float SideStrikeSeconds = 0.25f;
    private const float SideSessionSeedSeconds = 10f;

    private bool _sectionsOnly;
    private bool _sideStyledSectionsOnly;

    /// <summary>
    /// Static scratch buffers reused across calls to avoid per-poll allocations.
    /// </summary>
    private static readonly Vector3[] TipCorners = new Vector3[4];
    private static readonly List<ContractHudAlertSegment> _beltSegments = new List<ContractHudAlertSegment>(6);
    private static readonly StringBuilder _beltSegmentBuilder = new StringBuilder(96);
    private static readonly List<string> _regressedKeyScratch = new List<string>();
    private static readonly StringBuilder _signatureBuilder = new StringBuilder(160);
    private static readonly Vector3[] BeltCorners = new Vector3[4];
    }
}
