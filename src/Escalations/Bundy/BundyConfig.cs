/*
 * Builds the tuning values for The Stranger from a BepInEx ConfigFile. A small set is bound with
 * cfg.Bind into the file's "The Stranger" section as ConfigEntry values that users can edit,
 * range-limited where an AcceptableValueRange is given. The rest are FixedSetting values created
 * from constants in the constructor and have no entry in this file. The constructor gives every
 * declared field its value, then subscribes to the file's change and reload events so that the
 * Version counter moves whenever the file's values may have changed. Readers can cache values
 * derived from these settings and rebuild them when Version differs from the one they saw.
 */
using BepInEx.Configuration;
using TelviVia.Core;

namespace TelviVia.Escalations.Bundy
{
    // The Stranger configuration.
    public class BundyConfig
    {
        /// <summary>
        /// The logging switches are FixedSetting constants, all off except LogVerbosity at 1. They
        /// are not bound to the config file here, so changing them means changing the constructor.
        /// </summary>
        public FixedSetting<bool> DebugLogs;
        public FixedSetting<int>  LogVerbosity;
        public FixedSetting<bool> LogPerception;
        public FixedSetting<bool> LogMovement;
        public FixedSetting<bool> LogCombat;
        public FixedSetting<bool> LogAnim;
        public FixedSetting<bool> LogAudio;
        public FixedSetting<bool> LogSiege;

        // --- Animation / velocity fix ---
        public FixedSetting<bool>  ChainsawPinAccuRigHipTranslation;
        public FixedSetting<bool>  ChainsawDisableGenericGripSolver;
        /// <summary>
        /// Body skin tint is three separate float channels, all defaulting to 1.0. A consumer has
        /// to read and combine them itself, because no single colour value exists.
        /// </summary>
        public FixedSetting<float> ChainsawBodySkinTintR;
        public FixedSetting<float> ChainsawBodySkinTintG;
        public FixedSetting<float> ChainsawBodySkinTintB;

        /// <summary>
        /// Hair tint uses the same three-channel layout, with unequal defaults of 0.7, 0.85 and
        /// 1.0.
        /// </summary>
        public FixedSetting<float> ChainsawHairTintR;
        public FixedSetting<float> ChainsawHairTintG;
        public FixedSetting<float> ChainsawHairTintB;

        /// <summary>
        /// Defaults to 8.0. It is assigned between the grip and head-aim settings in the
        /// constructor, not in declaration order.
        /// </summary>
        public FixedSetting<float> ChainsawArmElbowsOutDegrees;
        public FixedSetting<bool>  ChainsawLockLocomotionDirection;
        public FixedSetting<bool>  ChainsawVelocityGatedIdleDemotion;
        public FixedSetting<bool>  ChainsawHeadAimEnabled;
        /// <summary>
        /// Head aim defaults to a 60 yaw clamp, a 25 pitch clamp and 0.2 seconds of smoothing,
        /// gated by ChainsawHeadAimEnabled, which defaults to on.
        /// </summary>
        public FixedSetting<float> ChainsawHeadAimYawClampDegrees;
        public FixedSetting<float> ChainsawHeadAimPitchClampDegrees;
        public FixedSetting<float> ChainsawHeadAimSmoothingSeconds;

        // --- Movement ---
        public ConfigEntry<float>  ChainsawWalkSpeed;
        /// <summary>
        /// In this section, only walk, run, sprint speed and sprint chance are ConfigEntry values.
        /// Code must read them through .Value, and a user edit to them raises Version.
        /// </summary>
        public ConfigEntry<float>  ChainsawRunSpeed;
        public ConfigEntry<float>  ChainsawSprintSpeed;
        /// <summary>
        /// The sprint timing defaults are a minimum distance of 18, 25 seconds of no contact, an
        /// 8-second roll interval, a 20-second cooldown and a 12-second maximum.
        /// ChainsawSprintChance supplies the per-roll odds.
        /// </summary>
        public FixedSetting<float> ChainsawSprintMinDistance;
        public FixedSetting<float> ChainsawSprintNoContactSeconds;
        public ConfigEntry<float>  ChainsawSprintChance;
        public FixedSetting<float> ChainsawSprintRollIntervalSeconds;
        public FixedSetting<float> ChainsawSprintCooldownSeconds;
        public FixedSetting<float> ChainsawSprintMaxSeconds;
        public FixedSetting<bool>  ChainsawSprintAfterKnockdownTaunt;
        public FixedSetting<bool>  ChainsawSprintIntroSpeedRamp;
        /// <summary>
        /// Defaults to false, so forced sprinting is off unless this constant is changed.
        /// </summary>
        public FixedSetting<bool>  ChainsawForceSprint;
        /// <summary>
        /// All three visual correction angles default to 0.0. At their defaults they leave the pose
        /// unchanged, and non-zero values have to be set in the constructor.
        /// </summary>
        public FixedSetting<float> ChainsawVisualYawCorrection;
        public FixedSetting<float> ChainsawRunVisualYawCorrection;
        public FixedSetting<float> ChainsawRunVisualRollCorrection;
        /// <summary>
        /// The rumble defaults are on, 11.0 Hz, 0.7 amplitude degrees and a rev gain of 1.6.
        /// </summary>
        public FixedSetting<bool>  ChainsawRumbleEnabled;
        public FixedSetting<float> ChainsawRumbleFrequencyHz;
        public FixedSetting<float> ChainsawRumbleAmplitudeDegrees;
        public FixedSetting<float> ChainsawRumbleRevGain;
        /// <summary>
        /// Declared here but assigned in the stagger block of the constructor, with a default of
        /// 5.0. That is larger than both BasicAttackRange (2.25) and FinisherAttackRange (2.75).
        /// </summary>
        public FixedSetting<float> ChainsawAttackStartRange;
        /// <summary>
        /// The lunge defaults are a speed of 11.0, a commit fraction of 0.85 and a 0.3-second
        /// windup hold. Facing max speed and blade standoff both default to 0.0.
        /// </summary>
        public FixedSetting<float> ChainsawLungeSpeed;
        public FixedSetting<float> ChainsawLungeFacingMaxSpeed;
        public FixedSetting<float> ChainsawLungeBladeStandoff;
        public FixedSetting<float> ChainsawLungeCommitFraction;
        public FixedSetting<float> ChainsawLungeWindupHoldSeconds;
        /// <summary>
        /// The chain attack defaults are a 0.3-second blend, an entry offset fraction of 0.15 and a
        /// handoff fraction of 0.7.
        /// </summary>
        public FixedSetting<float> ChainsawChainAttackBlendSeconds;
        public FixedSetting<float> ChainsawChainAttackEntryOffsetFraction;
        public FixedSetting<float> ChainsawChainAttackHandoffFraction;
        /// <summary>
        /// The maneuver guard is on by default, with a 0.45-second attack dwell, a 0.55-second
        /// minimum window, 65-degree arc steps and a 0.35-second arrival hold.
        /// </summary>
        public FixedSetting<bool>  CombatManeuverAttackGuard;
        public FixedSetting<float> CombatManeuverAttackDwellSeconds;
        public FixedSetting<float> CombatManeuverMinWindowSeconds;
        public FixedSetting<float> CombatManeuverArcStepDegrees;
        public FixedSetting<float> CombatManeuverArrivalHoldSeconds;
        public FixedSetting<float> ChainsawAttackVisualExitBlendSeconds;
        /// <summary>
        /// RunThreshold defaults to 5.0 and StopDistance to 1.75.
        /// </summary>
        public FixedSetting<float> RunThreshold;
        public FixedSetting<float> StopDistance;

