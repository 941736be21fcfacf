/*
 * Adds the Royalty expansion's part: a cascade that gives psychic shock to one psycaster, a King
 * Watches option that shocks the psycasters on one home map in exchange for a silence window, and
 * a points boost for Brides from the fifth on. Psycasters are free colonists carrying the
 * PsychicAmplifier hediff. Both hediff defs are looked up by name, so if either is missing the
 * cascade and the option back out.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace CrimsonKing
{
    public static class CrimsonRoyaltyIntegration
    {
        private const string PsylinkHediff = "PsychicAmplifier";
        private const string ShockHediff   = "PsychicShock";

        // ── CORRUPTION CASCADE ───────────────────────────────────────────────
        // Guaranteed psychic feedback: psycasters get an immediate PsychicShock.
        public static bool TryFireCascade(Map map)
        {
            if (!DLCHelper.HasRoyalty || map == null) return false;

            HediffDef psylinkDef = DefDatabase<HediffDef>.GetNamedSilentFail(PsylinkHediff);
            HediffDef shockDef   = DefDatabase<HediffDef>.GetNamedSilentFail(ShockHediff);
            if (psylinkDef == null || shockDef == null) return false;

            // Target the highest-severity psycaster as the feedback focal point
            Pawn target = map.mapPawns.FreeColonists
                .Where(p => p.health.hediffSet.HasHediff(psylinkDef) && !p.Dead)
                .OrderByDescending(p => p.health.hediffSet.GetFirstHediffOfDef(psylinkDef)?.Severity ?? 0f)
                .FirstOrDefault();

            // Ties in severity keep the colonist who comes first in FreeColonists, since
            // OrderByDescending is a stable sort; with no psycaster the cascade returns false.
            if (target == null) return false;

            // Only this one pawn is shocked, unlike the tribute option.
            target.health.AddHediff(shockDef);
            Find.LetterStack.ReceiveLetter(
                "The King Reaches Through",
                $"The Crimson King's attention narrows on {target.LabelShort}. " +
                "Their psychic link — the gift that elevates them above ordinary flesh — " +
                "becomes a conduit for His influence. " +
                "The shock is total and immediate.\n\n" +
                "Their mind will recover. Whether their nerve will is another question.",
                LetterDefOf.NegativeEvent,
                new LookTargets(target));
            return true;
        }

        // ── KING WATCHES EXTRA OPTION ────────────────────────────────────────
        // Returns a DiaOption for the psycaster tribute choice, or null if
        // Royalty is not active or no psycasters are available.
        public static DiaOption BuildWatchOption(CrimsonKingGameComp comp)
        {
            if (!DLCHelper.HasRoyalty) return null;

            // AnyPlayerHomeMap picks one home map; psycasters on other maps are neither listed nor
            // shocked.
            Map map = Find.AnyPlayerHomeMap;
            if (map == null) return null;

            HediffDef psylinkDef = DefDatabase<HediffDef>.GetNamedSilentFail(PsylinkHediff);
            HediffDef shockDef   = DefDatabase<HediffDef>.GetNamedSilentFail(ShockHediff);
            if (psylinkDef == null || shockDef == null) return null;

            // The list is taken when the option is built, and the action shocks exactly these
            // pawns, whatever has changed before the player chooses.
            var psycasters = map.mapPawns.FreeColonists
                .Where(p => p.health.hediffSet.HasHediff(psylinkDef) && !p.Dead)
                .ToList();
            if (psycasters.Count == 0) return null;

            CrimsonKingSettings s = CrimsonKingMod.Settings;
            // The same names string labels the option and fills the letter; two psycasters give
            // "[A, B]" in the label.
            string names = string.Join(", ", psycasters.Select(p => p.LabelShort));

            return new DiaOption(
                "Offer their focus as tribute  [" + names + "]")
            {
                action = () =>
                {
                    // The shock def is looked up again at choice time; if it is gone, nobody is
                    // shocked but the silence still starts.
                    HediffDef localShockDef = DefDatabase<HediffDef>.GetNamedSilentFail(ShockHediff);
                    if (localShockDef != null)
                        foreach (Pawn p in psycasters)
                            p.health.AddHediff(localShockDef);

                    comp.KingWatchesPending = false;
                    // The silence ends silenceDurationDays × 60000 ticks after the choice, 180000
                    // ticks at the default of 3 days.
                    comp.SilenceEndTick = Find.TickManager.TicksGame + s.silenceDurationDays * GenDate.TicksPerDay;

                    Find.LetterStack.ReceiveLetter(
                        "The King Accepts",
                        $"Your psycasters offered their focus as tribute.\n\n" +
                        $"{names} — each one struck with psychic shock.\n\n" +
                        $"The King is satisfied. {s.silenceDurationDays} days of silence follow. " +
                        "No debt. He took what He wanted directly.",
                        LetterDefOf.NeutralEvent);
                },
                resolveTree = true,
            };
        }

        // ── BRIDE ENHANCEMENT ────────────────────────────────────────────────
        public static void EnhanceBride(IncidentParms parms, int brideIndex)
        {
            // Index 4 and up, the fifth Bride on, gets ×1.2, so 1500 points become 1800.
            if (!DLCHelper.HasRoyalty || brideIndex < 4) return;
            parms.points = System.Math.Max(parms.points, parms.points * 1.2f);
        }
    }
}
