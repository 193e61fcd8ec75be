/*
 * Adds tile injection rules to dungeon flows so that tile sets holding tiles with authored records
 * of a kind get placed during generation, and later takes them out again. ApplyForApprovedFlows
 * asks the placement store for the tile names a flow has records for. It walks the flow's lines,
 * archetypes and tile sets and adds one rule per matching tile set that no rule covers yet,
 * remembering each added rule in Injected. RestoreInjectedRules, which ResetRunState also calls,
 * removes exactly those rule instances, so each flow's rule list loses only what was added here.
 */
using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement.Authored
{
    /// <summary>
    /// Makes the tiles that hold authored placements of a kind appear in a generated dungeon by
    /// adding tile injection rules for their tile sets to the approved flows. Flows are shared
    /// assets, so every rule added here is taken out again by RestoreInjectedRules.
    /// </summary>
    internal static class AuthoredInteriorTileInjectionService
    {
        /// <summary>
        /// The flow is paired with the exact rule object so removal takes out that instance and
        /// leaves rules that were already in the flow untouched.
        /// </summary>
        private static readonly List<KeyValuePair<DungeonFlow, TileInjectionRule>> Injected = new List<KeyValuePair<DungeonFlow, TileInjectionRule>>();

        internal static void ResetRunState()
        {
            RestoreInjectedRules("run reset");
        }

        /// <summary>
        /// For each approved flow, injects every tile set that contains a tile an authored record
        /// of the kind was placed in. required makes the injected tiles mandatory.
        /// </summary>
        internal static void ApplyForApprovedFlows(RoundManager round, IntWithRarity[] flows, bool required, string kind)
        {
            if (round == null || flows == null || round.dungeonFlowTypes == null)
            {
                return;
            }

            string wanted = AuthoredInteriorPlacementKinds.Normalize(kind);
            int added = 0;
            foreach (IntWithRarity entry in flows)
            {
                // entry.id indexes round.dungeonFlowTypes; ids outside the array, or null entries,
                // are skipped rather than thrown on.
                if (entry == null || entry.id < 0 || entry.id >= round.dungeonFlowTypes.Length)
                {
                    continue;
                }

                DungeonFlow flow = round.dungeonFlowTypes[entry.id]?.dungeonFlow;
                if (flow == null || flow.TileInjectionRules == null)
                {
                    continue;
                }

                // TryGetTileNames normalises again, which is harmless; flows with no records of
                // the kind get no rules.
                if (!AuthoredInteriorPlacementStore.TryGetTileNames(flow.name, wanted, out HashSet<string> tileNames))
                {
                    continue;
                }

                foreach (TileSet tileSet in FlowTileSets(flow))
                {
                    // A tile set already named by any rule, including one injected earlier by this
                    // method, is skipped. Repeated calls therefore add nothing twice, and a tile
                    // set reached through several archetypes gets a single rule. An existing rule
                    // keeps its own IsRequired even if required differs.
                    if (!ContainsTile(tileSet, tileNames) || flow.TileInjectionRules.Exists(r => r != null && r.TileSet == tileSet))
                    {
                        continue;
                    }

                    // required is copied onto each new rule, so it decides whether the injected
                    // tiles must appear or may be left out.
                    var rule = new TileInjectionRule { TileSet = tileSet, IsRequired = required };
                    flow.TileInjectionRules.Add(rule);
                    Injected.Add(new KeyValuePair<DungeonFlow, TileInjectionRule>(flow, rule));
                    added++;
                }
            }

            if (added > 0)
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Authored] Injected {added} tile rule(s) for '{wanted}'.");
            }
        }

        internal static void RestoreInjectedRules(string reason)
        {
            if (Injected.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<DungeonFlow, TileInjectionRule> injected in Injected)
            {
                // Removal is by reference and null-conditional, so a flow or rule list that has
                // gone away is passed over.
                injected.Key?.TileInjectionRules?.Remove(injected.Value);
            }

            // The count is logged before Clear, so it reflects how many rules were taken out.
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Authored] Removed {Injected.Count} injected tile rule(s) ({reason}).");
            Injected.Clear();
        }

        /// <summary>
        /// Lazily yields the tile sets of every archetype on every line. A tile set used by several
        /// archetypes is yielded each time; the caller's Exists check keeps that from adding
        /// duplicate rules.
        /// </summary>
        private static IEnumerable<TileSet> FlowTileSets(DungeonFlow flow)
        {
            if (flow.Lines == null)
            {
                yield break;
            }

            foreach (GraphLine line in flow.Lines)
            {
                if (line?.DungeonArchetypes == null)
                {
                    continue;
                }

                foreach (DungeonArchetype archetype in line.DungeonArchetypes)
                {
                    if (archetype?.TileSets == null)
                    {
                        continue;
                    }

                    foreach (TileSet tileSet in archetype.TileSets)
                    {
                        if (tileSet != null)
                        {
                            yield return tileSet;
                        }
                    }
                }
            }
        }

        private static bool ContainsTile(TileSet tileSet, HashSet<string> tileNames)
        {
            if (tileSet.TileWeights?.Weights == null)
            {
                return false;
            }

            foreach (GameObjectChance weighted in tileSet.TileWeights.Weights)
            {
                GameObject prefab = weighted?.Value;
                // Prefab names are compared as they are; record names were stripped of the clone
                // suffix so they match these asset names.
                if (prefab != null && tileNames.Contains(prefab.name))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