        // --- Perception ---
        public FixedSetting<float> StrangerPingIntervalSeconds;
        /// <summary>
        /// The base ping interval is 7.0 seconds with 12.0 meters of position noise. The escalated
        /// pair further down lowers these to 3.5 and 4.0.
        /// </summary>
        public FixedSetting<float> PingPositionNoiseMeters;
        public FixedSetting<float> SearchWindowSeconds;
        public FixedSetting<float> HearingRadiusMeters;
        public FixedSetting<float> SightMemoryGraceSeconds;
        public FixedSetting<float> StrangerSightProximityMeters;
        public FixedSetting<float> PursuitMemorySeconds;
        /// <summary>
        /// Hunt dwell is on by default, with 8.0 seconds of noise-contact dwell.
        /// </summary>
        public FixedSetting<bool>  HuntDwellEnabled;
        public FixedSetting<float> NoiseContactHuntDwellSeconds;
        /// <summary>
        /// The world noise defaults are on, a radius scale of 1.0, a live-confidence threshold of
        /// 0.9, 8.0 meters of position noise, a 4.0-meter attribution radius and a 3.0-second event
        /// cooldown.
        /// </summary>
        public FixedSetting<bool>  WorldNoiseBusEnabled;
        public FixedSetting<float> WorldNoiseRadiusScale;
        public FixedSetting<float> WorldNoiseLiveConfidenceThreshold;
        public FixedSetting<float> WorldNoisePositionNoiseMeters;
        public FixedSetting<float> WorldNoiseAttributionRadiusMeters;
        public FixedSetting<float> WorldNoiseEventCooldownSeconds;
        /// <summary>
        /// All three boundary and reachability switches default to on. Crossing routes are cached
        /// for 5.0 seconds.
        /// </summary>
        public FixedSetting<bool>  CrossBoundaryPathSuppressionEnabled;
        public FixedSetting<float> CrossingRouteCacheSeconds;
        public FixedSetting<bool>  LongRangeAsyncReachabilityEnabled;
        public FixedSetting<bool>  SmartBoundaryLinkGateEnabled;
        /// <summary>
        /// The drop-down follow defaults are a detour ratio of 1.25, a minimum detour of 6.0, a
        /// minimum drop of 2.0, a maximum height of 12.0, a 3.0-second interval, gravity of 22.0, a
        /// launch-up speed of 1.5, a maximum horizontal speed of 9.0 and at most 3.5 seconds of
        /// traversal. The force trigger is off.
        /// </summary>
        public FixedSetting<bool>  DropDownFollowForceTrigger;
        public FixedSetting<float> DropDownFollowDetourRatio;
        public FixedSetting<float> DropDownFollowMinDetourMeters;
        public FixedSetting<float> DropDownFollowMinDropMeters;
        public FixedSetting<float> DropDownFollowMaxHeightMeters;
        public FixedSetting<float> DropDownFollowMinIntervalSeconds;
        public FixedSetting<float> DropDownFollowGravity;
        public FixedSetting<float> DropDownFollowLaunchUpSpeed;
        public FixedSetting<float> DropDownFollowMaxHorizontalSpeed;
        public FixedSetting<float> DropDownFollowMaxTraversalSeconds;
        /// <summary>
        /// Exit lurk is on by default. The defaults are a 60-meter maximum path, a 40-meter maximum
        /// target distance, an abandon factor of 1.5, a race margin of 1.35, a 20-second commit and
        /// a 45-second cooldown.
        /// </summary>
        public FixedSetting<bool>  ExitLurkEnabled;
        public FixedSetting<float> ExitLurkMaxPathMeters;
        public FixedSetting<float> ExitLurkMaxTargetDistanceMeters;
        public FixedSetting<float> ExitLurkAbandonDistanceFactor;
        public FixedSetting<float> ExitLurkRaceMargin;
        public FixedSetting<float> ExitLurkCommitSeconds;
        public FixedSetting<float> ExitLurkCooldownSeconds;
        /// <summary>
        /// This is an int with a default of 3, used with a roam radius of 10.0.
        /// </summary>
        public FixedSetting<int>   SearchRoamPointCount;
        public FixedSetting<float> SearchRoamRadiusMeters;
        /// <summary>
        /// Escalation defaults to starting at 120 seconds and lasting 300 seconds.
        /// </summary>
        public FixedSetting<float> StrangerEscalationStartSeconds;
        public FixedSetting<float> StrangerEscalationDurationSeconds;
        public FixedSetting<float> EscalatedStrangerPingIntervalSeconds;
        public FixedSetting<float> EscalatedPingPositionNoiseMeters;
        /// <summary>
        /// Far sprint is on by default with a 60-meter minimum. That is well above
        /// ChainsawSprintMinDistance (18).
        /// </summary>
        public FixedSetting<bool>  FarSprintEnabled;
        public FixedSetting<float> FarSprintMinDistanceMeters;
        /// <summary>
        /// The seam window defaults to 0.5 seconds, and the obstacle vertical gap defaults to 3.0.
        /// </summary>
        public FixedSetting<float> PostActionSeamWindowSeconds;
        public FixedSetting<float> NavigationObstacleMaxVerticalGap;
        public FixedSetting<bool>  TeleporterRevealEnabled;
        /// <summary>
        /// The ship siege fallback is on by default, with a 3.5-meter prowl radius and 3.5 seconds
        /// between pounds.
        /// </summary>
        public FixedSetting<bool>  ShipSiegeFallbackEnabled;
        public FixedSetting<float> ShipSiegeProwlRadiusMeters;
        public FixedSetting<float> ShipSiegePoundIntervalSeconds;

