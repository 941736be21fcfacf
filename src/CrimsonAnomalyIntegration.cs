/*
 * Supplies the Anomaly expansion's part of the difficulty features: incidents drawn at random from
 * named pools for the corruption cascade, the Seventh Seal and a delayed void event, an extra King
 * Watches dialog choice, and more points for late Bride raids. Each public method returns early
 * when the expansion is absent. The void choice only records a silence end and a pending void tick
 * on the game component; FireVoidEvent is the separate step that fires from the void pool.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace CrimsonKing
{
    public static class CrimsonAnomalyIntegration
    {
        /// <summary>
        /// Pool entries are incident defNames; one that is missing or cannot fire now is passed
        /// over for the next.
        /// </summary>
        private static readonly List<string> CascadePool = new List<string>
        {
            "NoctolRaid",
            "MetalhorrorImplantation",
            "FleshbeastAttack",
            "VoidShadowRaid",
            "CreepJoinerArrival",
        };

        private static readonly List<string> Seal7Pool = new List<string>
        {
            "VoidProvocation",
            "MetalhorrorImplantation",
            "NoctolRaid",
        };

        private static readonly List<string> VoidWatchPool = new List<string>
        {
            "NoctolRaid",
            "FleshbeastAttack",
            "MetalhorrorImplantation",
            "VoidShadowRaid",
        };

        // ── CORRUPTION CASCADE ───────────────────────────────────────────────
        public static bool TryFireCascade(Map map)
        {
            if (!DLCHelper.HasAnomaly || map == null) return false;
            return TryFireFromPool(CascadePool, map);
        }

        // ── SEVEN BRIDES BOSS INJECTION ──────────────────────────────────────
        public static void TryFireSeal7Event(Map map)
        {
            if (!DLCHelper.HasAnomaly || map == null) return;
            bool fired = TryFireFromPool(Seal7Pool, map);
            if (fired)
            {
                Find.LetterStack.ReceiveLetter(
                    "The Void Opens",
                    "The Seventh Seal does not merely break — it tears a hole.\n\n" +
                    "Something that should not exist steps through. The Crimson King does not come alone. " +
                    "He brings what waits behind the walls of the world.",
                    LetterDefOf.ThreatBig);
            }
        }

        // ── KING WATCHES EXTRA OPTION ────────────────────────────────────────
        // Anomaly adds a third option: "Open ourselves to the Void".
        // Returns the DiaOption, or null if Anomaly is not active.
        public static DiaOption BuildVoidWatchOption(CrimsonKingGameComp comp)
        {
            if (!DLCHelper.HasAnomaly) return null;
            CrimsonKingSettings s = CrimsonKingMod.Settings;
            // The delay is rolled when the option is built, so the letter and the scheduled tick
            // use the same 4 to 6 days; a roll of 5 schedules the void 300000 ticks ahead.
            int daysDelay = Rand.RangeInclusive(4, 6);
            return new DiaOption("Open ourselves to the Void")
            {
                action = () =>
                {
                    // Silence and the void timer both start from the same TicksGame, so with 3
                    // silence days and a 5-day delay the void is due two days after the silence
                    // ends.
                    comp.KingWatchesPending = false;
                    comp.SilenceEndTick     = Find.TickManager.TicksGame + s.silenceDurationDays * GenDate.TicksPerDay;
                    comp.VoidEventPending   = true;
                    comp.VoidEventTick      = Find.TickManager.TicksGame + daysDelay * GenDate.TicksPerDay;
                    Find.LetterStack.ReceiveLetter(
                        "The Void Accepts",
                        $"Your colonists open themselves to the dark between the stars.\n\n" +
                        $"{s.silenceDurationDays} days of silence follow — no raids, no watchers. " +
                        $"The King looks elsewhere.\n\n" +
                        $"But in {daysDelay} days, the Void will collect what it is owed. " +
                        $"There is no debt — only an opening that something will walk through.",
                        LetterDefOf.NeutralEvent);
                },
                resolveTree = true,
            };
        }

        public static void FireVoidEvent(Map map)
        {
            if (!DLCHelper.HasAnomaly || map == null) return;
            TryFireFromPool(VoidWatchPool, map);
        }

        // ── BRIDE ENHANCEMENT ────────────────────────────────────────────────
        public static void EnhanceBride(IncidentParms parms, int brideIndex)
        {
            // Only index 5 and up are changed: index 5 gets 1.3 and any higher index 1.5, so 2000
            // points become 2600 or 3000. Max leaves points unchanged if they were negative.
            if (!DLCHelper.HasAnomaly || brideIndex < 5) return;

            // Bride 6 (index 5) — considerable boost; Bride 7 (index 6) — boss-level
            float factor = brideIndex == 5 ? 1.3f : 1.5f;
            parms.points = System.Math.Max(parms.points, parms.points * factor);
            Log.Message($"[CrimsonKing] Anomaly Bride {brideIndex+1} void-enhanced → {parms.points:F0} pts");
        }

        // ── HELPER ──────────────────────────────────────────────────────────
        private static bool TryFireFromPool(List<string> pool, Map map)
        {
            // Shuffle a copy and try each until one fires
            var shuffled = new List<string>(pool);
            // Copying first leaves the shared static pool in its order; sorting by a fresh random
            // key per entry gives a new try order on each call.
            shuffled.SortBy(_ => Rand.Value);
            foreach (string defName in shuffled)
                if (DLCHelper.TryFireNamedIncident(defName, map))
                    return true;
            return false;
        }
    }
}
