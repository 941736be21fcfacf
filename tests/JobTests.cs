// One short test a job of the mod, each driven as the game drives it.
using System.IO;
using System.Linq;
using CrimsonKingExample;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace CrimsonKing.Tests
{
    public class JobTests : GameTest
    {
        [Fact]
        public void LoadReadsSettingsFileAppliesPatchesAndLogs()
        {
            // The value 5 shows that the settings file written by GameTest was read at load; the
            // default, checked below, is 7.
            Assert.Equal(5, BridesReadAtLoad);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "TryFire");
            // Exactly four methods are patched, and one of them is named TryFire.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
            Assert.Contains("[CrimsonKing] The First Seal stirs. Harmony applied.", Log.Messages);
        }

        [Fact]
        public void SettingsWindowDrawsSavesAndResets()
        {
            Assert.Contains("Raids between each Bride:  7", Host.DrawSettings());
            Host.Run("set Raids between each Bride 4");
            Host.Run("set Seal Breaks false");
            Assert.Equal(4, S.raidsBetweenBrides);
            var reread = new CrimsonKingSettings();
            // Reading the single Mod_ settings file into a fresh object shows the changes were
            // written to disk, not only held in memory.
            Scribe.Load(Directory.GetFiles(Dir, "Mod_*").Single(), reread.ExposeData);
            Assert.Equal(4, reread.raidsBetweenBrides);
            Assert.False(reread.enableSealBreaks);
            // An empty box is how the stub records an unchecked checkbox in Widgets.Drawn.
            Assert.Contains("Seal Breaks  —  Milestone events: [ ]", Host.DrawSettings());
            Host.Run("reset");
            Assert.Equal(7, S.raidsBetweenBrides);
            Assert.True(S.enableSealBreaks);
        }

        [Fact]
        public void GiftIncidentsAreBlocked()
        {
            Assert.False(Host.Fire("WandererJoin"));
            Assert.False(Host.Fire("OrbitalTraderArrival"));
            // Only gift incidents are refused: a neutral one such as PsychicSoothe still fires.
            Assert.True(Host.Fire("PsychicSoothe"));
            Assert.Contains("[CrimsonKing] Blocked: WandererJoin", Log.Messages);
        }

        [Fact]
        public void EveryNthRaidIsABride()
        {
            S.raidsBetweenBrides = 3;
            for (int i = 0; i < 3; i++) Host.Fire("RaidEnemy");
            // With 3 raids between brides, raids one and two go through as plain unforced
            // 500-point raids. The third becomes the bride: 800 points, forced, immediate attack.
            Assert.Equal(2, Find.Storyteller.incidentLog.Count(f => f.parms.points == 500f && !f.parms.forced));
            Assert.Equal(800f, LastIncident.parms.points);
            Assert.Same(RaidStrategyDefOf.ImmediateAttack, LastIncident.parms.raidStrategy);
            Assert.True(LastIncident.parms.forced);
            Assert.Equal(1, LettersLabeled("A Bride Arrives — A'tivik"));
        }

        [Fact]
        public void ExpansionsEnhanceLaterBrides()
        {
            S.raidsBetweenBrides = 3;
            ModsConfig.SetActive("Ludeon.RimWorld.Ideology", true);
            for (int i = 0; i < 9; i++) Host.Fire("RaidEnemy");
            // Nine raids put brides at log positions 2, 5 and 8. With Ideology on, the third bride
            // is raised to 800 × 1.15 = 920, while the second, at position 5, stays at 800.
            Assert.Equal(800f * 1.15f, LastIncident.parms.points, 2);
            Assert.Equal(800f, Find.Storyteller.incidentLog[5].parms.points);
        }

        [Fact]
        public void SufferingBuildsCorruptionThatCascades()
        {
            Host.Run("kill Ada");
            Host.Run("break Bram");
            Host.Run("down Cora");
            // One death, one break and one downing add 35 + 15 + 8 = 58.
            Assert.Equal(35f + 15f + 8f, Comp.CorruptionLevel);
            S.corruptionThreshold = 50f;
            Host.Ticks(1);
            // Once the threshold is lowered to 50, the next tick sees 58 and leaves 58 − 50 = 8,
            // along with one cascade letter and one cascade incident.
            Assert.Equal(8f, Comp.CorruptionLevel);
            Assert.Equal(1, LettersLabeled("Corruption Cascade"));
            Assert.Contains(LastIncident.def.defName, new[] { "MassHysteria", "PsychicDrone", "PsychicSoothe" });
            Host.Ticks(GenDate.TicksPerDay);
            // One day of decay takes 1.5 off, so the level falls from 8 to 6.5.
            Assert.Equal(6.5f, Comp.CorruptionLevel);
        }

        [Fact]
        public void ExpansionCascadeReplacesTheVanillaOne()
        {
            ModsConfig.SetActive("Ludeon.RimWorld.Anomaly", true);
            S.corruptionThreshold = 50f;
            Rand.Seed = 1;
            // Each round kills two colonists and waits three days, stopping as soon as any
            // incident is logged. The fixed seed keeps the run repeatable, and at most four rounds
            // are tried.
            for (int i = 0; i < 4 && Find.Storyteller.incidentLog.Count == 0; i++)
            {
                Host.Run("kill " + HomeMap.mapPawns.FreeColonists[0].Name);
                Host.Run("kill " + HomeMap.mapPawns.FreeColonists[0].Name);
                Host.Ticks(3 * GenDate.TicksPerDay);
            }
            Assert.Contains(LastIncident.def.defName, new[] { "NoctolRaid", "MetalhorrorImplantation", "FleshbeastAttack", "VoidShadowRaid", "CreepJoinerArrival" });
            // With Anomaly on, the cascade is one of that expansion's incidents, and the vanilla
            // cascade letter is never sent.
            Assert.Equal(0, LettersLabeled("Corruption Cascade"));
        }

        [Fact]
        public void SealsOpenWithTheirEffects()
        {
            ModsConfig.SetActive("Ludeon.RimWorld.Anomaly", true);
            var pirates = Find.FactionManager.AllFactions.Single(f => f.Name == "Pirates");
            // Loads a save at day 270 with no seals recorded, so the next tick opens every seal.
            LoadAtDay(270);
            Host.Ticks(1);
            // Seven seal letters: those starting with "The ", minus the King and Void letters.
            Assert.Equal(7, LettersLabeled("The ") - LettersLabeled("The King") - LettersLabeled("The Void"));
            var pawns = HomeMap.mapPawns.FreeColonists;
            Assert.Equal("CatatonicBreakdown", pawns.Select(p => p.mindState.mentalStateHandler.CurState?.def.defName).First(n => n != null && n != "Berserk"));
            Assert.All(pawns, p => Assert.True(p.health.hediffSet.HasHediff(HediffDefOf.FoodPoisoning)));
            Assert.Equal(6, HomeMap.listerThings.AllThings.Count(t => t.def == ThingDefOf.MealSimple));
            Assert.All(pawns, p => Assert.Empty(p.relations.DirectRelations));
            Assert.Equal(-20, pirates.GoodwillWith(Faction.OfPlayer));
            // The silver and gold stacks on the map must read 300, 45 and 24, in listing order.
            Assert.Equal(new[] { 300, 45, 24 }, HomeMap.listerThings.AllThings.Where(t => t.def == ThingDefOf.Silver || t.def == ThingDefOf.Gold).Select(t => t.stackCount));
            Assert.Equal(1, LettersLabeled("The King's Tithe"));
            // Two or three colonists go berserk, and every colonist without a mental state must
            // carry a bruise on the head.
            Assert.InRange(pawns.Count(p => p.mindState.mentalStateHandler.CurState?.def == MentalStateDefOf.Berserk), 2, 3);
            Assert.All(pawns.Where(p => !p.InMentalState), p => Assert.Equal(BodyPartRecord.Head, p.health.hediffSet.GetFirstHediffOfDef(HediffDefOf.Bruise).Part));
            var raids = Find.Storyteller.incidentLog.Where(f => f.def == IncidentDefOf.RaidEnemy).Select(f => f.parms.points);
            // Exactly two raids are logged, at 700 and then 1000 points.
            Assert.Equal(new[] { 700f, 1000f }, raids);
            Assert.Equal(1, LettersLabeled("The Void Opens"));
        }

        [Fact]
        public void SeventhSealBruisesTheHeadsOfColonistsFreeOfAMentalState()
        {
            // Six True entries mark the first six seals as already open, so only the seventh opens
            // on the next tick.
            LoadAtDay(270, "<sealsOpened>" + string.Concat(Enumerable.Repeat("<li>True</li>", 6)) + "</sealsOpened>");
            Host.Ticks(1);
            var bruised = HomeMap.mapPawns.FreeColonists.Where(p => !p.InMentalState).ToList();
            // Three colonists are free of a mental state after the tick, and each one has its
            // bruise on the head.
            Assert.Equal(3, bruised.Count);
            Assert.All(bruised, p => Assert.Equal(BodyPartRecord.Head, p.health.hediffSet.GetFirstHediffOfDef(HediffDefOf.Bruise).Part));
        }

        [Fact]
        public void DefianceSendsThePunishmentRaid()
        {
            OpenWatchesAndPick("Defy", "So be it.");
            Assert.Empty(Find.WindowStack.Windows);
            // The punishment raid arrives exactly two days after the choice: nothing one tick
            // before, then an 800-point forced raid on the next tick.
            Host.Ticks(2 * GenDate.TicksPerDay - 1);
            Assert.Empty(Find.Storyteller.incidentLog);
            Host.Ticks(1);
            Assert.Equal(800f, LastIncident.parms.points);
            Assert.True(LastIncident.parms.forced);
        }

        [Fact]
        public void SubmissionSilencesBigThreatsAndBringsDebt()
        {
            OpenWatchesAndPick("Submit", "We accept");
            // Submitting adds 8 days of debt. Raids are refused while the silence lasts and fire
            // again once silenceDurationDays have passed.
            Assert.False(Host.Fire("RaidEnemy"));
            Assert.True(Host.Fire("PsychicSoothe"));
            Assert.Equal(8f, Comp.SubmissionDebtDays);
            Host.Ticks(S.silenceDurationDays * GenDate.TicksPerDay);
            Assert.True(Host.Fire("RaidEnemy"));
        }

        [Fact]
        public void RoyaltyTributeShocksThePsycasters()
        {
            ModsConfig.SetActive("Ludeon.RimWorld.Royalty", true);
            // The Royalty option names a colonist in brackets. Picking it shocks that colonist and
            // starts the silence without adding debt.
            OpenWatchesAndPick("Offer their focus as tribute  [Esme]");
            Assert.True(Host.Colonist("Esme").health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamed("PsychicShock")));
            Assert.True(Comp.IsInSilence);
            Assert.Equal(0f, Comp.SubmissionDebtDays);
        }

        [Fact]
        public void TheVoidCollectsDaysLater()
        {
            ModsConfig.SetActive("Ludeon.RimWorld.Anomaly", true);
            OpenWatchesAndPick("Open ourselves to the Void");
            Assert.True(Comp.IsInSilence);
            // Six days are enough for the pending void event to fire as one of the Anomaly
            // threats.
            Host.Ticks(6 * GenDate.TicksPerDay);
            Assert.False(Comp.VoidEventPending);
            Assert.Contains(LastIncident.def.defName, new[] { "NoctolRaid", "FleshbeastAttack", "MetalhorrorImplantation", "VoidShadowRaid" });
        }

        [Fact]
        public void DebtDrainsADayADayIntoAdaptDays()
        {
            OpenWatchesAndPick("Submit", "We accept");
            Host.Ticks(3 * GenDate.TicksPerDay);
            // Three days take the debt from 8 to 5 and add the same three days to adaptation.
            Assert.Equal(5f, Comp.SubmissionDebtDays);
            Assert.Equal(3f, Find.StoryWatcher.watcherAdaptation.AdaptDays);
            Assert.Equal(515f, StorytellerUtility.DefaultThreatPointsNow(HomeMap));
        }

        [Fact]
        public void VictoryComesThreeDaysAfterTheSeventhSeal()
        {
            LoadAtDay(270);
            Host.Ticks(3 * GenDate.TicksPerDay);
            // No victory letter has arrived three days into the loaded game; one has arrived by
            // day five.
            Assert.Equal(0, LettersLabeled("The King Acknowledges You"));
            Host.Ticks(2 * GenDate.TicksPerDay);
            Assert.Equal(1, LettersLabeled("The King Acknowledges You"));
        }

        [Fact]
        public void HudShowsTheComponentState()
        {
            OpenWatchesAndPick("Submit", "We accept");
            Host.Run("kill Ada");
            var hud = Host.DrawHud();
            // One kill shows as 35 of 100 corruption; the debt and silence lines come from
            // submitting.
            Assert.Contains("Corruption   35 / 100", hud);
            Assert.Contains("Debt   8.0 days", hud);
            Assert.Contains("Silence   3.0 days remaining", hud);
            // The first seal's tooltip gives its name, its state and the day it breaks.
            Assert.Contains("tip: Seal 1 — Sloth — intact (breaks day 30)", hud);
        }

        [Fact]
        public void SaveAndLoadKeepEveryField()
        {
            // Builds up state before saving: corruption from a kill, a bride on every raid, a
            // defiance, and then 31 days from day 0 so that day 30 has passed.
            Host.Run("kill Ada");
            S.raidsBetweenBrides = 1;
            Host.Fire("RaidEnemy");
            OpenWatchesAndPick("Defy", "So be it.");
            LoadAtDay(0);
            Host.Ticks(31 * GenDate.TicksPerDay);
            string path = Path.Combine(Dir, "save.xml");
            var fields = AccessTools.GetDeclaredFields(typeof(CrimsonKingGameComp)).Where(f => !f.IsStatic).ToList();
            // Writes out each instance field in declaration order. Collections other than strings
            // are joined item by item, because their own ToString would not show their contents.
            string Dump(CrimsonKingGameComp c) => string.Join("|", fields.Select(f => f.GetValue(c) is System.Collections.IEnumerable e && !(e is string) ? string.Join(",", e.Cast<object>()) : f.GetValue(c)));
            string before = Dump(Comp);
            Current.Game.Save(path);
            Current.Game.Load(path);
            Assert.Equal(before, Dump(Comp));
            // The dump must hold at least one True, so the round trip is checked on a set flag and
            // not only on default values.
            Assert.Contains("True", before);
        }
    }
}