        // --- Stagger (poise bar) and knockdown ---
        public ConfigEntry<float>  StaggerBarMax;
        /// <summary>
        /// Worked example from the bound descriptions: at a bar of 100 and 5 points per force, a
        /// force-5 hit drains 25, so four such hits empty a full bar.
        /// </summary>
        public ConfigEntry<float>  StaggerBarDamagePerForce;
        /// <summary>
        /// The fixed damage minimum and maximum default to 4.0 and 25.0. The maximum equals the 25
        /// the description gives for a force-5 hit at the default rate.
        /// </summary>
        public FixedSetting<float> StaggerBarDamageMin;
        public FixedSetting<float> StaggerBarDamageMax;
        /// <summary>
        /// At the defaults, 50 percent of a 100-point bar puts the stagger tier at 50 points or
        /// fewer.
        /// </summary>
        public ConfigEntry<float>  StaggerBarStunThresholdPercent;
        /// <summary>
        /// Regeneration defaults to a 4.0-second delay and 5.0 per second, and a stun device costs
        /// 30.0.
        /// </summary>
        public FixedSetting<float> StaggerBarRegenDelaySeconds;
        public FixedSetting<float> StaggerBarRegenPerSecond;
        public FixedSetting<float> StaggerBarStunDeviceCost;
        /// <summary>
        /// The stagger cooldown defaults to 1.6 seconds. Procedural flinch is on by default at an
        /// intensity scale of 1.0.
        /// </summary>
        public FixedSetting<float> StaggerCooldownSeconds;
        public FixedSetting<bool>  ProceduralFlinchEnabled;
        public FixedSetting<float> ProceduralFlinchIntensityScale;
        /// <summary>
        /// The knockdown timing defaults are an impact slowdown of 0.65 starting at fraction 0.5, a
        /// down-pose fraction of 0.6 and a get-up slowdown of 0.55.
        /// </summary>
        public FixedSetting<float> StaggerKnockdownImpactSlowdown;
        public FixedSetting<float> StaggerKnockdownSlowdownStartFraction;
        public FixedSetting<float> KnockdownDownPoseFraction;
        public FixedSetting<float> KnockdownGetUpSlowdown;
        /// <summary>
        /// This is a bound ConfigEntry limited to 0 to 120, unlike the fixed knockdown values
        /// around it.
        /// </summary>
        public ConfigEntry<float>  KnockdownImmunitySeconds;
        /// <summary>
        /// The hold defaults are an animator speed of 0.06 and a maximum creep fraction of 0.12.
        /// Root pinning is on.
        /// </summary>
        public FixedSetting<float> KnockdownHoldAnimatorSpeed;
        public FixedSetting<float> KnockdownHoldMaxCreepFraction;
        public FixedSetting<bool>  KnockdownRootPin;
        /// <summary>
        /// This is an int with a default of 5. The stagger movement lock defaults to on.
        /// </summary>
        public FixedSetting<int>   SpikeTrapHitForce;
        public FixedSetting<bool>  StaggerMovementLock;
        /// <summary>
        /// The range defaults are 2.25 for a basic attack, 2.75 for a finisher, 8.0 for a
        /// non-target interrupt and 3.25 for a nearby multi-attack. The attack cooldown is 2.0
        /// seconds.
        /// </summary>
        public FixedSetting<float> BasicAttackRange;
        public FixedSetting<float> FinisherAttackRange;
        public FixedSetting<float> AttackCooldown;
        public FixedSetting<float> NonTargetInterruptRange;
        public FixedSetting<float> MultiAttackNearbyRange;
        /// <summary>
        /// Bound as a bool with a plain string description, so it has no value range.
        /// </summary>
        public ConfigEntry<bool>   ChainsawFinisherUsesBloodFX;
        /// <summary>
        /// The victim offsets default to (0, 0, 1.15) with a 180-degree yaw offset. Pair alignment
        /// is on, with a separation of 1.25.
        /// </summary>
        public FixedSetting<float> ChainsawFinisherVictimOffsetX;
        public FixedSetting<float> ChainsawFinisherVictimOffsetY;
        public FixedSetting<float> ChainsawFinisherVictimOffsetZ;
        public FixedSetting<float> ChainsawFinisherVictimYawOffset;
        public FixedSetting<bool>  ChainsawFinisherPairAlignment;
        public FixedSetting<float> ChainsawFinisherPairSeparation;
        /// <summary>
        /// Saw stall cycling is on by default, with a 1.5-second recovery grace.
        /// </summary>
        public FixedSetting<bool>  ChainsawSawStallCycle;
        public FixedSetting<float> SawStallRecoveryGraceSeconds;
        /// <summary>
        /// Active chatter defaults to a 13.5-second interval and idle chatter to 27.5 seconds,
        /// about twice as long.
        /// </summary>
        public FixedSetting<float> SearchChatterActiveIntervalSeconds;
        public FixedSetting<float> SearchChatterIdleIntervalSeconds;
        public FixedSetting<bool>  ChainsawSwingAudioModulation;
        /// <summary>
        /// Limited to 0.3 to 1.0, so the loop cannot be set below 0.3 from the file. The default is
        /// 0.65.
        /// </summary>
        public ConfigEntry<float>  ChainsawLoopBaseVolume;
        /// <summary>
        /// The near-field layer defaults to on, with a 7.0 maximum distance and a volume of 0.6.
        /// </summary>
        public FixedSetting<bool>  ChainsawNearFieldLayer;
        public FixedSetting<float> ChainsawNearFieldMaxDistance;
        public FixedSetting<float> ChainsawNearFieldVolume;
        /// <summary>
        /// The contact maximum distance defaults to 30.0. The blade emitter and the speech-duck
        /// override are both on.
        /// </summary>
        public FixedSetting<float> ChainsawContactMaxDistance;
        public FixedSetting<bool>  ChainsawContactBladeEmitter;
        public FixedSetting<bool>  ChainsawContactOverridesSpeechDuck;
        /// <summary>
        /// Blade proximity modulation is on by default, with a near gain of 0.45.
        /// </summary>
        public FixedSetting<bool>  ChainsawBladeProximityModulation;
        public FixedSetting<float> ChainsawBladeProximityNearGain;
        public FixedSetting<bool>  ChainsawLayeredEngineLoop;
        /// <summary>
        /// The whoosh volume defaults to 0.7. The finisher gore volume defaults to 1.8, which is
        /// above 1.0.
        /// </summary>
        public FixedSetting<bool>  ChainsawSwingWhoosh;
        public FixedSetting<float> ChainsawSwingWhooshVolume;
        public FixedSetting<bool>  ChainsawFinisherCuttingAudio;
        public FixedSetting<float> ChainsawFinisherGoreVolume;
        public FixedSetting<bool>  ChainsawTauntLoopOscillation;
        /// <summary>
        /// The stomp footsteps scale defaults to 1.35.
        /// </summary>
        public FixedSetting<bool>  BundyTauntStompFootsteps;
        public FixedSetting<float> BundyTauntStompVolumeScale;
        public FixedSetting<bool>  ChainsawAttackRevOneShot;
        /// <summary>
        /// Voice volume is limited to 0 to 1. Its bound description, like the vanilla-friendly one,
        /// does not say host only, unlike the movement and stagger entries.
        /// </summary>
        public ConfigEntry<float>  BundyVoiceVolume;
        public ConfigEntry<bool>   VanillaFriendlyStranger;
        /// <summary>
        /// The voice anchor height defaults to 1.7, and the heavy gait footstep noise scale
        /// defaults to 1.75.
        /// </summary>
        public FixedSetting<float> BundyVoiceAnchorHeight;
        public FixedSetting<float> BundyHeavyGaitFootstepNoiseScale;
        /// <summary>
        /// The blood layer is on by default, at volume 0.45 with a 0.06-second gap.
        /// </summary>
        public FixedSetting<bool>  BundyBloodLayer;
        public FixedSetting<float> BundyBloodLayerVolume;
        public FixedSetting<float> BundyBloodLayerGapSeconds;
        public FixedSetting<bool>  BundyDistanceAirAbsorption;
        public FixedSetting<bool>  BundyAudioRangeExtension;
        /// <summary>
        /// The loop reaches 60.0 by default and 85.0 when escalated. Voice reaches 40.0.
        /// </summary>
        public FixedSetting<float> ChainsawLoopMaxDistance;
        public FixedSetting<float> ChainsawLoopEscalatedMaxDistance;
        public FixedSetting<float> BundyVoiceMaxDistance;
        /// <summary>
        /// The outdoor voice range scale defaults to 1.4 and the outdoor volume scale to 1.3.
        /// </summary>
        public FixedSetting<float> BundyVoiceOutdoorRangeScale;
        public FixedSetting<float> BundyVoiceOutdoorVolumeScale;
        /// <summary>
        /// The occluded cutoff defaults to 2600.0.
        /// </summary>
        public FixedSetting<float> BundyVoiceOccludedCutoff;
        public FixedSetting<bool>  BundyVoiceDistanceReverb;
        public FixedSetting<bool>  BundyVoiceDistanceSpread;

