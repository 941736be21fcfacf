/*
 * Reports which official expansions are loaded and fires an incident by defName on a given map, so
 * expansion content can be requested without hard references to its defs.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace CrimsonKing
{
    public static class DLCHelper
    {
        public static bool HasRoyalty   => ModsConfig.IsActive("Ludeon.RimWorld.Royalty");
        public static bool HasIdeology  => ModsConfig.IsActive("Ludeon.RimWorld.Ideology");
        public static bool HasBiotech   => ModsConfig.IsActive("Ludeon.RimWorld.Biotech");
        public static bool HasAnomaly   => ModsConfig.IsActive("Ludeon.RimWorld.Anomaly");

        /// <summary>Safely fires a named incident if the worker can run now.</summary>
        public static bool TryFireNamedIncident(string defName, Map map, float pointsOverride = -1f)
        {
            if (map == null) return false;
            // GetNamedSilentFail returns null for a def that isn't loaded, so a name absent from
            // the running game yields false rather than an error.
            IncidentDef def = DefDatabase<IncidentDef>.GetNamedSilentFail(defName);
            if (def == null) return false;

            IncidentParms parms = StorytellerUtility.DefaultParmsNow(def.category, map);
            // The override is applied before CanFireNow so the check sees the final points; the -1
            // default keeps the storyteller's points.
            if (pointsOverride > 0f) parms.points = pointsOverride;
            if (!def.Worker.CanFireNow(parms)) return false;

            bool fired = def.Worker.TryExecute(parms);
            if (fired) Log.Message($"[CrimsonKing] DLC incident fired: {defName}");
            return fired;
        }
    }
}
