/*
 * Plays the visuals of a trap kill on each shocked body. Each body gets a slot that shrinks it
 * along a shared timeline, strobes its materials, and redraws jittered line-renderer arcs from the
 * trap's beam origins to points on it. The slot also moves an impact light and particle bursts to
 * where the arcs land, and grows an ash pile on the floor beneath. Play measures the body, takes
 * pooled arc and impact views, and enables the component; Update then advances every active slot
 * until its run ends, when FinishSlot collapses the body and Recycle returns the pooled parts. The
 * art comes from one prefab kit, cached statically per source object; without it the timeline and
 * the body's shrinking still run but nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.PestControl;

/// <summary>
/// The zap the trap delivers: an arc, a strobe and an ash pile.
/// </summary>
internal sealed class PestControlZapEffects : MonoBehaviour
{
    // An arc is this many points flat: the two ends, then mid points pushed sideways so it
    // reads as lightning rather than a laser.
    private const int ArcPoints = 9;
    /// <summary>
    /// Peak sideways push of an arc's middle. The sine bow in DrawArcs scales it to zero at both
    /// ends, so the centre point (u = 0.5) can move up to 0.14 m along each side axis.
    /// </summary>
    private const float ArcJitterMeters = 0.14f;

    // Each end lands somewhere on the body rather than at its centre, so the fresh arcs
    // redrawn on every jitter tick spread over it instead of stacking on one line.
    private const float ArcEndSpread = 0.6f;

    // While the body is surging, the arcs blaze.
    private const float SurgeGlowBoost = 2.2f;

    // The impact light's boost while the body is surging.
    private const float GlowSurgeBoost = 2.5f;

    // Used only when no renderer is live to measure, so the ends still finish on the body
    // rather than at its feet.
    private const float FallbackCentreHeight = 0.8f;
    /// <summary>
    /// With no renderer measured, the size also falls back to a 0.8 m cube built from
    /// FallbackCentreHeight.
    /// </summary>
    private const float FallbackBodyRadius = 0.4f;

    // Bounds that no measurement leaves: below this an arc vanishes into the body;
    // above it the arcs stretch back to the emitters.
    private const float MinBodyRadius = 0.15f;
    private const float MaxBodyRadius = 1.2f;
    /// <summary>
    /// Floor on the shrinking emit radius in UpdateSlot, so the ends keep some spread near the end
    /// of the scale-out. For example, radius 0.5 at scale 0.05 gives 0.025, which is lifted to
    /// 0.05.
    /// </summary>
    private const float MinEmitRadius = 0.05f;

    // How often the arcs are redrawn.
    private const float JitterRedrawSeconds = 0.05f;

    // The body's scale once the zap has run out.
    private const float CollapsedScale = 0.001f;

    // Impact action per jitter tick, and the extra owed on the tick a surge lands.
    private const int CracklePerTick = 1;
    private const int CracklePerSurge = 3;
    private const int SparksPerTick = 1;
    /// <summary>
    /// On a tick that is also a surge onset the amounts add: 1 + 3 = 4 crackle and 1 + 6 = 7 sparks
    /// at each arc end.
    /// </summary>
    private const int SparksPerSurge = 6;

    // Particles the pile throws out when it appears.
    private const int PuffCount = 10;
    /// <summary>
    /// Ember count of the burst in ShowPile; after that, DrivePile adds one ember per jitter tick.
    /// </summary>
    private const int EmberBurst = 14;

    // Never a zero-sized pile or a zero box; the fall still reaches the floor.
    private const float MinPileGrowth = 0.02f;
    /// <summary>
    /// Each axis of the ash fall's shape box is floored at this size, and its horizontal side is
    /// capped by MaxAshFallSide.
    /// </summary>
    private const float MinAshFallBox = 0.2f;
    private const float MaxAshFallSide = 2f;
    /// <summary>
    /// Guards the division that turns the pile diameter into the mound's local scale.
    /// </summary>
    private const float MinLossyScale = 0.0001f;
    /// <summary>
    /// A kit mound narrower than this is treated as 1 m wide.
    /// </summary>
    private const float MinPileMeshDiameter = 0.01f;

    // The pile's spread: a random yaw, and the puff and ember radii against its diameter.
    private const float PileYawRange = 180f;
    /// <summary>
    /// ShowPile maps Hash + 1 (0 to 2) onto 0 to 360 degrees of yaw, and the value depends only on
    /// the body's instance id.
    /// </summary>
    private const float PuffRadiusOfDiameter = 0.35f;
    /// <summary>
    /// For a 1 m pile, the puff spreads over a 0.35 m radius and the embers over 0.3 m.
    /// </summary>
    private const float EmberRadiusOfDiameter = 0.3f;

    // Below this the bodies report no useful footprint and the renderer bounds are used.
    private const float MinContactFootprint = 0.05f;

    // How far below the body's lowest point the floor probe still reaches.
    private const float FloorProbeExtraMeters = 1.5f;

    // The pile must clear the deck's top or it sinks into it.
    private const float DeckTopMeters = 0.015f;

    /// <summary>
    /// The eight corners of a collider box, picked by the low three bits of the corner index in
    /// TryContactSize.
    /// </summary>
    private const int Corners = 8;
    /// <summary>
    /// Squared distance, so the origins must lie within about 1 mm of the corners to count as
    /// matching.
    /// </summary>
    private const float ZapOriginEpsilon = 1e-06f;

    /// <summary>
    /// Leading tag of every log line written here.
    /// </summary>
    private const string LogPrefix = "[MoonContracts.PestControl]";

    // The arc material's emissive map is a sheet of frames stacked vertically; its tiling
    // gives the frame count.
    private const string KitName = "PestControlZapKit";
    /// <summary>
    /// TryResolveKit reads the y of this map's texture scale to count the frames.
    /// </summary>
    private const string EmissiveMapName = "_EmissiveColorMap";
    /// <summary>
    /// Written per arc as (scale x, scale y, offset x, offset y), picking one band of the sheet.
    /// </summary>
    private static readonly int EmissiveMapStId = Shader.PropertyToID("_EmissiveColorMap_ST");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

    /// <summary>
    /// Child names the kit prefab must carry; TryResolveKit reports the first group in which one is
    /// missing.
    /// </summary>
    private const string ArcName = "Arc";
    private const string ImpactName = "Impact";
    private const string AshPileName = "AshPile";
    private const string MoundName = "Mound";
    private const string AshPuffName = "AshPuff";
    private const string AshFallName = "AshFall";
    private const string EmbersName = "Embers";
    private const string FlashWhiteName = "FlashWhite";
    private const string FlashBlackName = "FlashBlack";
    private const string CrackleName = "Crackle";
    private const string SparksName = "Sparks";
    private const string GlowName = "Glow";
    /// <summary>
    /// Names given to the instantiated copies under this component.
    /// </summary>
    private const string ArcPoolName = "PestZapArc";
    private const string ImpactPoolName = "PestZapImpact";
    private const string AshPilePoolName = "PestZapAshPile";

    // Shared scratch: Update runs these on the main thread only, one arc drawn at a time.
    private static MaterialPropertyBlock _block;

    /// <summary>
    /// The kit resolved from _kitSource. It is rebuilt only when the loader hands out a different
    /// prefab reference.
    /// </summary>
    private static ZapKit _kit;
    private static GameObject _kitSource;
    /// <summary>
    /// Tells "not resolved yet" apart from "resolved to nothing", since the cached source may
    /// itself be null.
    /// </summary>
    private static bool _kitChecked;
    /// <summary>
    /// Static, so the missing-art warning is written at most once, even if the source changes
    /// later.
    /// </summary>
    private static bool _kitWarned;

    /// <summary>
    /// Slots being played. Recycle moves a slot from here to _spare, and Play takes spares back
    /// before allocating.
    /// </summary>
    private readonly List<ZapSlot> _active = new(2);
    private readonly List<ZapSlot> _spare = new(2);
    /// <summary>
    /// One pile per body instance id. A pile outlives its slot, so a re-zap of the same body reuses
    /// it through PileFor.
    /// </summary>
    private readonly List<AshPileView> _piles = new(4);
    /// <summary>
    /// Scratch lists, cleared before and after each use so they hold no references between calls.
    /// </summary>
    private readonly List<Renderer> _renderers = new(16);
    private readonly List<EnemyAICollisionDetect> _contacts = new(4);
    private readonly List<Collider> _contactColliders = new(4);
    /// <summary>
    /// The polyline of a single arc, overwritten for each beam.
    /// </summary>
    private readonly Vector3[] _points = new Vector3[ArcPoints];
    /// <summary>
    /// Filled by the preview with the beam origins; index n feeds beam n in DrawArcs.
    /// </summary>
    private readonly Vector3[] _origins = new Vector3[4];

    // The arc ends, kept so the impact goes where the arcs actually land.
    private readonly Vector3[] _ends = new Vector3[4];
    /// <summary>
    /// RaycastNonAlloc keeps at most eight hits and drops the rest.
    /// </summary>
    private readonly RaycastHit[] _floorHits = new RaycastHit[8];

    /// <summary>
    /// -2 means "not looked up yet"; NameToLayer itself returns -1 when the layer does not exist.
    /// </summary>
    private static int _mapRadarLayer = -2;

    private PestControlTrapPreview _preview;
    private PestControlZapPool<ArcView> _arcs;
    private PestControlZapPool<ImpactView> _impacts;
    /// <summary>
    /// Bumped once per Play, so every zap gets a different starting seed.
    /// </summary>
    private int _zapSerial;

    /// <summary>
    /// Must run before Play. It binds both pools to this component's create, show and hide methods
    /// and leaves the component disabled, so Update costs nothing until a zap plays.
    /// </summary>
    internal void Initialize(PestControlTrapPreview preview)
    {
        _preview = preview;
        _arcs = new PestControlZapPool<ArcView>(CreateArc, ShowArc, HideArc);
        _impacts = new PestControlZapPool<ImpactView>(CreateImpact, ShowImpact, HideImpact);
        enabled = false;
    }

    /// <summary>
    /// Starts one zap on <paramref name="body"/>. False, touching nothing, when the body is
    /// gone already.
    /// </summary>
    internal bool Play(Transform body, float durationSeconds, out Vector3 centre)
    {
        centre = Vector3.zero;
        // Also returns false when Initialize has not run yet.
        if (body == null || _arcs == null || _preview == null)
        {
            return false;
        }

        // A re-shock of the same body restarts the timeline from zero, never stacks a
        // second one over it.
        StopBody(body);

        // The kit may be null; the slot still runs its timeline and shrinks the body.
        ZapKit kit = ResolveKit();
        // A reused slot has every field below overwritten, but its Run and Flash objects are kept
        // across uses.
        var slot = _spare.Count > 0 ? TakeSpare() : new ZapSlot();
        // The world-space centre measured here is also handed back to the caller through the out
        // parameter.
        ResolveBodyBounds(body, out centre, out float roughRadius, out Vector3 bodySize, out float boundsMinY);

        slot.Kit = kit;
        slot.Body = body;
        slot.BodyId = body.GetInstanceID();
        slot.InitialScale = body.localScale;
        // Kept in body space, so UpdateSlot can follow the body as it moves and shrinks about its
        // pivot.
        slot.LocalCentre = body.InverseTransformPoint(centre);

        // The collision contacts, when there are any, give the footprint; the renderer
        // bounds stay as the last resort.
        slot.SizeFromContacts = TryContactSize(body, out Vector3 contactSize);
        slot.BodySize = slot.SizeFromContacts ? contactSize : bodySize;
        slot.BoundsMinY = boundsMinY;
        slot.Radius = roughRadius;
        slot.NextJitterAt = 0f;
        // The first zap starts at 7919 and the second at 15838. UpdateSlot adds one per redraw, so
        // two zaps rarely meet on the same seed at once.
        slot.JitterSeed = ++_zapSerial * 7919;
        // Resets the surge and ash bookkeeping, which count upward from zero against the timeline.
        slot.SurgesFired = 0;
        slot.AshEmitted = 0;

        var now = Time.time;
        // The run takes the beams from the arc pool and holds them until Run.End.
        slot.Run.Begin(_arcs, now, durationSeconds);

        if (kit != null)
        {
            // The impact is taken up front, so the arcs always have somewhere to land.
            slot.Impact = _impacts.Acquire();
            // The strobe gets the shared renderer scratch list and the radar layer, matching the
            // exclusion used in ResolveBodyBounds.
            slot.Flash.Begin(body, kit.FlashWhite, kit.FlashBlack, _renderers, MapRadarLayer());
            slot.Pile = PileFor(slot, kit);
        }

        // Logged before the first update, because LogZapStart reads slot.Body, which a failed
        // update would clear.
        LogZapStart(slot);

        _active.Add(slot);
        // The first frame is drawn at once, so arcs appear on the same frame as the shock.
        if (!UpdateSlot(slot, now))
        {
            // The body went within this same frame: recycle at once.
            Recycle(_active.Count - 1);
        }

        enabled = _active.Count > 0;
        // Still true when the slot was recycled at once; the caller gets its centre either way.
        return true;
    }

    /// <summary>
    /// Ends every zap at once, returns all pooled views, and forgets the piles.
    /// </summary>
    internal void StopAll()
    {
        // Walks backwards because Recycle removes the entry at the index.
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            Recycle(i);
        }

        // Drops the pooled children the recycle releases, so a released wave holds no
        // pointer back at a body it may have left.
        _arcs?.Clear();
        _impacts?.Clear();

        // The piles go with the level: a wave outliving it keeps renderers and particle
        // systems pointing at an interior that is being torn down.
        _piles.Clear();
        // Nothing is left to drive, so Update stops until the next Play.
        enabled = false;
    }

    /// <summary>
    /// Walks backwards so that a Recycle's RemoveAt does not skip the next slot.
    /// </summary>
    private void Update()
    {
        var now = Time.time;
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            if (!UpdateSlot(_active[i], now))
            {
                Recycle(i);
            }
        }

        if (_active.Count == 0)
        {
            enabled = false;
        }
    }

    /// <summary>
    /// Recycling here restores the strobed materials on any body still mid-zap.
    /// </summary>
    private void OnDestroy() => StopAll();

    /// <summary>
    /// Advances one slot to time now. It returns false once the run reports the end, after
    /// FinishSlot, and the caller then recycles the slot.
    /// </summary>
    private bool UpdateSlot(ZapSlot slot, float now)
    {
        var body = slot.Body;
        var bodyGone = body == null;
        if (!slot.Run.Tick(_arcs, now, bodyGone))
        {
            // Passes the elapsed time, so FinishSlot can settle the ash owed by the end.
            FinishSlot(slot, now - slot.Run.StartTime, bodyGone);
            return false;
        }

        var t = now - slot.Run.StartTime;
        var duration = slot.Run.Duration;
        var scale = PestControlZapTimeline.ScaleFactor(t, duration);
        // Always scaled from the starting scale, never from the last frame, so the shrink does not
        // compound.
        body.localScale = slot.InitialScale * scale;

        var centre = body.TransformPoint(slot.LocalCentre);
        // The emit radius shrinks with the body, down to MinEmitRadius.
        var radius = Mathf.Max(MinEmitRadius, slot.Radius * scale);
        // A new arc shape comes at most every 0.05 s, about every third frame at 60 fps. The
        // frames in between keep the previous seed and so redraw the same shape.
        var newFrame = now >= slot.NextJitterAt;
        if (newFrame)
        {
            slot.NextJitterAt = now + JitterRedrawSeconds;
            // Every Hash input takes the seed, so one step changes every point, end and glow.
            slot.JitterSeed++;
        }

        var surges = PestControlZapTimeline.SurgesBy(t, duration);
        // The onset is true only on the frame the surge count rises. With SurgesFired at 1 and
        // SurgesBy returning 2, that frame emits the surge burst; the next frame compares 2 with
        // 2.
        var surgeOnset = slot.SurgesFired < surges;
        slot.SurgesFired = surges;
        var surging = PestControlZapTimeline.IsSurging(t, duration);

        // The flash tracks the same beat as the timeline; one write covers every renderer.
        slot.Flash.Apply(PestControlZapTimeline.IsFlashWhite(t, duration));

        // The number of arcs actually drawn; it bounds the _ends read in DriveImpact.
        var ends = DrawArcs(slot, centre, radius, surging);
        DriveImpact(slot, centre, ends, surging, newFrame, surgeOnset);

        // No pile exists without a kit.
        if (slot.Pile != null)
        {
            DrivePile(slot, t, duration, centre, scale, newFrame);
        }

        return true;
    }

    /// <summary>
    /// Runs once when the run ends. The strobe is undone first, so the materials come back even
    /// when the body is gone.
    /// </summary>
    private void FinishSlot(ZapSlot slot, float t, bool bodyGone)
    {
        slot.Flash.Restore();

        var pile = slot.Pile;
        // A gone body cannot be placed or scaled, so only a pile already on the floor is finished.
        if (bodyGone)
        {
            if (pile != null && pile.Shown)
            {
                GrowPile(pile, 1f);
            }

            return;
        }

        var body = slot.Body;
        // Collapsed to 0.001 of the starting scale rather than to zero.
        body.localScale = slot.InitialScale * CollapsedScale;

        if (pile == null)
        {
            return;
        }

        var centre = body.TransformPoint(slot.LocalCentre);
        if (!pile.Shown)
        {
            ShowPile(slot, centre);
        }

        GrowPile(pile, 1f);
        // Emits whatever the timeline still owes by the end, so the total comes out right even if
        // the last frames were skipped.
        EmitAshOwed(slot, t);
    }

    // -------------------------------------------------------------------------------
    //  The arcs
    // -------------------------------------------------------------------------------

    private int DrawArcs(ZapSlot slot, Vector3 centre, float radius, bool surging)
    {
        // Read every frame, so the arcs follow the origins as the preview reports them.
        _preview.GetZapBeamOrigins(_origins);
        const int span = ArcPoints - 1;
        // Distinct salts give independent values. Point i uses salts 10 + 2i and 11 + 2i (12 to 25
        // for i = 1 to 7), which never meet the end salts 1 to 3 or the glow salt 7.
        const int firstSide = 10;
        const int secondSide = 11;
        const int glowSalt = 7;
        const float glowBase = 0.8f;
        // Glow runs from 0.6 to 1.0, then ×2.2 while surging, so up to 2.2.
        const float glowJitter = 0.2f;
        var count = 0;

        for (var beam = 0; beam < slot.Run.BeamCount; beam++)
        {
            var arc = slot.Run.Beam(beam);
            // Null beams are skipped and not counted, so _ends holds only real arcs.
            if (arc == null)
            {
                continue;
            }

            // Hash of the shock rather than a PRNG state, so every client draws the same arcs.
            var seed = (slot.JitterSeed * 31) + (beam * 977);

            var origin = _origins[beam];

            // Each axis is offset by Hash in [-1, 1] times radius × 0.6; radius 0.5 gives up to
            // ±0.3 m per axis.
            var end = centre + new Vector3(
                Hash(seed, 1),
                Hash(seed, 2),
                Hash(seed, 3)) * (radius * ArcEndSpread);

            var along = end - origin;
            var length = along.magnitude;
            // When the end sits on the origin the arc has no direction, so straight down is used
            // instead.
            var direction = length > 0.0001f ? along / length : Vector3.down;

            // One offset axis per arc, shared along its length: the bend belongs to the
            // arc, not to each segment of it.
            var sideA = Vector3.Cross(direction, Vector3.up);
            // A near-vertical arc crosses almost to zero with up, so right is used instead.
            if (sideA.sqrMagnitude < 0.0001f)
            {
                sideA = Vector3.Cross(direction, Vector3.right);
            }

            sideA.Normalize();
            // Perpendicular to both unit axes, so already unit length.
            var sideB = Vector3.Cross(sideA, direction);

            _points[0] = origin;
            _points[ArcPoints - 1] = end;
            // Only the seven interior points bend; the two ends stay pinned.
            for (var i = 1; i < span; i++)
            {
                var u = i / (float)span;
                // At i = 4 the bow is the full 0.14 m; at i = 1 it is sin(π/8) × 0.14 ≈ 0.054 m.
                var bow = Mathf.Sin(u * Mathf.PI) * ArcJitterMeters;

                _points[i] = origin + (along * u)
                    + (sideA * (Hash(seed, firstSide + (i * 2)) * bow))
                    + (sideB * (Hash(seed, secondSide + (i * 2)) * bow));
            }

            arc.Line.SetPositions(_points);
            _ends[count++] = end;

            var frames = slot.Kit.ArcFrames;

            // The band is one frame tall; its offset is the frame's band measured from the bottom.
            var arcFrame = (slot.JitterSeed + (beam * 2)) % frames;

            // Brighter while the body is surging.
            var arcGlow = (glowBase + (glowJitter * Hash(seed, glowSalt))) * (surging ? SurgeGlowBoost : 1f);

            _block.Clear();
            // For that frame the offset is (4 − 1 − 3) / 4 = 0, the bottom band; frame 0 gets
            // 0.75, the top band.
            _block.SetVector(EmissiveMapStId, new Vector4(1f, 1f / frames, 0f, (frames - 1 - arcFrame) / (float)frames));
            _block.SetColor(EmissiveColorId, slot.Kit.ArcEmission * arcGlow);
            // A property block per renderer leaves the shared arc material untouched.
            arc.Line.SetPropertyBlock(_block);
        }

        return count;
    }

    // -------------------------------------------------------------------------------
    //  The impact
    // -------------------------------------------------------------------------------

    private void DriveImpact(ZapSlot slot, Vector3 centre, int ends, bool surging, bool tick,
        bool surgeOnset)
    {
        // Null when the slot started without a kit.
        var impact = slot.Impact;
        if (impact == null)
        {
            return;
        }

        // The light sits at the body centre; the particle bursts go to the arc ends.
        impact.Root.transform.position = centre;

        if (impact.GlowData != null)
        {
            const int glowSalt = 41;
            const float glowBase = 0.55f;
            const float glowJitter = 0.45f;

            // Abs keeps the glow between 0.55 and 1.0, then ×2.5 while surging. It changes only
            // with the seed, on jitter ticks.
            var glow = glowBase + (glowJitter * Mathf.Abs(Hash(slot.JitterSeed, glowSalt)));
            impact.GlowData.lightDimmer = glow * (surging ? GlowSurgeBoost : 1f);
        }

        // The glow updates every frame, but particles come only on ticks and surge onsets.
        if (!tick && !surgeOnset)
        {
            return;
        }

        var crackle = (tick ? CracklePerTick : 0) + (surgeOnset ? CracklePerSurge : 0);
        var sparks = (tick ? SparksPerTick : 0) + (surgeOnset ? SparksPerSurge : 0);
        for (var i = 0; i < ends; i++)
        {
            // Crackle is emitted exactly at the end point; sparks are also spread by their shape
            // around it.
            EmitAt(impact.Crackle, _ends[i], crackle, applyShape: false);
            EmitAt(impact.Sparks, _ends[i], sparks, applyShape: true);
        }
    }

    // -------------------------------------------------------------------------------
    //  The pile
    // -------------------------------------------------------------------------------

    private AshPileView PileFor(ZapSlot slot, ZapKit kit)
    {
        // A pile is reused for the same body while its root still exists; a destroyed root makes a
        // fresh one.
        for (var i = 0; i < _piles.Count; i++)
        {
            if (_piles[i].BodyId == slot.BodyId && _piles[i].Root != null)
            {
                return _piles[i];
            }
        }

        // Parented under this component and hidden until the scale-out starts.
        var go = Instantiate(kit.AshPile, transform, worldPositionStays: false);
        go.name = AshPilePoolName;
        go.SetActive(false);

        var t = go.transform;
        // The pile's width comes from the wider horizontal extent of the body.
        var diameter = PestControlZapTimeline.AshPileDiameter(Mathf.Max(slot.BodySize.x, slot.BodySize.z));
        var lossy = Mathf.Max(MinLossyScale, transform.lossyScale.x);

        var pile = new AshPileView
        {
            BodyId = slot.BodyId,
            Root = go,
            Mound = t.Find(MoundName),
            Puff = t.Find(AshPuffName).GetComponent<ParticleSystem>(),
            Fall = t.Find(AshFallName).GetComponent<ParticleSystem>(),
            Embers = t.Find(EmbersName).GetComponent<ParticleSystem>(),
            Diameter = diameter,
            MoundScale = diameter / (kit.PileMeshDiameter * lossy),
        };

        pile.Mound.localScale = Vector3.one * (pile.MoundScale * MinPileGrowth);
        _piles.Add(pile);
        return pile;
    }

    private void DrivePile(ZapSlot slot, float t, float duration, Vector3 centre, float scale, bool tick)
    {
        var pile = slot.Pile;
        // Nothing shows before the scale-out starts.
        if (t < PestControlZapTimeline.ScaleOutStart(duration))
        {
            return;
        }

        if (!pile.Shown)
        {
            ShowPile(slot, centre);
        }

        // GrowPile keeps the maximum, so the mound never shrinks back.
        GrowPile(pile, PestControlZapTimeline.AshPileGrowth(t, duration));

        pile.Fall.transform.position = centre;
        var fallShape = pile.Fall.shape;
        // A 1.5 m wide body at scale 0.5 gives a 0.75 m side; the box is floored at 0.2 m per
        // axis.
        var side = Mathf.Min(Mathf.Max(slot.BodySize.x, slot.BodySize.z) * scale, MaxAshFallSide);
        fallShape.scale = Vector3.Max(
            new Vector3(side, slot.BodySize.y * scale, side),
            Vector3.one * MinAshFallBox);

        EmitAshOwed(slot, t);

        // One ember per jitter tick keeps the pile smouldering.
        if (tick)
        {
            pile.Embers.Emit(1);
        }
    }

    private void ShowPile(ZapSlot slot, Vector3 centre)
    {
        var pile = slot.Pile;
        // Set first, so DrivePile and FinishSlot never show the pile twice.
        pile.Shown = true;

        var floor = FindFloor(slot, centre, out var source);
        // The yaw depends only on BodyId.
        var yaw = (Hash(slot.BodyId, 3) + 1f) * PileYawRange;
        pile.Root.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
        pile.Root.SetActive(true);

        var puff = pile.Puff.shape;
        puff.radius = pile.Diameter * PuffRadiusOfDiameter;

        var embers = pile.Embers.shape;
        embers.radius = pile.Diameter * EmberRadiusOfDiameter;

        // The ash fall starts at the body centre and drifts down toward the pile.
        pile.Fall.transform.position = centre;
        pile.Puff.Emit(PuffCount);
        pile.Embers.Emit(EmberBurst);

        ContractsBootstrap.Log?.LogInfo(string.Format(
            CultureInfo.InvariantCulture,
            "{0} PEST_ZAP_FX ash pile enemy='{1}' diameter={2:0.00} floor=({3:0.00},{4:0.00},{5:0.00}) source={6}",
            LogPrefix,
            slot.Body != null ? slot.Body.name : "<gone>",
            pile.Diameter,
            floor.x,
            floor.y,
            floor.z,
            source));
    }

    /// <summary>
    /// Growth is a 0 to 1 fraction of full size, and the mound is never drawn below 2% of it.
    /// </summary>
    private static void GrowPile(AshPileView pile, float growth)
    {
        pile.Growth = Mathf.Max(pile.Growth, growth);
        pile.Mound.localScale = Vector3.one * (pile.MoundScale * Mathf.Max(MinPileGrowth, pile.Growth));
    }

    private static void EmitAshOwed(ZapSlot slot, float t)
    {
        // The timeline's running total of ash owed. Only the difference is emitted: with 12 owed
        // and 9 emitted, 3 come out.
        var owed = PestControlZapTimeline.AshEmittedBy(t, slot.Run.Duration);
        if (owed <= slot.AshEmitted)
        {
            return;
        }

        slot.Pile.Fall.Emit(owed - slot.AshEmitted);
        slot.AshEmitted = owed;
    }

    private Vector3 FindFloor(ZapSlot slot, Vector3 centre, out string source)
    {
        // Reaches 1.5 m below the bounds bottom: a centre at 1.0 with a bottom at 0.2 probes 2.3
        // m.
        var maxDistance = Mathf.Max(0f, centre.y - slot.BoundsMinY) + FloorProbeExtraMeters;
        var hits = Physics.RaycastNonAlloc(centre, Vector3.down, _floorHits, maxDistance,
            PestControlCageSite.FacilityMask, QueryTriggerInteraction.Ignore);

        var hitFloor = false;
        // Without a hit, the pile rests at the bottom of the body's bounds.
        var floorY = slot.BoundsMinY;
        for (var i = 0; i < hits; i++)
        {
            var collider = _floorHits[i].collider;
            if (collider == null)
            {
                continue;
            }

            // The body's own colliders are not a floor.
            if (slot.Body != null && collider.transform.IsChildOf(slot.Body))
            {
                continue;
            }

            // The highest hit point wins, so the surface nearest under the centre is used whatever
            // the order of the results.
            if (!hitFloor || _floorHits[i].point.y > floorY)
            {
                floorY = _floorHits[i].point.y;
                hitFloor = true;
            }
        }

        source = hitFloor ? "raycast" : "bounds";

        // The raycast can hit the deck's own collider and put the pile half through it;
        // inside the deck's footprint the pile clears its top, outside it hugs the recorded floor.
        var flat = transform.InverseTransformPoint(new Vector3(centre.x, floorY, centre.z));
        var half = _preview.FootprintMeters * 0.5f;
        if (hitFloor && Mathf.Abs(flat.x) <= half && Mathf.Abs(flat.z) <= half)
        {
            var deckY = transform.TransformPoint(new Vector3(flat.x, DeckTopMeters, flat.z)).y;
            if (deckY > floorY)
            {
                floorY = deckY;
                source = "deck";
            }
        }

        return new Vector3(centre.x, floorY, centre.z);
    }

    /// <summary>
    /// Counts non-null beams and writes one line of the measurements, for tuning.
    /// </summary>
    private void LogZapStart(ZapSlot slot)
    {
        var beams = 0;
        for (var i = 0; i < slot.Run.BeamCount; i++)
        {
            if (slot.Run.Beam(i) != null)
            {
                beams++;
            }
        }

        var centre = slot.Body.TransformPoint(slot.LocalCentre);
        var scale = slot.InitialScale;

        ContractsBootstrap.Log?.LogInfo(string.Format(
            CultureInfo.InvariantCulture,
            "{0} PEST_ZAP_FX enemy='{1}' kit={2} origins={3} arcs={4} strobeRenderers={5} strobeHz={6:0.0} bodyCentre=({7:0.00},{8:0.00},{9:0.00}) bodyRadius={10:0.00} footprint={11:0.00} footprintFrom={12} pileDiameter={13:0.00} scale=({14:0.###},{15:0.###},{16:0.###})",
            LogPrefix,
            slot.Body.name,
            slot.Kit != null ? "authored" : "missing",
            OriginSource(),
            beams,
            slot.Flash.RendererCount,
            3f,
            centre.x,
            centre.y,
            centre.z,
            slot.Radius,
            Mathf.Max(slot.BodySize.x, slot.BodySize.z),
            slot.SizeFromContacts ? "contacts" : "renderers",
            slot.Pile != null ? slot.Pile.Diameter : 0f,
            scale.x,
            scale.y,
            scale.z));
    }

    /// <summary>
    /// Reports "corners" when every origin matches a top corner of the cage, and "winch" otherwise.
    /// </summary>
    private string OriginSource()
    {
        _preview.GetZapBeamOrigins(_origins);
        var half = _preview.FootprintMeters * 0.5f;
        var rest = _preview.RestBottomMeters + _preview.CageHeightMeters;
        for (var i = 0; i < _origins.Length; i++)
        {
            // Corner order: 0 is (+,+), 1 is (+,−), 2 is (−,+), 3 is (−,−) in x and z.
            var x = i < 2 ? half : -half;
            var z = i % 2 == 0 ? half : -half;
            var corner = _preview.transform.TransformPoint(new Vector3(x, rest, z));

            // Compared with an epsilon, as the origins come out of float math.
            if ((corner - _origins[i]).sqrMagnitude > ZapOriginEpsilon)
            {
                return "winch";
            }
        }

        return "corners";
    }

    /// <summary>
    /// Walks backwards because Recycle removes the entry at the index.
    /// </summary>
    private void StopBody(Transform body)
    {
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            if (_active[i].Body == body)
            {
                Recycle(i);
            }
        }
    }

    /// <summary>
    /// Returns the slot's arcs and impact to their pools and parks the slot in _spare. The pile
    /// stays in _piles for a later zap of the same body.
    /// </summary>
    private void Recycle(int index)
    {
        var slot = _active[index];
        slot.Run.End(_arcs);

        if (slot.Impact != null)
        {
            _impacts.Release(slot.Impact);
            slot.Impact = null;
        }

        // A zap cancelled mid-surge must not leave the body strobing on with nothing left
        // to switch it off.
        slot.Flash.Restore();

        // Dropped so a parked slot holds no object that may be destroyed.
        slot.Body = null;
        slot.Pile = null;
        slot.Kit = null;
        _active.RemoveAt(index);
        _spare.Add(slot);
    }

    /// <summary>
    /// Pops from the end, so no elements shift.
    /// </summary>
    private ZapSlot TakeSpare()
    {
        var last = _spare.Count - 1;
        var slot = _spare[last];
        _spare.RemoveAt(last);
        return slot;
    }

    // -------------------------------------------------------------------------------
    //  Measuring the body and the kit
    // -------------------------------------------------------------------------------

    private void ResolveBodyBounds(Transform body, out Vector3 centre, out float radius, out Vector3 size, out float minY)
    {
        // The map-radar layer is skipped so the map blips do not drag the bounds off the body.
        var mask = MapRadarLayer();

        _renderers.Clear();
        // Inactive renderers are gathered too, but the loop drops them.
        body.GetComponentsInChildren(includeInactive: true, _renderers);

        var found = false;
        var bounds = new Bounds();
        for (var i = 0; i < _renderers.Count; i++)
        {
            var renderer = _renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Body geometry only: a particle system's or trail's bounds bear no relation to
            // where the mesh sits and would centre the sheet off the body.
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer))
            {
                continue;
            }

            // A mask of -1 means no radar layer exists, and the check is skipped.
            if (mask >= 0 && renderer.gameObject.layer == mask)
            {
                continue;
            }

            var rendererBounds = renderer.bounds;
            // Zero-sized bounds would pull the union toward an empty point.
            if (rendererBounds.size.sqrMagnitude <= 0f)
            {
                continue;
            }

            // The first renderer seeds the bounds; later ones widen them.
            if (found)
            {
                bounds.Encapsulate(rendererBounds);
            }
            else
            {
                bounds = rendererBounds;
                found = true;
            }
        }
        _renderers.Clear();

        if (found)
        {
            var extents = bounds.extents;
            centre = bounds.center;
            // The mean of the extents, clamped: extents of 0.5, 1.0 and 0.3 give 0.6.
            radius = Mathf.Clamp((extents.x + extents.y + extents.z) / 3f, MinBodyRadius, MaxBodyRadius);
            size = bounds.size;
            minY = bounds.min.y;
            return;
        }

        // No measurable renderer, so the centre is placed 0.8 m above the pivot.
        centre = body.position + new Vector3(0f, FallbackCentreHeight, 0f);
        radius = FallbackBodyRadius;
        size = new Vector3(FallbackCentreHeight, FallbackCentreHeight, FallbackCentreHeight);
        minY = body.position.y;
    }

    private bool TryContactSize(Transform body, out Vector3 size)
    {
        size = Vector3.zero;

        // The enemy's collision detects: their collider boxes bound the body, measured in
        // the body's own rotation.
        _contacts.Clear();
        body.GetComponentsInChildren(includeInactive: true, _contacts);

        // Corners are brought into the body's own axes, so turning the body does not change its
        // measured footprint.
        var rotation = Quaternion.Inverse(body.rotation);
        var anchor = body.position;

        var any = false;
        var min = Vector3.zero;
        var max = Vector3.zero;

        for (var i = 0; i < _contacts.Count; i++)
        {
            var contact = _contacts[i];
            if (contact == null || !contact.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Every collider it carries counts toward the bounds.
            _contactColliders.Clear();
            contact.GetComponents(_contactColliders);
            for (var c = 0; c < _contactColliders.Count; c++)
            {
                var collider = _contactColliders[c];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                // Primitive colliders give a local box that is transformed below; any other
                // collider gives world bounds directly.
                ColliderBox(collider, out var boxCentre, out var half, out var local);
                for (var corner = 0; corner < Corners; corner++)
                {
                    // Bit 0 picks x, bit 1 y and bit 2 z; corner 5 is (+x, −y, +z).
                    var offset = new Vector3(
                        (corner & 1) == 0 ? -half.x : half.x,
                        (corner & 2) == 0 ? -half.y : half.y,
                        (corner & 4) == 0 ? -half.z : half.z);

                    var point = boxCentre + offset;
                    if (local)
                    {
                        point = collider.transform.TransformPoint(point);
                    }

                    var instance = rotation * (point - anchor);
                    // The first corner seeds both min and max.
                    min = any ? Vector3.Min(min, instance) : instance;
                    max = any ? Vector3.Max(max, instance) : instance;
                    any = true;
                }
            }
        }

        _contacts.Clear();
        _contactColliders.Clear();

        if (!any)
        {
            return false;
        }

        size = max - min;
        // A footprint under 5 cm, such as 0.04 × 0.03, counts as useless, and the renderer size is
        // kept.
        return Mathf.Max(size.x, size.z) >= MinContactFootprint;
    }

    /// <summary>
    /// Gives a box around a collider: local to the collider's transform for box, capsule and sphere
    /// colliders, and in world space otherwise.
    /// </summary>
    private static void ColliderBox(Collider collider, out Vector3 centre, out Vector3 half, out bool local)
    {
        local = true;
        switch (collider)
        {
            case BoxCollider box:
                centre = box.center;
                half = box.size * 0.5f;
                return;
            case CapsuleCollider capsule:
                centre = capsule.center;
                half = Vector3.one * capsule.radius;
                // The capsule's length runs along its direction axis. Radius 0.3, height 2,
                // direction 1 give half extents (0.3, 1, 0.3).
                half[capsule.direction] = Mathf.Max(capsule.radius, capsule.height * 0.5f);
                return;
            case SphereCollider sphere:
                centre = sphere.center;
                half = Vector3.one * sphere.radius;
                return;
        }

        var b = collider.bounds;
        centre = b.center;
        half = b.extents;
        local = false;
    }

    /// <summary>
    /// Looks the layer up once and caches it, including a -1 for a missing layer.
    /// </summary>
    private static int MapRadarLayer()
    {
        if (_mapRadarLayer == -2)
        {
            _mapRadarLayer = LayerMask.NameToLayer("MapRadar");
        }

        return _mapRadarLayer;
    }

    private static void EmitAt(ParticleSystem system, Vector3 position, int count, bool applyShape)
    {
        // A missing system or a count of zero or less emits nothing.
        if (system == null || count <= 0)
        {
            return;
        }

        var emit = new ParticleSystem.EmitParams
        {
            position = position,
            applyShapeToPosition = applyShape,
        };
        system.Emit(emit, count);
    }

    /// <summary>
    /// Deterministic noise over [-1, 1]: a 32-bit integer hash of the shock seed and a
    /// salt, so the same zap draws the same arcs on every client and the arcs spread
    /// over the body instead of piling onto one line.
    /// </summary>
    private static float Hash(int seed, int salt)
    {
        unchecked
        {
            var h = seed * (int)0x9E3779B1;
            h = (int)((uint)h ^ ((uint)(salt * unchecked((int)0x85EBCA77))));
            h = unchecked((int)(((uint)h ^ ((uint)h >> 15)) * 0x2C1B3C6D));
            h = unchecked((int)(((uint)h ^ ((uint)h >> 12)) * 0x297A2D39));
            h = (int)((uint)h ^ ((uint)h >> 15));
            // The low 24 bits are mapped onto [-1, 1]: 0 gives −1 and 0xFFFFFF gives 1.
            return ((uint)h & 0xFFFFFF) / 8388607.5f - 1f;
        }
    }

    // -------------------------------------------------------------------------------
    //  The kit
    // -------------------------------------------------------------------------------

    private static ZapKit ResolveKit()
    {
        var source = ContractAssetLoader.PestControlZapKitPrefab;
        // The cache is keyed by reference, so a reloaded prefab triggers a fresh resolve.
        if (_kitChecked && ReferenceEquals(source, _kitSource))
        {
            return _kit;
        }

        _kitChecked = true;
        _kitSource = source;

        _kit = TryResolveKit(source, out var problem);
        if (_kit != null)
        {
            // The block is created only once a kit exists. Arcs, the only users of the block,
            // exist only with a kit.
            _block ??= new MaterialPropertyBlock();
        }
        else if (!_kitWarned)
        {
            _kitWarned = true;
            ContractsBootstrap.Log?.LogWarning(
                $"{LogPrefix} PEST_ZAP_FX zap art unavailable: {problem}; "
                + "zaps draw no arcs, strobe or ash pile, and the kill and despawn still run on time");
        }

        return _kit;
    }

    private static ZapKit TryResolveKit(GameObject source, out string problem)
    {
        if (source == null)
        {
            problem = KitName + " is not in lgucontracts.bundle";
            return null;
        }

        var kit = source.transform;
        var arc = Part<LineRenderer>(kit, ArcName);
        var impact = kit.Find(ImpactName);
        var pile = kit.Find(AshPileName);
        var flashWhite = Part<MeshRenderer>(kit, FlashWhiteName)?.sharedMaterial;
        var flashBlack = Part<MeshRenderer>(kit, FlashBlackName)?.sharedMaterial;
        var pileMesh = pile != null ? pile.Find(MoundName)?.GetComponentInChildren<MeshFilter>(true) : null;

        problem = null;
        // The groups are checked in order, and only the first failing group is named.
        if (arc == null || arc.sharedMaterial == null)
        {
            problem = ArcName;
        }
        else if (impact == null || Part<ParticleSystem>(impact, CrackleName) == null
            || Part<ParticleSystem>(impact, SparksName) == null || Part<Light>(impact, GlowName) == null)
        {
            problem = ImpactName + " (" + CrackleName + ", " + SparksName + ", " + GlowName + ")";
        }
        else if (pileMesh == null || pileMesh.sharedMesh == null
            || Part<ParticleSystem>(pile, AshPuffName) == null
            || Part<ParticleSystem>(pile, AshFallName) == null
            || Part<ParticleSystem>(pile, EmbersName) == null)
        {
            problem = AshPileName + " (" + MoundName + ", " + AshPuffName + ", " + AshFallName
                + ", " + EmbersName + ")";
        }
        else if (flashWhite == null || flashBlack == null)
        {
            problem = FlashWhiteName + "/" + FlashBlackName + " materials";
        }

        if (problem != null)
        {
            problem = KitName + " has no usable " + problem;
            return null;
        }

        var material = arc.sharedMaterial;
        // A tiling y of 0.25 means four frames stacked in the sheet.
        float tileWidth = material.HasProperty(EmissiveMapName) ? material.GetTextureScale(EmissiveMapName).y : 1f;
        // A tiling of 0.3 rounds 3.33 to 3 frames; a zero or negative tiling gives 1.
        var frames = tileWidth > 0f ? Mathf.Max(1, Mathf.RoundToInt(1f / tileWidth)) : 1;

        var meshTransform = pileMesh.transform;
        // The mesh size is scaled and rotated into the mound's parent space; Abs undoes the signs
        // the rotation can leave.
        var extents = Vector3.Scale(pileMesh.sharedMesh.bounds.size, meshTransform.localScale);
        extents = meshTransform.localRotation * extents;
        var meshDiameter = Mathf.Max(Mathf.Abs(extents.x), Mathf.Abs(extents.z));

        return new ZapKit
        {
            Arc = arc.gameObject,
            ArcEmission = material.HasProperty(EmissiveColorId) ? material.GetColor(EmissiveColorId) : Color.white,
            ArcFrames = frames,
            Impact = impact.gameObject,
            AshPile = pile.gameObject,
            PileMeshDiameter = meshDiameter > MinPileMeshDiameter ? meshDiameter : 1f,
            FlashWhite = flashWhite,
            FlashBlack = flashBlack,
        };
    }

    /// <summary>
    /// Looks only at the direct child path given; it returns null when the child or the component
    /// is missing.
    /// </summary>
    private static T Part<T>(Transform parent, string name) where T : Component
    {
        var child = parent.Find(name);
        return child != null ? child.GetComponent<T>() : null;
    }

    // -------------------------------------------------------------------------------
    //  The pools
    // -------------------------------------------------------------------------------

    private ArcView CreateArc()
    {
        // With no kit the pool gets a null view, which ShowArc and HideArc ignore.
        var kit = ResolveKit();
        if (kit == null)
        {
            return null;
        }

        var go = Instantiate(kit.Arc, transform, worldPositionStays: false);
        go.name = ArcPoolName;

        var line = go.GetComponent<LineRenderer>();
        // Nine positions, matching _points for SetPositions.
        line.positionCount = ArcPoints;
        return new ArcView { Root = go, Line = line };
    }

    private static void ShowArc(ArcView arc)
    {
        if (arc != null && arc.Root != null)
        {
            arc.Root.SetActive(true);
        }
    }

    private static void HideArc(ArcView arc)
    {
        if (arc != null && arc.Root != null)
        {
            arc.Root.SetActive(false);
        }
    }

    private ImpactView CreateImpact()
    {
        var kit = ResolveKit();
        if (kit == null)
        {
            return null;
        }

        var go = Instantiate(kit.Impact, transform, worldPositionStays: false);
        go.name = ImpactPoolName;

        var t = go.transform;
        var glow = Part<Light>(t, GlowName);

        return new ImpactView
        {
            Root = go,
            Crackle = Part<ParticleSystem>(t, CrackleName),
            Sparks = Part<ParticleSystem>(t, SparksName),
            Glow = glow,
            GlowData = glow != null ? glow.GetComponent<HDAdditionalLightData>() : null,
        };
    }

    private static void ShowImpact(ImpactView impact)
    {
        if (impact == null || impact.Root == null)
        {
            return;
        }

        impact.Root.SetActive(true);
        if (impact.Glow != null)
        {
            impact.Glow.enabled = true;
        }
    }

    private static void HideImpact(ImpactView impact)
    {
        if (impact != null && impact.Glow != null)
        {
            impact.Glow.enabled = false;
        }
    }

    /// <summary>
    /// The parts of the kit prefab. Arc, Impact and AshPile are templates that each view
    /// instantiates.
    /// </summary>
    private sealed class ZapKit
    {
        internal GameObject Arc;
        internal Color ArcEmission;
        /// <summary>
        /// At least 1; DrawArcs divides by it.
        /// </summary>
        internal int ArcFrames;
        internal GameObject Impact;
        internal GameObject AshPile;
        /// <summary>
        /// The mound's horizontal size in its parent's space, used to turn a wanted diameter into a
        /// scale.
        /// </summary>
        internal float PileMeshDiameter;
        internal Material FlashWhite;
        internal Material FlashBlack;
    }

    private sealed class ArcView
    {
        internal GameObject Root;
        internal LineRenderer Line;
    }

    private sealed class ImpactView
    {
        internal GameObject Root;
        internal ParticleSystem Crackle;
        internal ParticleSystem Sparks;
        internal Light Glow;
        internal HDAdditionalLightData GlowData;
    }

    private sealed class AshPileView
    {
        internal int BodyId;
        internal GameObject Root;
        internal Transform Mound;
        internal ParticleSystem Puff;
        internal ParticleSystem Fall;
        internal ParticleSystem Embers;
        internal float Diameter;
        internal float MoundScale;
        /// <summary>
        /// Only rises, through GrowPile.
        /// </summary>
        internal float Growth;
        /// <summary>
        /// Stays true while the pile is reused for the same body.
        /// </summary>
        internal bool Shown;
    }

    private sealed class ZapSlot
    {
        internal ZapKit Kit;
        internal ImpactView Impact;
        internal AshPileView Pile;
        internal Transform Body;
        internal int BodyId;
        internal Vector3 LocalCentre;
        internal Vector3 InitialScale;
        internal Vector3 BodySize;
        internal bool SizeFromContacts;
        /// <summary>
        /// World y of the body's lowest measured point, or its pivot y in the fallback case.
        /// </summary>
        internal float BoundsMinY;
        internal float Radius;
        /// <summary>
        /// Zero makes the first update a jitter tick.
        /// </summary>
        internal float NextJitterAt;
        internal int JitterSeed;
        internal int SurgesFired;
        /// <summary>
        /// Ash particles emitted so far by this zap; compared with the timeline's total in
        /// EmitAshOwed.
        /// </summary>
        internal int AshEmitted;
        /// <summary>
        /// Allocated once per slot and reused each time the slot is taken from _spare.
        /// </summary>
        internal readonly PestControlZapRun<ArcView> Run = new PestControlZapRun<ArcView>();
        internal readonly PestControlZapFlash Flash = new PestControlZapFlash();
    }
}