        // --- Feet, finisher presentation, diagnostics ---
        public FixedSetting<bool>  ChainsawFootGroundingEnabled;
        /// <summary>
        /// Foot IK defaults to on, with a maximum lift of 0.45 and slope alignment on.
        /// </summary>
        public FixedSetting<bool>  ChainsawFootIKEnabled;
        public FixedSetting<float> ChainsawFootIKMaxLift;
        public FixedSetting<bool>  ChainsawFootIKSlopeAlign;
        /// <summary>
        /// This is an int mode with a default of 0.
        /// </summary>
        public FixedSetting<int>   ChainsawFinisherPresentationMode;
        public FixedSetting<float> ChainsawFinisherVictimProxyScale;
        /// <summary>
        /// Both experimental switches default to true.
        /// </summary>
        public FixedSetting<bool>  ExperimentalChainsawRealPlayerFinishers;
        public FixedSetting<bool>  ExperimentalChainsawIdentityOverlays;
        /// <summary>
        /// The carry anchor offsets default to (0, 0.32, 0.38).
        /// </summary>
        public FixedSetting<float> PressUpThrowCarryAnchorOffsetX;
        public FixedSetting<float> PressUpThrowCarryAnchorOffsetY;
        public FixedSetting<float> PressUpThrowCarryAnchorOffsetZ;
        /// <summary>
        /// Timing is off by default. When enabled, it uses a 10-second report interval and a
        /// 2-millisecond slow-call threshold.
        /// </summary>
        public FixedSetting<bool>  RuntimePerformanceTiming;
        public FixedSetting<float> RuntimePerformanceReportSeconds;
        public FixedSetting<float> RuntimePerformanceSlowCallMilliseconds;

