/*
 * Supports a blackout contract that splits the interior's powered lights into breaker zones and
 * switches each zone on only once it is restored. The fixture list is built in two stages:
 * BeginBlackoutPoweredFixtureBuild collects fixtures from the round's powered-light lists and
 * prepares shared sweep state (seen lights, tile bounds, every scene light, a cursor), then
 * ExamineBlackoutFixtureSweepLight adds further loose lights one at a time. After breakers are
 * registered, fixtures are assigned to zones, and ApplyBlackoutZonePowerState drives lights,
 * animators and breaker distress effects from zone state. A second group decides which dungeon
 * flows can host a blackout by scanning flow prefabs for tagged powered lights, with results
 * cached per flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using GameNetworkManager = global::GameNetworkManager;
using GameNetcodeStuff;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using DunGen;
using DunGen.Graph;
using Object = UnityEngine.Object;
using Random = System.Random;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {
        private static void ExamineBlackoutFixtureSweepLight(Light light)
        {
            // The seen-light set is shared with the build step, so a light already owned by a
            // fixture, or already swept, is never added twice.
            if (light == null || _blackoutFixtureSweepSeenLights.Contains(light)) return;
            // Dark or inactive lights are skipped here because this check is made only once per
            // light. A light switched on later is not picked up.
            if (!light.enabled || !light.gameObject.activeInHierarchy || light.intensity <= 0.0001f) return;
            if (light.CompareTag("IndirectLightSource")) return;
            // The tile bounds are snapshotted when the build starts. If there is no dungeon, the
            // array is empty and every light fails this test.
            if (!IsPositionInsideBlackoutTileBounds(light.transform.position, _blackoutFixtureSweepTileBounds)) return;
            if (IsBlackoutSweepExemptLight(light)) return;

            _blackoutFixtureSweepSeenLights.Add(light);
            // Swept lights get a single-light fixture with no animator. They follow zone power
            // only through Light.enabled and never receive the animator Flicker trigger.
            BlackoutPoweredFixture fixture = new BlackoutPoweredFixture
            {
                Root = light.gameObject,
                Animator = null,
                Position = light.transform.position
            };
            fixture.Lights.Add(light);
            BlackoutPoweredFixtures.Add(fixture);
            _blackoutFixtureSweepAdded++;
        }

        private static bool BeginBlackoutPoweredFixtureBuild(RoundManager round)
        {
            // Rebuilds from scratch and always returns true. The sweep state set at the end must
            // be consumed before zones are assigned, or swept lights will be missing from every
            // zone.
            BlackoutPoweredFixtures.Clear();

            HashSet<GameObject> roots = new HashSet<GameObject>();
            HashSet<Light> seenLights = new HashSet<Light>();
            if (round.allPoweredLightsAnimators != null)
            {
                foreach (Animator animator in round.allPoweredLightsAnimators)
                {
                    // roots.Add rejects a GameObject listed twice, so each animator object yields
                    // at most one fixture.
                    if (animator == null || animator.gameObject == null || !roots.Add(animator.gameObject)) continue;
                    BlackoutPoweredFixture fixture = new BlackoutPoweredFixture
                    {
                        Root = animator.gameObject,
                        Animator = animator,
                        Position = animator.transform.position
                    };
                    // Inactive children are included. Because of the seenLights check, a light
                    // that sits under two listed animators goes only to whichever animator comes
                    // first.
                    foreach (Light light in animator.gameObject.GetComponentsInChildren<Light>(true))
                    {
                        if (light == null || light.CompareTag("IndirectLightSource") || !seenLights.Add(light)) continue;
                        fixture.Lights.Add(light);
                    }
                    BlackoutPoweredFixtures.Add(fixture);
                }
            }

            // Second pass: powered lights not already claimed by an animator fixture each become
            // their own fixture. The parent animator is looked up so the powered bool can still be
            // driven.
            if (round.allPoweredLights != null)
            {
                foreach (Light light in round.allPoweredLights)
                {
                    if (light == null || seenLights.Contains(light)) continue;
                    seenLights.Add(light);
                    BlackoutPoweredFixture fixture = new BlackoutPoweredFixture
                    {
                        Root = light.gameObject,
                        Animator = light.GetComponentInParent<Animator>(),
                        Position = light.transform.position
                    };
                    fixture.Lights.Add(light);
                    BlackoutPoweredFixtures.Add(fixture);
                }
            }

            // The same set object is handed to the sweep, so lights taken by either pass above are
            // excluded from it.
            _blackoutFixtureSweepSeenLights = seenLights;
            _blackoutFixtureSweepTileBounds = SnapshotBlackoutDungeonTileBounds();
            // Every Light in the scene is captured once. The sweep walks this array from cursor 0,
            // and the added counter records how many fixtures it contributed.
            _blackoutFixtureSweepLights = Object.FindObjectsOfType<Light>() ?? Array.Empty<Light>();
            _blackoutFixtureSweepCursor = 0;
            _blackoutFixtureSweepAdded = 0;
            return true;
        }

        private static bool IsBlackoutSweepExemptLight(Light light)
        {
            // Lights belonging to breakers, carried props or player objects must stay lit during
            // the blackout, so any of these ancestors exempts the light.
            if (light.GetComponentInParent<BreakerBox>() != null) return true;
            if (light.GetComponentInParent<LungProp>() != null) return true;
            if (light.GetComponentInParent<PlayerControllerB>() != null) return true;

            // The path holds at most the last twelve names from the root down. The matching is
            // case-insensitive, so "Helmet" and "HELMET" both hit "helmet".
            string path = GetTransformPath(light.transform);
            return ContainsIgnoreCase(path, "LethalCCTV")
                || ContainsIgnoreCase(path, "CCTV")
                || ContainsIgnoreCase(path, "NightVisionFillLight")
                || ContainsIgnoreCase(path, "helmet")
                || ContainsIgnoreCase(path, "nightvision")
                || ContainsIgnoreCase(path, "night vision")
                || ContainsIgnoreCase(path, "flashlight")
                || ContainsIgnoreCase(path, "glow");
        }

        private static void RegisterBlackoutBreakerZone(BreakerBox breaker, int index, bool spawnedByBlackout)
        {
            if (breaker == null) return;
            // The breaker is pointed at the current RoundManager before it is tracked.
            breaker.roundManager = RoundManager.Instance;
            BlackoutBreakerZones.Add(new BlackoutBreakerZone
            {
                Index = index,
                Breaker = breaker,
                Position = breaker.transform.position,
                Restored = breaker.isPowerOn && breaker.leversSwitchedOff <= 0,
                SpawnedByBlackout = spawnedByBlackout
            });
        }

        private static void AssignBlackoutFixturesToZones()
        {
            // Fixture lists are cleared first, so calling this again reassigns everything rather
            // than appending.
            foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
            {
                zone.Fixtures.Clear();
            }

            // The graph may be null, in which case hops are 0 for every zone and assignment falls
            // back to pure straight-line distance.
            BlackoutTileGraph graph = BlackoutTileGraph.TryBuild(BlackoutBreakerZones);

            foreach (BlackoutPoweredFixture fixture in BlackoutPoweredFixtures)
            {
                BlackoutBreakerZone best = null;
                int bestHops = int.MaxValue;
                float bestDistance = float.MaxValue;
                foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
                {
                    int hops = graph != null ? graph.HopsFromZone(zone.Index, fixture.Position) : 0;
                    float distance = (fixture.Position - zone.Position).sqrMagnitude;
                    // Tile hops decide first and squared distance breaks ties. For example, zone A
                    // at 2 hops and distance 4 loses to zone B at 1 hop and distance 100. Strict
                    // comparisons keep the earlier zone on an exact tie.
                    if (hops < bestHops || (hops == bestHops && distance < bestDistance))
                    {
                        bestHops = hops;
                        bestDistance = distance;
                        best = zone;
                    }
                }

                // best stays null only when no zones are registered, leaving the fixture
                // unassigned with its old ZoneIndex.
                if (best != null)
                {
                    fixture.ZoneIndex = best.Index;
                    best.Fixtures.Add(fixture);
                }
            }

            if (BlackoutBreakerZones.Count > 1)
            {
                // The empty zones are listed before any moves are made. Each empty zone then takes
                // the single fixture nearest its breaker from any zone holding at least two, so a
                // donor never becomes empty.
                foreach (BlackoutBreakerZone emptyZone in BlackoutBreakerZones.Where(zone => zone.Fixtures.Count == 0).ToList())
                {
                    BlackoutBreakerZone donor = null;
                    BlackoutPoweredFixture moved = null;
                    float nearestDistance = float.MaxValue;
                    foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
                    {
                        if (zone.Fixtures.Count < 2) continue;
                        foreach (BlackoutPoweredFixture fixture in zone.Fixtures)
                        {
                            float distance = (fixture.Position - emptyZone.Position).sqrMagnitude;
                            if (distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                donor = zone;
                                moved = fixture;
                            }
                        }
                    }

                    // No zone has a spare fixture, so later empty zones cannot be filled either
                    // and the loop stops.
                    if (donor == null || moved == null) break;
                    donor.Fixtures.Remove(moved);
                    moved.ZoneIndex = emptyZone.Index;
                    emptyZone.Fixtures.Add(moved);
                }
            }

            // Logs zones numbered from 1 with their fixture counts, and says whether tile hops or
            // straight-line distance was used.
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Blackout zone fixture assignment ({(graph != null ? graph.Method + ", " + graph.TileCount + " tiles" : "straight-line")}): " +
                $"{string.Join(", ", BlackoutBreakerZones.Select(zone => $"zone {zone.Index + 1}={zone.Fixtures.Count}"))} (total {BlackoutPoweredFixtures.Count}).");
        }

        private static void ApplyBlackoutZonePowerState()
        {
            if (BlackoutBreakerZones.Count == 0) return;
            float now = Time.time;
            // A pulse is active while its zone index is non-negative and the current time is
            // before its end time. Once expired, the index is reset to -1 so later calls skip the
            // pulse.
            bool bursting = _blackoutAmbientPulseZoneIndex >= 0 && now < _blackoutAmbientPulseEndTime;
            if (_blackoutAmbientPulseZoneIndex >= 0 && !bursting)
            {
                _blackoutAmbientPulseZoneIndex = -1;
            }
            // Surge lighting is evaluated against the time elapsed since the pulse started, so the
            // pulsed zone can blink on and off within its burst.
            bool surgeOn = bursting && IsBlackoutSurgeLit(now - _blackoutAmbientPulseStartTime);
            foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
            {
                // Completion lights every zone. Otherwise a zone is lit if it is restored, or if
                // it is the pulsed zone during a lit moment of the surge.
                bool on = _blackoutCompleted || zone.Restored || (surgeOn && zone.Index == _blackoutAmbientPulseZoneIndex);
                foreach (BlackoutPoweredFixture fixture in zone.Fixtures)
                {
                    SetBlackoutFixturePowered(fixture, on);
                }
                // A surge does not count as restored, so the distress effect stays on during the
                // pulse.
                UpdateBlackoutBreakerDistressEffect(zone, !_blackoutCompleted && !zone.Restored);
            }
        }

        /// <summary>Attaches the zone's breaker distress effect on first need and switches it on while the zone is unrestored.</summary>
        private static void UpdateBlackoutBreakerDistressEffect(BlackoutBreakerZone zone, bool distressed)
        {
            if (zone?.Breaker == null)
                return;

            // The effect is created lazily. A zone that is never distressed never gets an effect
            // attached.
            if (zone.DistressEffect == null)
            {
                if (!distressed)
                    return;

                ResolveBlackoutBreakerDistressAnchor(zone.Breaker, out Vector3 anchor, out Vector3 faceForward);
                zone.DistressEffect = BlackoutBreakerDistressEffect.Attach(zone.Breaker, anchor, faceForward);
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts] Blackout breaker zone {zone.Index + 1} distress anchored at {anchor:F2} facing {faceForward:F2} (pivot {zone.Breaker.transform.position:F2}).");
            }

            // Once attached, the effect is toggled on every call rather than destroyed.
            zone.DistressEffect?.SetDistressed(distressed);
        }

        /// <summary>
        /// Anchor for the pulse at the breaker's real power-switch panel: the center of its box-sized renderer bounds, pushed a
        /// bounded amount along the face (derived from the renderer footprint) and a little up. Falls back to a small forward+up
        /// offset off the pivot when no box-like renderer is present.
        /// </summary>
        private static void ResolveBlackoutBreakerDistressAnchor(BreakerBox breaker, out Vector3 anchor, out Vector3 faceForward)
        {
            faceForward = ResolveBlackoutBreakerFaceForward(breaker);
            // The fallback is computed first so every early exit still has a usable anchor.
            Vector3 fallback = breaker.transform.position + faceForward * BlackoutBreakerDistressFallbackForward + Vector3.up * BlackoutBreakerDistressFallbackUp;

            if (!TryGetBlackoutBreakerBodyBounds(breaker.gameObject, out Bounds bounds, out string rendererNames))
            {
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout breaker distress anchor: no box-sized renderer under '{breaker.name}'; using pivot fallback.");
                anchor = fallback;
                return;
            }

            Vector3 extents = bounds.extents;
            // Gives the half-depth of the body box along the horizontal face direction. For
            // example, extents (0.2, 0.3, 0.1) with face (0, 0, 1) give 0.1.
            float projection = Mathf.Abs(extents.x * faceForward.x) + Mathf.Abs(extents.z * faceForward.z);
            // Continuing that example, the candidate sits 0.13 in front of the box center and
            // 0.135 above it, roughly on the front face of the panel.
            Vector3 candidate = bounds.center + faceForward * (projection + 0.03f) + Vector3.up * (extents.y * 0.45f);

            // The candidate is re-expressed in a pivot-relative frame (forward, right, up) so that
            // each axis can be limited separately.
            Vector3 delta = candidate - breaker.transform.position;
            // Forward is kept at least 0.05, so the anchor is never behind or inside the pivot
            // plane. Oversized renderer bounds cannot push it further than the configured maximum.
            float forward = Mathf.Clamp(Vector3.Dot(delta, faceForward), 0.05f, BlackoutBreakerDistressMaxForward);
            Vector3 right = Vector3.Cross(Vector3.up, faceForward).normalized;
            float lateral = Mathf.Clamp(Vector3.Dot(delta, right), -BlackoutBreakerDistressMaxLateral, BlackoutBreakerDistressMaxLateral);
            float vertical = Mathf.Clamp(delta.y, -BlackoutBreakerDistressMaxVertical, BlackoutBreakerDistressMaxVertical);
            anchor = breaker.transform.position + faceForward * forward + right * lateral + Vector3.up * vertical;

            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts] Blackout breaker distress anchor from renderers [{rendererNames}] bounds center {bounds.center:F2} size {bounds.size:F2}; candidate {candidate:F2} clamped to {anchor:F2}.");
        }

        /// <summary>Union bounds of the breaker's own enabled mesh renderers, skipping oversized ones.</summary>
        private static bool TryGetBlackoutBreakerBodyBounds(GameObject root, out Bounds bounds, out string used)
        {
            // The outputs are set before any early return so callers always receive defined
            // values.
            bounds = default;
            used = string.Empty;
            if (root == null) return false;

            bool any = false;
            List<string> names = new List<string>(4);
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers are gathered including inactive children, but only enabled renderers
                // on active objects count.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;

                Bounds candidate = renderer.bounds;
                Vector3 size = candidate.size;
                // Any renderer larger than the cap on any one axis is left out, so large attached
                // geometry does not stretch the body box.
                if (size.x > BlackoutBreakerBodyRendererMaxSize || size.y > BlackoutBreakerBodyRendererMaxSize || size.z > BlackoutBreakerBodyRendererMaxSize)
                    continue;

                if (!any)
                {
                    bounds = candidate;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(candidate);
                }

                // Only the first six accepted renderers are named, to keep the log line short.
                // Every accepted renderer still contributes to the bounds.
                if (names.Count < 6)
                    names.Add($"{renderer.name}:{size.x:0.00}x{size.y:0.00}x{size.z:0.00}");
            }

            used = string.Join(", ", names);
            return any;
        }

        /// <summary>
        /// The direction the breaker's panel points: the mounted wall normal when one is found; otherwise a flattened axis
        /// derived from the breaker's own rotation.
        /// </summary>
        private static Vector3 ResolveBlackoutBreakerFaceForward(BreakerBox breaker)
        {
            if (FindBlackoutMountedWallNormal(breaker, out Vector3 wallFacing, out _))
                return wallFacing;

            Quaternion rot = breaker.transform.rotation;
            Vector3 up = rot * Vector3.up;
            // -up is flattened as an alternative facing, for breakers rotated so their local
            // forward points mostly up or down.
            Vector3 downFace = -up; downFace.y = 0f;
            Vector3 forward = rot * Vector3.forward; forward.y = 0f;
            // Whichever flattened axis is longer is taken. For an upright breaker, -up flattens to
            // zero, so local forward wins.
            Vector3 pick = forward.sqrMagnitude >= downFace.sqrMagnitude ? forward : downFace;
            // The Vector3.forward default covers the case where both flattened axes are nearly
            // zero, so normalizing never divides by zero.
            return pick.sqrMagnitude > 0.0001f ? pick.normalized : Vector3.forward;
        }

        private static void SetBlackoutFixturePowered(BlackoutPoweredFixture fixture, bool on)
        {
            if (fixture == null) return;

            Animator animator = fixture.Animator;
            // The animator bool is written only on change, and the light loop below does the same.
            // Calling this again with the same state therefore writes nothing.
            if (animator != null && animator.GetBool(BlackoutFixturePoweredParameter) != on)
            {
                animator.SetBool(BlackoutFixturePoweredParameter, on);
            }

            List<Light> lights = fixture.Lights;
            for (int i = 0; i < lights.Count; i++)
            {
                Light light = lights[i];
                if (light != null && light.enabled != on) light.enabled = on;
            }
        }

        private static void TriggerBlackoutZoneFlicker(BlackoutBreakerZone zone)
        {
            if (zone == null) return;
            // Only fixtures with an animator receive the Flicker trigger. Single-light sweep
            // fixtures are left as they are.
            foreach (BlackoutPoweredFixture fixture in zone.Fixtures)
            {
                if (fixture?.Animator != null)
                {
                    fixture.Animator.SetTrigger("Flicker");
                }
            }
        }

        private static Bounds[] SnapshotBlackoutDungeonTileBounds()
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            // With no generated dungeon, an empty array is returned rather than null.
            if (dungeon?.AllTiles == null) return Array.Empty<Bounds>();

            List<Bounds> bounds = new List<Bounds>();
            foreach (Tile tile in dungeon.AllTiles)
            {
                // Null tiles are dropped, so the array can be shorter than AllTiles.
                if (tile != null) bounds.Add(tile.Bounds);
            }
            return bounds.ToArray();
        }

        private static bool IsPositionInsideBlackoutTileBounds(Vector3 position, Bounds[] tileBounds)
        {
            if (tileBounds == null) return false;
            for (int i = 0; i < tileBounds.Length; i++)
            {
                Bounds bounds = tileBounds[i];
                // Each tile box is widened on all six sides by the distress forward limit and
                // tested inclusively. A point just outside a tile's edge still counts.
                if (position.x >= bounds.min.x - BlackoutBreakerDistressMaxForward &&
                    position.x <= bounds.max.x + BlackoutBreakerDistressMaxForward &&
                    position.z >= bounds.min.z - BlackoutBreakerDistressMaxForward &&
                    position.z <= bounds.max.z + BlackoutBreakerDistressMaxForward &&
                    position.y >= bounds.min.y - BlackoutBreakerDistressMaxForward &&
                    position.y <= bounds.max.y + BlackoutBreakerDistressMaxForward)
                    return true;
            }
            return false;
        }

        private static bool ContainsIgnoreCase(string value, string fragment)
        {
            // Returns false when either string is null or empty, so an empty fragment never
            // matches.
            return !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(fragment) && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetTransformPath(Transform transform)
        {
            if (transform == null) return string.Empty;
            List<string> parts = new List<string>();
            Transform current = transform;
            // The walk climbs at most twelve levels. If a parent remains above that, the result is
            // prefixed with ".../" to show it was cut short.
            while (current != null && parts.Count < 12)
            {
                parts.Add(current.name);
                current = current.parent;
            }
            // Names are collected leaf first and reversed, so the path reads root/…/leaf.
            parts.Reverse();
            string path = string.Join("/", parts);
            return current != null ? ".../" + path : path;
        }

        // ----- blackout-safe dungeon flow selection -----

        internal static bool TryBuildBlackoutApprovedDungeonPool(RoundManager round, out IntWithRarity[] pool, out string reason)
        {
            // The flow list comes from the round's level, while contract eligibility is checked
            // against the level StartOfRound currently holds.
            return TryBuildBlackoutApprovedDungeonPool(round, round?.currentLevel, StartOfRound.Instance?.currentLevel, out pool, out reason);
        }

        private static bool TryBuildBlackoutApprovedDungeonPool(RoundManager round, SelectableLevel flowLevel, SelectableLevel eligibilityLevel, out IntWithRarity[] pool, out string reason)
        {
            pool = null;
            reason = "no RoundManager/current level";
            // The default reason covers this early exit. Every later return sets its own reason.
            if (round == null || flowLevel == null || round.dungeonFlowTypes == null || round.dungeonFlowTypes.Length == 0)
            {
                return false;
            }

            List<IntWithRarity> approved = new List<IntWithRarity>();
            HashSet<int> used = new HashSet<int>();
            IntWithRarity[] moonEntries = flowLevel.dungeonFlowTypes;
            if (moonEntries == null || moonEntries.Length == 0)
            {
                // A moon with no interior list is treated as flow 0 at weight 300. It is still
                // subject to the capability check.
                AddBlackoutDungeonFlowEntry(round, approved, used, 0, 300, null);
            }
            else
            {
                foreach (IntWithRarity entry in moonEntries)
                {
                    if (entry == null) continue;
                    // Rarity is raised to at least 1, so a moon entry weighted 0 still joins the
                    // pool if its flow is capable.
                    AddBlackoutDungeonFlowEntry(round, approved, used, entry.id, Mathf.Max(1, entry.rarity), entry.overrideLevelAmbience);
                }
            }

            bool moonNativeFound = approved.Count > 0;
            // Only when none of the moon's own flows qualify are all global flows offered at
            // weight 300. Ids already tried are skipped through the used set.
            if (!moonNativeFound)
            {
                for (int i = 0; i < round.dungeonFlowTypes.Length; i++)
                {
                    AddBlackoutDungeonFlowEntry(round, approved, used, i, 300, null);
                }
            }

            if (approved.Count == 0)
            {
                reason = "no blackout-approved dungeon flows were found";
                return false;
            }

            // Contract interior filtering runs after capability checks. If it removes everything,
            // that is reported separately from having no capable flows.
            approved = FilterDungeonFlowsForContract(round, eligibilityLevel, MoonContractType.BlackoutAudit, approved, out string filterReason);
            if (approved.Count == 0)
            {
                reason = "all blackout-approved dungeon flows were filtered by contract interior config: " + filterReason;
                return false;
            }

            pool = approved.ToArray();
            string poolKind = moonNativeFound ? "moon-native approved flow(s)" : "global approved fallback flow(s)";
            // The reason lists the surviving flow names and appends any note from the filter.
            reason = $"{poolKind}: {string.Join(", ", approved.Select(entry => GetDungeonFlowName(round, entry.id)))}";
            if (!string.IsNullOrWhiteSpace(filterReason)) reason += "; " + filterReason;
            return true;
        }

        private static void AddBlackoutDungeonFlowEntry(RoundManager round, List<IntWithRarity> entries, HashSet<int> usedIds, int dungeonTypeId, int rarity, LevelAmbienceLibrary ambience)
        {
            // The used set makes the first entry for an id win, so a later duplicate with a
            // different weight or ambience is ignored.
            if (round == null || usedIds.Contains(dungeonTypeId)) return;
            if (!IsDungeonFlowBlackoutCapable(dungeonTypeId)) return;
            usedIds.Add(dungeonTypeId);
            entries.Add(new IntWithRarity(dungeonTypeId, Mathf.Max(1, rarity), ambience));
        }

        private static bool IsBlackoutAssignableForLevel(SelectableLevel level)
        {
            if (level == null) return false;
            IntWithRarity[] entries = level.dungeonFlowTypes;
            if (entries == null || entries.Length == 0)
            {
                // With an empty interior list, only flow 0 is considered.
                if (IsDungeonFlowBlackoutCapable(0)) return true;
            }
            else
            {
                bool hasWeightedEntries = false;
                // Zero-weight entries are ignored only when at least one entry has a positive
                // weight. If every entry is 0, they are all considered.
                for (int i = 0; i < entries.Length && !hasWeightedEntries; i++) hasWeightedEntries = entries[i] != null && entries[i].rarity > 0;
                for (int i = 0; i < entries.Length; i++)
                {
                    IntWithRarity entry = entries[i];
                    if (entry == null) continue;
                    if (hasWeightedEntries && entry.rarity <= 0) continue;
                    // This check has no global fallback, so a moon without a capable flow of its
                    // own is reported unavailable here.
                    if (IsDungeonFlowBlackoutCapable(entry.id)) return true;
                }
            }

            ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout Audit unavailable on {level.PlanetName}: interior list holds no Blackout-capable interior.");
            return false;
        }

        internal static void ClearBlackoutFlowScanCache()
        {
            // Capability is cached per DungeonFlow object. Clearing forces a rescan the next time
            // a flow is checked.
            BlackoutFlowScans.Clear();
        }

        private static bool IsDungeonFlowBlackoutCapable(int dungeonTypeId)
        {
            RoundManager round = RoundManager.Instance;
            // Ids are resolved against RoundManager.Instance, not a passed-in round. An id outside
            // its flow array counts as not capable.
            if (round?.dungeonFlowTypes == null || dungeonTypeId < 0 || dungeonTypeId >= round.dungeonFlowTypes.Length) return false;
            DungeonFlow flow = round.dungeonFlowTypes[dungeonTypeId]?.dungeonFlow;
            if (flow == null) return false;
            if (BlackoutFlowScans.TryGetValue(flow, out bool cached)) return cached;

            BlackoutFlowStats stats = new BlackoutFlowStats();
            ScanDungeonFlowForPoweredLights(flow, stats);
            // A flow qualifies only if at least one prefab contains a PoweredLight-tagged object
            // that also has an animator or a non-indirect light under it.
            bool capable = stats.PoweredLightPrefabs > 0 && (stats.PoweredLightAnimators > 0 || stats.PoweredLights > 0);
            BlackoutFlowScans[flow] = capable;
            return capable;
        }

        private static void ScanDungeonFlowForPoweredLights(DungeonFlow flow, BlackoutFlowStats stats)
        {
            if (flow == null) return;
            if (flow.Lines != null)
            {
                foreach (GraphLine line in flow.Lines)
                {
                    if (line?.DungeonArchetypes == null) continue;
                    foreach (DungeonArchetype archetype in line.DungeonArchetypes)
                    {
                        // Each archetype contributes its main, branch-start and branch-cap tile
                        // sets. Injected tile sets are scanned below, so injected rooms count too.
                        ScanArchetypeForPoweredLights(archetype, stats);
                    }
                }
            }
            if (flow.TileInjectionRules != null)
            {
                foreach (TileInjectionRule injection in flow.TileInjectionRules)
                {
                    if (injection == null) continue;
                    ScanTileSetForPoweredLights(injection.TileSet, stats);
                }
            }
        }

        private static void ScanArchetypeForPoweredLights(DungeonArchetype archetype, BlackoutFlowStats stats)
        {
            if (archetype == null) return;
            ScanTileSetsForPoweredLights(archetype.TileSets, stats);
            ScanTileSetsForPoweredLights(archetype.BranchStartTileSets, stats);
            ScanTileSetsForPoweredLights(archetype.BranchCapTileSets, stats);
        }

        private static void ScanTileSetsForPoweredLights(IEnumerable<TileSet> tileSets, BlackoutFlowStats stats)
        {
            if (tileSets == null) return;
            foreach (TileSet tileSet in tileSets)
            {
                ScanTileSetForPoweredLights(tileSet, stats);
            }
        }

        private static void ScanTileSetForPoweredLights(TileSet tileSet, BlackoutFlowStats stats)
        {
            if (tileSet?.TileWeights?.Weights == null) return;
            foreach (GameObjectChance weighted in tileSet.TileWeights.Weights)
            {
                GameObject prefab = weighted?.Value;
                // SeenPrefabs spans the whole flow scan, so a prefab reachable through several
                // tile sets is counted once.
                if (prefab == null || !stats.SeenPrefabs.Add(prefab)) continue;
                CountPrefabPoweredLights(prefab, stats);
            }
        }

        private static void CountPrefabPoweredLights(GameObject prefab, BlackoutFlowStats stats)
        {
            if (prefab == null) return;
            bool foundPoweredLight = false;
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (child == null) continue;
                if (HasTag(child.gameObject, "PoweredLight"))
                {
                    foundPoweredLight = true;
                    // Counts are made per tagged object. Nested tagged objects can count the same
                    // lights twice, but the counts are only compared with zero.
                    if (child.GetComponentInChildren<Animator>(true) != null) stats.PoweredLightAnimators++;
                    foreach (Light light in child.GetComponentsInChildren<Light>(true))
                    {
                        if (light != null && !HasTag(light.gameObject, "IndirectLightSource")) stats.PoweredLights++;
                    }
                }
            }
            // A prefab adds one to the prefab count however many tagged objects it has.
            if (foundPoweredLight) stats.PoweredLightPrefabs++;
        }

        private static bool HasTag(GameObject obj, string tag)
        {
            if (obj == null) return false;
            try
            {
                return obj.CompareTag(tag);
            }
            catch (Exception ex)
            {
                // The warning is logged at most once per tag for the session, because this can run
                // for every transform of every prefab.
                if (LogGate.Once("Contracted.Blackout.tag." + tag, LogScope.ThisSession))
                {
                    // A nonexistent tag raising here would make CompareTag always report absent, which reads exactly like
                    // "no powered lights" and quietly gates Blackout Audit off.
                    ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blackout] CompareTag('{tag}') threw {ex.GetType().Name}: {ex.Message}; the tag counts as absent, so interior flows can look like they have no powered lights and Blackout Audit may be unavailable; check that this Lethal Company version still defines the tag.");
                }
                return false;
            }
        }

        private static int GetBlackoutAmbientFlickerIntervalSecondsForCurrentMoon()
        {
            char tier = GetCurrentRiskTier();
            // The configured value for the current risk tier is held between 20 and 180 seconds.
            // For example, 5 becomes 20 and 300 becomes 180.
            return Mathf.Clamp(ContractsBootstrap.BlackoutBalance.ForRisk(tier).AmbientFlickerIntervalSeconds.Value, 20, 180);
        }

        private static void BeginBlackoutRestoreFlicker(BlackoutBreakerZone zone)
        {
            // Zones with no fixtures, and zones already queued, are ignored, so each zone appears
            // at most once in a batch.
            if (zone == null || zone.Fixtures.Count == 0 || _blackoutRestoreFlickerZones.Contains(zone.Index)) return;
            if (_blackoutRestoreFlickerZones.Count == 0)
            {
                // Restart the stagger for a brand-new batch so the first zone's physical flicker
                // fires after a short lead, not instantly into the big multi-zone flicker event.
                _blackoutRestoreFlickerBatch = 0;
                _blackoutRestoreFlickerNextTime = Time.time + BlackoutRestoreFlickerDelaySeconds;
            }
            // Zones joining a batch that is already running keep the existing schedule instead of
            // resetting it.
            _blackoutRestoreFlickerZones.Add(zone.Index);
        }

        private static void ClearBlackoutRestoreFlicker()
        {
            // Empties the queue and resets the batch counter and next time, so the next queued
            // zone starts a fresh batch with the lead delay.
            _blackoutRestoreFlickerZones.Clear();
            _blackoutRestoreFlickerBatch = 0;
            _blackoutRestoreFlickerNextTime = 0f;
        }
    }
}
