// The rules the jobs rest on: floors, caps, cooldowns, schedules, rounding, the storyteller gate and one-shot events.
using System.IO;
using System.Linq;
using CrimsonKingExample;
using RimWorld;
using Verse;
using Xunit;

namespace CrimsonKing.Tests
{
    /// <summary>
    /// Each test sets its options on S and drives the game through Host, then reads back state from
    /// Comp, the incident log or the letter stack.
    /// </summary>
    public class RuleTests : GameTest
    {
        [Fact]
        public void BrideHasAFloorOf600Points()
        {
            // With three raids between brides and three colonists killed, the third raid fired is
            // expected to be the bride.
            S.raidsBetweenBrides = 3;
            foreach (string name in new[] { "Ada", "Bram", "Cora" }) Host.Run("kill " + name);
            for (int i = 0; i < 3; i++) Host.Fire("RaidEnemy");
            Assert.Equal(200f, Find.Storyteller.incidentLog[0].parms.points);
            // The first raid logs 200 points, but the bride is raised to the 600 floor.
            Assert.Equal(600f, LastIncident.parms.points);
        }

        [Fact]
        public void CorruptionNeedsItsToggleAndDecaysNoLowerThanZero()
        {
            S.corruptionThreshold = 50f;
            S.enableCorruptionTracker = false;
            Host.Run("kill Ada");
            // With the tracker off, a kill leaves the level at zero.
            Assert.Equal(0f, Comp.CorruptionLevel);
            S.enableCorruptionTracker = true;
            Host.Run("break Bram");
            Host.Run("down Cora");
            // A break plus a downing add up to 23 with the tracker on.
            Assert.Equal(23f, Comp.CorruptionLevel);
            S.corruptionDecayPerDay = 5f;
            Host.Ticks(5 * GenDate.TicksPerDay);
            // Five days at 5 per day would remove 25, which is 2 more than the 23 present, so the
            // level stops at zero.
            Assert.Equal(0f, Comp.CorruptionLevel);
        }

        [Fact]
        public void CorruptionCapAndCascadeCooldown()
        {
            S.corruptionThreshold = 50f;
            S.corruptionDecayPerDay = 0f;
            foreach (string name in new[] { "Ada", "Bram", "Cora", "Dov", "Esme" }) Host.Run("kill " + name);
            // Five kills with no decay stop at the 150 cap.
            Assert.Equal(150f, Comp.CorruptionLevel);
            Host.Ticks(3 * GenDate.TicksPerDay);
            Assert.Equal(1, LettersLabeled("Corruption Cascade"));
            // Within three days, one cascade fires and the level ends at 100.
            Assert.Equal(100f, Comp.CorruptionLevel);
            Host.Ticks(1);
            // One tick later, with the level still above the threshold of 50, a second cascade
            // fires.
            Assert.Equal(2, LettersLabeled("Corruption Cascade"));
        }

        [Fact]
        public void PassedSealsOpenAtOnceAndLaterOnesWait()
        {
            LoadAtDay(130);
            // Every seal whose day is already past at day 130 opens on the first tick, in this
            // order.
            Host.Ticks(1);
            Assert.Equal(new[] { "Sloth", "Gluttony", "Lust", "Envy" },
                Find.LetterStack.letters.Where(l => l.label.Contains(" Seal — ")).Select(l => l.label.Split(' ').Last()));
            Host.Ticks(1);
            // A second tick adds no new seal letters; the count stays at four.
            Assert.Equal(4, LettersLabeled("The ") - LettersLabeled("The King"));
        }

        [Fact]
        public void TitheTakesAtLeastOneFromEachStack()
        {
            // Existing silver and gold are removed so that only the two stacks spawned below are
            // counted.
            foreach (Thing t in HomeMap.listerThings.AllThings.Where(t => t.def == ThingDefOf.Silver || t.def == ThingDefOf.Gold).ToList()) t.Destroy();
            GenSpawn.Spawn(new Thing { def = ThingDefOf.Silver, stackCount = 2 }, HomeMap);
            GenSpawn.Spawn(new Thing { def = ThingDefOf.Gold, stackCount = 1 }, HomeMap);
            LoadAtDay(210);
            Host.Ticks(1);
            // Silver goes from 2 to 1 and the single gold is taken whole, so only a one-silver
            // stack remains.
            Assert.Equal(new[] { 1 }, HomeMap.listerThings.AllThings.Where(t => t.def == ThingDefOf.Silver || t.def == ThingDefOf.Gold).Select(t => t.stackCount));
            Assert.Contains("1 silver and 1 gold were taken.", Find.LetterStack.letters.Single(l => l.label == "The King's Tithe").text);
        }

        [Fact]
        public void BlacklistSilenceAndCorruptionActOnlyUnderTheCrimsonKing()
        {
            Host.StartGame(new StorytellerDef { defName = "Other" });
            // Silence is set, yet both incidents below must still fire under another storyteller.
            Comp.SilenceEndTick = 1000;
            Assert.True(Host.Fire("WandererJoin"));
            Assert.True(Host.Fire("RaidEnemy"));
            Host.Run("kill Ada");
            Host.Ticks(GenDate.TicksPerDay * 16);
            Assert.Equal(0, Comp.TotalRaidsFired);
            Assert.Equal(0f, Comp.CorruptionLevel);
            Assert.Empty(Find.WindowStack.Windows);
        }

        [Fact]
        public void PendingEventsFireOnceAcrossAReload()
        {
            string path = Path.Combine(Dir, "once.xml");
            OpenWatchesAndPick("Defy", "So be it.");
            Host.Ticks(2 * GenDate.TicksPerDay);
            Current.Game.Save(path);
            Current.Game.Load(path);
            Host.Ticks(2 * GenDate.TicksPerDay);
            // Saving and reloading mid-wait must not queue the Defy consequence a second time.
            Assert.Single(Find.Storyteller.incidentLog);
            LoadAtDay(270);
            Host.Ticks(3 * GenDate.TicksPerDay);
            Current.Game.Save(path);
            Current.Game.Load(path);
            Host.Ticks(2 * GenDate.TicksPerDay);
            // The acknowledgement from day 270 appears once, even after a reload.
            Assert.Equal(1, LettersLabeled("The King Acknowledges You"));
        }
    }
}