        /// <summary>
        /// This counter is raised by the two event handlers at the end of the constructor. Nothing
        /// else in the class writes it.
        /// </summary>
        private int _version;

        /// <summary>
        /// Callers should treat only a change in this value as meaningful. They can store the value
        /// they last saw and rebuild derived state when it differs, because the number itself
        /// carries no information.
        /// </summary>
        internal int Version => _version;

        /// <summary>
        /// The constructor does not check cfg for null. A null ConfigFile fails with a
        /// NullReferenceException at the first Bind call, after the fixed settings are already
        /// assigned.
        /// </summary>
        public BundyConfig(ConfigFile cfg)
        {
            // The fixed settings are assigned in groups that do not follow the declaration order.
            // For example, the hair tint is set after head aim, and attack ranges are set in the
            // stagger block.
            DebugLogs = FixedSetting.Of(false);
            LogVerbosity = FixedSetting.Of(1);
            LogPerception = FixedSetting.Of(false);
            LogMovement = FixedSetting.Of(false);
            LogCombat = FixedSetting.Of(false);
            LogAnim = FixedSetting.Of(false);
            LogAudio = FixedSetting.Of(false);
            LogSiege = FixedSetting.Of(false);

            ChainsawPinAccuRigHipTranslation = FixedSetting.Of(true);
            ChainsawDisableGenericGripSolver = FixedSetting.Of(false);
            ChainsawBodySkinTintR = FixedSetting.Of(1.0f);
            ChainsawBodySkinTintG = FixedSetting.Of(1.0f);
            ChainsawBodySkinTintB = FixedSetting.Of(1.0f);
            ChainsawArmElbowsOutDegrees = FixedSetting.Of(8.0f);
            ChainsawLockLocomotionDirection = FixedSetting.Of(false);
            ChainsawVelocityGatedIdleDemotion = FixedSetting.Of(true);
            ChainsawHeadAimEnabled = FixedSetting.Of(true);
            ChainsawHeadAimYawClampDegrees = FixedSetting.Of(60.0f);
            ChainsawHeadAimPitchClampDegrees = FixedSetting.Of(25.0f);
            ChainsawHeadAimSmoothingSeconds = FixedSetting.Of(0.2f);
            ChainsawHairTintR = FixedSetting.Of(0.7f);
            ChainsawHairTintG = FixedSetting.Of(0.85f);
            ChainsawHairTintB = FixedSetting.Of(1.0f);
            // This uses the Bind overload that takes a string description, so walk speed has no
            // AcceptableValueRange. Any float in the file is accepted.
            ChainsawWalkSpeed = cfg.Bind("The Stranger", "Walk Speed", 1.7f,
                "Host only. The Stranger's walking speed. The walk animation is authored for the default; " +
                "large changes make his feet slide.");
            // This entry has no file-level range either. Per its description, the floor of 4.25 is
            // applied elsewhere at runtime, not by the config entry.
            ChainsawRunSpeed = cfg.Bind("The Stranger", "Run Speed", 4.25f,
                "Host only. The Stranger's pursuit run speed. Values below 4.25 are raised at runtime.");
            // The range's lower bound of 4.25 equals the runtime floor and default for run speed.
            // That keeps a configured sprint from falling below the run floor.
            ChainsawSprintSpeed = cfg.Bind("The Stranger", "Sprint Speed", 7.65f,
                new ConfigDescription(
                    "Host only. Ground speed during the overhead chainsaw sprint. The sprint " +
                    "animation is authored for exactly 7.65; changing it slides his feet in " +
                    "proportion to the difference.",
                    new AcceptableValueRange<float>(4.25f, 12.0f)));
            ChainsawSprintMinDistance = FixedSetting.Of(18.0f);
            ChainsawSprintNoContactSeconds = FixedSetting.Of(25.0f);
            // Limited to 0 to 1, so the value is always a usable probability.
            ChainsawSprintChance = cfg.Bind("The Stranger", "Sprint Chance", 0.35f,
                new ConfigDescription(
                    "Host only. Chance the no-contact sprint fires on each re-check. 1 = always, " +
                    "0 = never (the after-knockdown sprint still fires).",
                    new AcceptableValueRange<float>(0.0f, 1.0f)));
            ChainsawSprintRollIntervalSeconds = FixedSetting.Of(8.0f);
            ChainsawSprintCooldownSeconds = FixedSetting.Of(20.0f);
            ChainsawSprintMaxSeconds = FixedSetting.Of(12.0f);
            ChainsawSprintAfterKnockdownTaunt = FixedSetting.Of(true);
            ChainsawSprintIntroSpeedRamp = FixedSetting.Of(true);
            ChainsawForceSprint = FixedSetting.Of(false);
            ChainsawVisualYawCorrection = FixedSetting.Of(0.0f);
            ChainsawRunVisualYawCorrection = FixedSetting.Of(0.0f);
            ChainsawRunVisualRollCorrection = FixedSetting.Of(0.0f);
            ChainsawRumbleEnabled = FixedSetting.Of(true);
            ChainsawRumbleFrequencyHz = FixedSetting.Of(11.0f);
            ChainsawRumbleAmplitudeDegrees = FixedSetting.Of(0.7f);
            ChainsawRumbleRevGain = FixedSetting.Of(1.6f);
            RunThreshold = FixedSetting.Of(5.0f);
            StopDistance = FixedSetting.Of(1.75f);

            StrangerPingIntervalSeconds = FixedSetting.Of(7.0f);
            PingPositionNoiseMeters = FixedSetting.Of(12.0f);
            SearchWindowSeconds = FixedSetting.Of(25.0f);
            HearingRadiusMeters = FixedSetting.Of(14.0f);
            SightMemoryGraceSeconds = FixedSetting.Of(2.5f);
            StrangerSightProximityMeters = FixedSetting.Of(3.5f);
            PursuitMemorySeconds = FixedSetting.Of(9.0f);
            HuntDwellEnabled = FixedSetting.Of(true);
            NoiseContactHuntDwellSeconds = FixedSetting.Of(8.0f);
            WorldNoiseBusEnabled = FixedSetting.Of(true);
            WorldNoiseRadiusScale = FixedSetting.Of(1.0f);
            WorldNoiseLiveConfidenceThreshold = FixedSetting.Of(0.9f);
            WorldNoisePositionNoiseMeters = FixedSetting.Of(8.0f);
            WorldNoiseAttributionRadiusMeters = FixedSetting.Of(4.0f);
            WorldNoiseEventCooldownSeconds = FixedSetting.Of(3.0f);
            CrossBoundaryPathSuppressionEnabled = FixedSetting.Of(true);
            CrossingRouteCacheSeconds = FixedSetting.Of(5.0f);
            LongRangeAsyncReachabilityEnabled = FixedSetting.Of(true);
            SmartBoundaryLinkGateEnabled = FixedSetting.Of(true);
            DropDownFollowForceTrigger = FixedSetting.Of(false);
            DropDownFollowDetourRatio = FixedSetting.Of(1.25f);
            DropDownFollowMinDetourMeters = FixedSetting.Of(6.0f);
            DropDownFollowMinDropMeters = FixedSetting.Of(2.0f);
            DropDownFollowMaxHeightMeters = FixedSetting.Of(12.0f);
            DropDownFollowMinIntervalSeconds = FixedSetting.Of(3.0f);
            DropDownFollowGravity = FixedSetting.Of(22.0f);
            DropDownFollowLaunchUpSpeed = FixedSetting.Of(1.5f);
            DropDownFollowMaxHorizontalSpeed = FixedSetting.Of(9.0f);
            DropDownFollowMaxTraversalSeconds = FixedSetting.Of(3.5f);
            ExitLurkEnabled = FixedSetting.Of(true);
            ExitLurkMaxPathMeters = FixedSetting.Of(60.0f);
            ExitLurkMaxTargetDistanceMeters = FixedSetting.Of(40.0f);
            ExitLurkAbandonDistanceFactor = FixedSetting.Of(1.5f);
            ExitLurkRaceMargin = FixedSetting.Of(1.35f);
            ExitLurkCommitSeconds = FixedSetting.Of(20.0f);
            ExitLurkCooldownSeconds = FixedSetting.Of(45.0f);
            SearchRoamPointCount = FixedSetting.Of(3);
            SearchRoamRadiusMeters = FixedSetting.Of(10.0f);
            StrangerEscalationStartSeconds = FixedSetting.Of(120.0f);
            StrangerEscalationDurationSeconds = FixedSetting.Of(300.0f);
            EscalatedStrangerPingIntervalSeconds = FixedSetting.Of(3.5f);
            EscalatedPingPositionNoiseMeters = FixedSetting.Of(4.0f);
            FarSprintEnabled = FixedSetting.Of(true);
            FarSprintMinDistanceMeters = FixedSetting.Of(60.0f);
            PostActionSeamWindowSeconds = FixedSetting.Of(0.5f);
            NavigationObstacleMaxVerticalGap = FixedSetting.Of(3.0f);

            TeleporterRevealEnabled = FixedSetting.Of(true);
            ShipSiegeFallbackEnabled = FixedSetting.Of(true);
            ShipSiegeProwlRadiusMeters = FixedSetting.Of(3.5f);
            ShipSiegePoundIntervalSeconds = FixedSetting.Of(3.5f);
            BasicAttackRange = FixedSetting.Of(2.25f);

            // Limited to 10 to 1000. Every bound key shares the section "The Stranger", so the key
            // names must stay distinct for each entry to have its own value in the file.
            StaggerBarMax = cfg.Bind("The Stranger", "Stagger Bar Max", 100.0f,
                new ConfigDescription(
                    "Host only. Size of The Stranger's internal stagger (poise) bar. Every point has to be " +
                    "shot off before he can be knocked down, and it refills between fights.",
                    new AcceptableValueRange<float>(10.0f, 1000.0f)));
            // Limited to 0.1 to 100. At the extremes, a force-5 hit drains 0.5 or 500 points,
            // going by the force-times-rate rule in the description.
            StaggerBarDamagePerForce = cfg.Bind("The Stranger", "Stagger Damage Per Force", 5.0f,
                new ConfigDescription(
                    "Host only. Stagger-bar points drained per point of weapon hit force. At the default 5, a " +
                    "shovel (force 1) costs 5 and a point-blank shotgun (force 5) costs 25.",
                    new AcceptableValueRange<float>(0.1f, 100.0f)));
            StaggerBarDamageMin = FixedSetting.Of(4.0f);
            StaggerBarDamageMax = FixedSetting.Of(25.0f);
            // Limited to 0 to 100. At 0, the small stagger tier applies only at an empty bar. At
            // 100, it applies to any hit from a full bar.
            StaggerBarStunThresholdPercent = cfg.Bind("The Stranger", "Stagger Stun Threshold Percent", 50.0f,
                new ConfigDescription(
                    "Host only. At or below this percentage of Stagger Bar Max, a hit also plays a small stagger " +
                    "on top of the flinch. Above it, hits only flinch.",
                    new AcceptableValueRange<float>(0.0f, 100.0f)));
            StaggerBarRegenDelaySeconds = FixedSetting.Of(4.0f);
            StaggerBarRegenPerSecond = FixedSetting.Of(5.0f);
            StaggerBarStunDeviceCost = FixedSetting.Of(30.0f);
            StaggerCooldownSeconds = FixedSetting.Of(1.6f);
            ProceduralFlinchEnabled = FixedSetting.Of(true);
            ProceduralFlinchIntensityScale = FixedSetting.Of(1.0f);
            StaggerKnockdownImpactSlowdown = FixedSetting.Of(0.65f);
            StaggerKnockdownSlowdownStartFraction = FixedSetting.Of(0.5f);
            KnockdownDownPoseFraction = FixedSetting.Of(0.6f);
            KnockdownGetUpSlowdown = FixedSetting.Of(0.55f);
            // The lower bound of 0 keeps the disabling value reachable through the file.
            KnockdownImmunitySeconds = cfg.Bind("The Stranger", "Knockdown Immunity Seconds", 30.0f,
                new ConfigDescription(
                    "Host only. After recovering from a knockdown The Stranger cannot be knocked down again " +
                    "for this many seconds; knockdown-tier damage during the window plays a small stagger " +
                    "instead. 0 disables the immunity.",
                    new AcceptableValueRange<float>(0.0f, 120.0f)));
            KnockdownHoldAnimatorSpeed = FixedSetting.Of(0.06f);
            KnockdownHoldMaxCreepFraction = FixedSetting.Of(0.12f);
            KnockdownRootPin = FixedSetting.Of(true);
            SpikeTrapHitForce = FixedSetting.Of(5);
            StaggerMovementLock = FixedSetting.Of(true);

            ChainsawAttackStartRange = FixedSetting.Of(5.0f);
            ChainsawLungeSpeed = FixedSetting.Of(11.0f);
            ChainsawLungeFacingMaxSpeed = FixedSetting.Of(0.0f);
            ChainsawLungeBladeStandoff = FixedSetting.Of(0.0f);
            ChainsawLungeCommitFraction = FixedSetting.Of(0.85f);
            ChainsawLungeWindupHoldSeconds = FixedSetting.Of(0.3f);
            ChainsawChainAttackBlendSeconds = FixedSetting.Of(0.3f);
            ChainsawChainAttackEntryOffsetFraction = FixedSetting.Of(0.15f);
            ChainsawChainAttackHandoffFraction = FixedSetting.Of(0.7f);
            // Combat-maneuver animation guard config
            CombatManeuverAttackGuard = FixedSetting.Of(true);
            CombatManeuverAttackDwellSeconds = FixedSetting.Of(0.45f);
            CombatManeuverMinWindowSeconds = FixedSetting.Of(0.55f);
            CombatManeuverArcStepDegrees = FixedSetting.Of(65.0f);
            CombatManeuverArrivalHoldSeconds = FixedSetting.Of(0.35f);
            // Chainsaw attack exit
            ChainsawAttackVisualExitBlendSeconds = FixedSetting.Of(0.04f);
            FinisherAttackRange = FixedSetting.Of(2.75f);
            AttackCooldown = FixedSetting.Of(2.0f);
            NonTargetInterruptRange = FixedSetting.Of(8.0f);
            MultiAttackNearbyRange = FixedSetting.Of(3.25f);
            // Another string-description Bind, so the bool has no range.
            ChainsawFinisherUsesBloodFX = cfg.Bind("The Stranger", "Finisher Uses BloodFX", true,
                "Routes the chainsaw finisher's gore through BloodVFX (HDRP decals and authored particles) " +
                "when that mod is installed. Turn off to use the legacy particle spray.");
            ChainsawFinisherVictimOffsetX = FixedSetting.Of(0.0f);
            ChainsawFinisherVictimOffsetY = FixedSetting.Of(0.0f);
            ChainsawFinisherVictimOffsetZ = FixedSetting.Of(1.15f);
            ChainsawFinisherVictimYawOffset = FixedSetting.Of(180.0f);
            ChainsawFinisherPairAlignment = FixedSetting.Of(true);
            ChainsawFinisherPairSeparation = FixedSetting.Of(1.25f);
            ChainsawSawStallCycle = FixedSetting.Of(true);
            SawStallRecoveryGraceSeconds = FixedSetting.Of(1.5f);
            SearchChatterActiveIntervalSeconds = FixedSetting.Of(13.5f);
            SearchChatterIdleIntervalSeconds = FixedSetting.Of(27.5f);
            ChainsawSwingAudioModulation = FixedSetting.Of(true);
            // Using a ConfigDescription here is what attaches the 0.3 to 1.0 range. A plain string
            // description would leave the value unlimited.
            ChainsawLoopBaseVolume = cfg.Bind("The Stranger", "Chainsaw Volume", 0.65f,
                new ConfigDescription(
                    "Base playback volume for the chainsaw engine loop. The resting loop sits at this level and " +
                    "swings/contact swell above it toward 1.0.",
                    new AcceptableValueRange<float>(0.3f, 1.0f)));
            ChainsawNearFieldLayer = FixedSetting.Of(true);
            ChainsawNearFieldMaxDistance = FixedSetting.Of(7.0f);
            ChainsawNearFieldVolume = FixedSetting.Of(0.6f);
            ChainsawContactBladeEmitter = FixedSetting.Of(true);
            ChainsawContactMaxDistance = FixedSetting.Of(30.0f);
            ChainsawContactOverridesSpeechDuck = FixedSetting.Of(true);
            ChainsawBladeProximityModulation = FixedSetting.Of(true);
            ChainsawBladeProximityNearGain = FixedSetting.Of(0.45f);
            ChainsawLayeredEngineLoop = FixedSetting.Of(true);
            ChainsawSwingWhoosh = FixedSetting.Of(true);
            ChainsawSwingWhooshVolume = FixedSetting.Of(0.7f);
            ChainsawFinisherCuttingAudio = FixedSetting.Of(true);
            ChainsawFinisherGoreVolume = FixedSetting.Of(1.8f);
            ChainsawTauntLoopOscillation = FixedSetting.Of(true);
            BundyTauntStompFootsteps = FixedSetting.Of(true);
            BundyTauntStompVolumeScale = FixedSetting.Of(1.35f);
            ChainsawAttackRevOneShot = FixedSetting.Of(true);
            // Limited to 0 to 1.
            BundyVoiceVolume = cfg.Bind("The Stranger", "Voice Volume", 0.75f,
                new ConfigDescription("Playback volume for The Stranger's voicelines.", new AcceptableValueRange<float>(0f, 1f)));
            // Defaults to true, so the muted, alternate presentation is what a fresh config file
            // gets.
            VanillaFriendlyStranger = cfg.Bind("The Stranger", "Vanilla-Friendly Stranger", true,
                "Vanilla-friendly presentation: The Stranger never speaks (every voiceline is muted on this " +
                "client) and uses the withered employee suit and damaged mask. If the body cannot be fitted to him, " +
                "he wears the existing sack instead. Chainsaw, footstep and hit audio are unchanged. Turn off for " +
                "the original voiced appearance. Applies per player; takes effect on the next spawn.");
            BundyVoiceAnchorHeight = FixedSetting.Of(1.7f);
            BundyHeavyGaitFootstepNoiseScale = FixedSetting.Of(1.75f);
            BundyBloodLayer = FixedSetting.Of(true);
            BundyBloodLayerVolume = FixedSetting.Of(0.45f);
            BundyBloodLayerGapSeconds = FixedSetting.Of(0.06f);
            BundyDistanceAirAbsorption = FixedSetting.Of(true);
            BundyAudioRangeExtension = FixedSetting.Of(true);
            ChainsawLoopMaxDistance = FixedSetting.Of(60.0f);
            ChainsawLoopEscalatedMaxDistance = FixedSetting.Of(85.0f);
            BundyVoiceMaxDistance = FixedSetting.Of(40.0f);
            BundyVoiceOutdoorRangeScale = FixedSetting.Of(1.4f);
            BundyVoiceOccludedCutoff = FixedSetting.Of(2600.0f);
            BundyVoiceOutdoorVolumeScale = FixedSetting.Of(1.3f);
            BundyVoiceDistanceReverb = FixedSetting.Of(true);
            BundyVoiceDistanceSpread = FixedSetting.Of(true);

            ChainsawFootGroundingEnabled = FixedSetting.Of(true);
            ChainsawFootIKEnabled = FixedSetting.Of(true);
            ChainsawFootIKMaxLift = FixedSetting.Of(0.45f);
            ChainsawFootIKSlopeAlign = FixedSetting.Of(true);
            // 0 is the cloned-player presentation; the victim proxy keeps its authored 1.75 scale.
            ChainsawFinisherPresentationMode = FixedSetting.Of(0);
            ChainsawFinisherVictimProxyScale = FixedSetting.Of(1.75f);
            ExperimentalChainsawRealPlayerFinishers = FixedSetting.Of(true);
            ExperimentalChainsawIdentityOverlays = FixedSetting.Of(true);
            PressUpThrowCarryAnchorOffsetX = FixedSetting.Of(0f);
            PressUpThrowCarryAnchorOffsetY = FixedSetting.Of(0.32f);
            PressUpThrowCarryAnchorOffsetZ = FixedSetting.Of(0.38f);
            RuntimePerformanceTiming = FixedSetting.Of(false);
            RuntimePerformanceReportSeconds = FixedSetting.Of(10f);
            RuntimePerformanceSlowCallMilliseconds = FixedSetting.Of(2f);

            // SettingChanged fires for any entry in the whole ConfigFile, not only the entries
            // bound here. The counter can therefore move on unrelated edits, which costs only an
            // unneeded rebuild.
            cfg.SettingChanged += (_, __) => _version++;
            // A reload from disk can replace several values at once, so it also bumps the counter.
            // Neither handler is removed, so the ConfigFile keeps this object reachable for as
            // long as it lives.
            cfg.ConfigReloaded += (_, __) => _version++;
        }
    }
}
