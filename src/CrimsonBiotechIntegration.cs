/*
 * Adds the Biotech expansion's part: a mechanoid-cluster corruption cascade with a points floor,
 * and larger point multipliers for Brides from the fourth on. Both do nothing without the
 * expansion.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace CrimsonKing
{
    public static class CrimsonBiotechIntegration
    {
        // Biotech mechanoids: cluster drop or mech raid
        private const string MechClusterIncident = "MechCluster";

        // ── CORRUPTION CASCADE ───────────────────────────────────────────────
        // Biotech cascade: mechanoid incursion — the King drives metal like a weapon
        public static bool TryFireCascade(Map map)
        {
            if (!DLCHelper.HasBiotech || map == null) return false;

            // Uses 70% of the map's current threat points with a floor of 400: 1000 gives 700,
            // while 500 gives 350 and is raised to 400.
            float pts = StorytellerUtility.DefaultThreatPointsNow(map) * 0.7f;
            pts = System.Math.Max(pts, 400f);

            // Returns false when MechCluster is missing or cannot fire now, and then no letter is
            // sent.
            bool fired = DLCHelper.TryFireNamedIncident(MechClusterIncident, map, pts);
            if (fired)
            {
                Find.LetterStack.ReceiveLetter(
                    "Iron Tide",
                    "The King does not limit Himself to flesh.\n\n" +
                    "A mechanoid cluster drops from the sky — not an invasion, but a demonstration. " +
                    "The machines serve the same master as everything else that wants your colonists dead.",
                    LetterDefOf.ThreatBig);
            }
            return fired;
        }

        // ── BRIDE ENHANCEMENT ────────────────────────────────────────────────
        public static void EnhanceBride(IncidentParms parms, int brideIndex)
        {
            // Index 3 gets 1.25, 4 gets 1.35, 5 gets 1.45, and any higher index 1.6; 1000 points
            // at index 4 become 1350.
            if (!DLCHelper.HasBiotech || brideIndex < 3) return;

            // Biotech adds mechanoids as a layer on Bride 4+
            float factor = brideIndex switch
            {
                3 => 1.25f,
                4 => 1.35f,
                5 => 1.45f,
                _ => 1.6f,
            };
            parms.points = System.Math.Max(parms.points, parms.points * factor);
            Log.Message($"[CrimsonKing] Biotech Bride {brideIndex+1} enhanced → {parms.points:F0} pts");
        }
    }
}
