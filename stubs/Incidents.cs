/*
 * Stand-in of the game's API (storyteller, incidents, letters), not the game: TryFire runs the
 * incident's worker; each executed incident is kept in the storyteller's incident log with its
 * parms, and its worker sends a letter; letters received are kept on the stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;

namespace RimWorld
{
    public class Storyteller
    {
        public StorytellerDef def;
        public readonly List<FiringIncident> incidentLog = new List<FiringIncident>();

        public Storyteller(StorytellerDef def) { this.def = def; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFire(FiringIncident fi)
        {
            if (!fi.def.Worker.CanFireNow(fi.parms)) return false;
            return fi.def.Worker.TryExecute(fi.parms);
        }
    }

    public class StoryWatcher
    {
        public readonly StoryWatcher_Adaptation watcherAdaptation = new StoryWatcher_Adaptation();
    }

    public class StoryWatcher_Adaptation
    {
        private float adaptDays;
        public float AdaptDays => adaptDays;
        public void ExposeData() => Scribe_Values.Look(ref adaptDays, "adaptDays", 0f);
    }

    public class FiringIncident
    {
        public IncidentDef def;
        public IncidentParms parms;

        public FiringIncident(IncidentDef def, IncidentParms parms)
        {
            this.def = def;
            this.parms = parms;
        }
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public float points = -1f;
        public RaidStrategyDef raidStrategy;
        public bool forced;
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        /// <summary>
        /// Only a target is required here; the game's check also weighs conditions such as refire
        /// delays and the worker's own requirements.
        /// </summary>
        public virtual bool CanFireNow(IncidentParms parms) => parms?.target != null;

        public bool TryExecute(IncidentParms parms)
        {
            if (!TryExecuteWorker(parms)) return false;
            Find.Storyteller.incidentLog.Add(new FiringIncident(def, parms));
            return true;
        }

        protected virtual bool TryExecuteWorker(IncidentParms parms)
        {
            Find.LetterStack.ReceiveLetter(def.label, $"{def.label} happens ({parms.points:F0} points).", LetterDefOf.NeutralEvent);
            return true;
        }
    }

    public class IncidentWorker_Raid : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Find.LetterStack.ReceiveLetter("Raid",
                $"Raiders arrive: {parms.points:F0} points, strategy {parms.raidStrategy?.defName ?? "unset"}" +
                (parms.forced ? ", forced." : "."), LetterDefOf.ThreatBig);
            return true;
        }
    }

    public class IncidentWorker_RaidEnemy : IncidentWorker_Raid { }

    public static class StorytellerUtility
    {
        /// <summary>100 points a free colonist on the map, 1% more a day of the storyteller's adaptation; at least 35.</summary>
        public static float DefaultThreatPointsNow(IIncidentTarget target)
        {
            int colonists = (target as Map)?.mapPawns.FreeColonists.Count ?? 0;
            // The game's points instead follow colony wealth, colonist count and difficulty.
            return Math.Max(35f, colonists * 100f * (1f + Find.StoryWatcher.watcherAdaptation.AdaptDays / 100f));
        }

        public static IncidentParms DefaultParmsNow(IncidentCategoryDef incCat, IIncidentTarget target) =>
            new IncidentParms { target = target, points = DefaultThreatPointsNow(target) };
    }
}

namespace Verse
{
    using RimWorld;

    public class Letter
    {
        public string label;
        public string text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public class LookTargets
    {
        public readonly List<Thing> targets;
        public LookTargets(params Thing[] things) { targets = things.ToList(); }
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
            letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
    }
}
