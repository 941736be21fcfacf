/*
 * Adds the Ideology expansion's part: a cascade that lowers the ideoligion certainty of each free
 * colonist on the map, and a flat points boost for Brides from the third on.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace CrimsonKing
{
    public static class CrimsonIdeologyIntegration
    {
        private const float CertaintyDrain = 0.25f;

        // ── CORRUPTION CASCADE ───────────────────────────────────────────────
        // Erodes ideological certainty of all free colonists — conviction as the target.
        public static bool TryFireCascade(Map map)
        {
            if (!DLCHelper.HasIdeology || map == null) return false;

            int affected = 0;
            foreach (Pawn p in map.mapPawns.FreeColonists)
            {
                if (p.Dead || p.ideo == null) continue;
                // certainty is read and written through Traverse by field name; a pawn whose ideo
                // tracker lacks the field is skipped and not counted.
                Traverse field = Traverse.Create(p.ideo).Field("certainty");
                if (!field.FieldExists()) continue;
                float cur = field.GetValue<float>();
                // A drop of 0.25 clamped at zero: 0.6 becomes 0.35 and 0.1 becomes 0. A pawn
                // already at 0 is still counted as affected.
                float next = UnityEngine.Mathf.Max(0f, cur - CertaintyDrain);
                field.SetValue(next);
                affected++;
            }

            // With no colonist changed, for example on a map without free colonists, no letter is
            // sent and the method returns false.
            if (affected == 0) return false;

            Find.LetterStack.ReceiveLetter(
                "Erosion of Faith",
                "The Crimson King's corruption does not spare the soul.\n\n" +
                $"{affected} colonist{(affected > 1 ? "s have" : " has")} lost certainty in " +
                "their ideoligion. Conviction frays. The beliefs that held them together " +
                "become whispers. The King requires no loyalty — only dissolution.",
                LetterDefOf.NegativeEvent);
            return true;
        }

        // ── BRIDE ENHANCEMENT ────────────────────────────────────────────────
        // Ideology adds a modest points boost from Bride 3 onward
        public static void EnhanceBride(IncidentParms parms, int brideIndex)
        {
            if (!DLCHelper.HasIdeology || brideIndex < 2) return;
            parms.points = System.Math.Max(parms.points, parms.points * 1.15f);
        }
    }
}
