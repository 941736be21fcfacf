/*
 * Hooks the game through Harmony in two ways: postfixes on death, mental-state start and downing
 * report suffering among player humanlikes to the game component, and a prefix on
 * Storyteller.TryFire filters and reshapes incidents before they run. The prefix checks in a fixed
 * order, gift blacklist, then silence window, then raid counting, so an incident stopped by an
 * earlier check is never counted as a raid. Each hook returns early unless IsActive holds, and
 * each check needs its own setting.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace CrimsonKing
{
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Patch_CorruptionOnDeath
    {
        public static void Postfix(Pawn __instance)
        {
            if (!CrimsonKingMod.IsActive) return;
            if (CrimsonKingMod.Settings?.enableCorruptionTracker != true) return;
            if (__instance?.Faction == null || !__instance.Faction.IsPlayer) return;
            if (!__instance.RaceProps.Humanlike) return;
            CrimsonKingMod.GameComp?.OnColonistDied();
        }
    }

    [HarmonyPatch(typeof(MentalState), nameof(MentalState.PostStart))]
    public static class Patch_CorruptionOnMentalBreak
    {
        public static void Postfix(MentalState __instance)
        {
            if (!CrimsonKingMod.IsActive) return;
            if (CrimsonKingMod.Settings?.enableCorruptionTracker != true) return;
            Pawn pawn = __instance?.pawn;
            if (pawn?.Faction == null || !pawn.Faction.IsPlayer) return;
            if (!pawn.RaceProps.Humanlike) return;
            CrimsonKingMod.GameComp?.OnMentalBreak();
        }
    }

    /// <summary>
    /// MakeDowned is not public, so it is targeted by its string name because nameof cannot reach
    /// it.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_HealthTracker), "MakeDowned")]
    public static class Patch_CorruptionOnDowning
    {
        public static void Postfix(Pawn_HealthTracker __instance)
        {
            if (!CrimsonKingMod.IsActive) return;
            if (CrimsonKingMod.Settings?.enableCorruptionTracker != true) return;
            // The tracker's pawn field is read by reflection through Traverse; a null result ends
            // the postfix at the faction check.
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (pawn?.Faction == null || !pawn.Faction.IsPlayer) return;
            if (!pawn.RaceProps.Humanlike) return;
            CrimsonKingMod.GameComp?.OnColonistDowned();
        }
    }

    [HarmonyPatch(typeof(Storyteller), nameof(Storyteller.TryFire))]
    public static class Patch_EventFilter
    {
        private static readonly HashSet<string> BlockedIncidents = new HashSet<string>
        {
            // No free gifts
            "WandererJoin",
            "WandererJoinRelation",
            "WandererJoin_Relation",
            "PawnWandersIn",
            "PawnWandersIn_Relation",
            "ResourcePodCrash",
            "OrbitalTraderArrival",
            "GoodWill",
            "GiveQuest_RoyalGift",
        };

        /// <summary>
        /// Returning false skips the original TryFire, and setting __result to false reports the
        /// incident as not fired; returning true lets it run, possibly with changed parms.
        /// </summary>
        public static bool Prefix(FiringIncident fi, ref bool __result)
        {
            if (!CrimsonKingMod.IsActive || fi?.def == null) return true;

            CrimsonKingSettings settings = CrimsonKingMod.Settings;
            CrimsonKingGameComp gc = CrimsonKingMod.GameComp;
            if (settings == null || gc == null) return true;

            // Any exception is logged and the method still returns true, so the original TryFire
            // runs anyway.
            try
            {
                if (settings.enableEventBlacklist)
                {
                    Log.Message($"[CrimsonKing] TryFire → {fi.def.defName}");

                    if (BlockedIncidents.Contains(fi.def.defName))
                    {
                        Log.Message($"[CrimsonKing] Blocked: {fi.def.defName}");
                        __result = false;
                        return false;
                    }
                }

                // Silence window suppresses ThreatBig events
                if (settings.enableKingWatches &&
                    gc.IsInSilence &&
                    IsBigThreat(fi.def))
                {
                    Log.Message($"[CrimsonKing] Silenced ThreatBig: {fi.def.defName}");
                    __result = false;
                    return false;
                }

                // Detect raid incidents for Seven Brides amplification
                if (settings.enableSevenBrides && IsEnemyRaid(fi.def))
                {
                    gc.OnRaidFired();
                    // With raidsBetweenBrides at 7, a raid becomes a Bride when TotalRaidsFired
                    // reads 7, 14, 21 and so on after OnRaidFired.
                    if (gc.TotalRaidsFired % settings.raidsBetweenBrides == 0)
                    {
                        // fi.parms is reassigned because AmplifyBride builds new parms when they
                        // were null.
                        fi.parms = AmplifyBride(fi.parms, settings);
                        int brideIndex = gc.BridesFired - 1;
                        // Each integration multiplies points only when its expansion is loaded and
                        // brideIndex reaches its threshold; the factors compound, so at index 6
                        // with all four loaded, 1000 points become 1000 × 1.2 × 1.15 × 1.6 × 1.5 =
                        // 3312.
                        CrimsonRoyaltyIntegration.EnhanceBride(fi.parms, brideIndex);
                        CrimsonIdeologyIntegration.EnhanceBride(fi.parms, brideIndex);
                        CrimsonBiotechIntegration.EnhanceBride(fi.parms, brideIndex);
                        CrimsonAnomalyIntegration.EnhanceBride(fi.parms, brideIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[CrimsonKing] Patch_EventFilter error: {ex}");
            }

            return true;
        }

        private static bool IsBigThreat(IncidentDef def) =>
            def.category is { } cat && cat == IncidentCategoryDefOf.ThreatBig;

        private static bool IsEnemyRaid(IncidentDef def)
        {
            if (def == null) return false;
            return typeof(IncidentWorker_Raid).IsAssignableFrom(def.workerClass)
                || def.defName == "RaidEnemy";
        }

        private static IncidentParms AmplifyBride(IncidentParms parms, CrimsonKingSettings s)
        {
            if (parms == null) parms = new IncidentParms();
            // Uses the points already on the parms, or the current default threat points for the
            // target when none are set.
            float basePoints = parms.points > 0f
                ? parms.points
                : StorytellerUtility.DefaultThreatPointsNow(parms.target);
            // Floor of 600 points: 500 × 1.6 gives 800, but 300 × 1.6 gives 480 and is raised to
            // 600. ImmediateAttack makes the raiders assault on arrival.
            parms.points = Math.Max(600f, basePoints * s.bridePointsMul);
            parms.raidStrategy = RaidStrategyDefOf.ImmediateAttack;
            parms.forced = true;
            Log.Message($"[CrimsonKing] Bride amplified → {parms.points:F0} pts");
            return parms;
        }
    }
}
