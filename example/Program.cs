// Starts the mod on the stand-in of the game and reads commands from standard input.
using System;
using System.IO;
using System.Linq;
using CrimsonKing;
using RimWorld;
using Verse;

namespace CrimsonKingExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The first argument is the mod's root folder, or the current directory when it is
            // absent; the second, if given, moves the config folder before the mod loads, so the
            // settings files live there.
            string modRoot = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
            if (args.Length > 1) GenFilePaths.ConfigFolderPath = args[1];
            Host.LoadMod(modRoot);
            Host.StartGame(DefDatabase<StorytellerDef>.GetNamed(CrimsonKingMod.StorytellerDefName));
            Console.WriteLine("Colonists: " + string.Join(", ", Find.AnyPlayerHomeMap.mapPawns.FreeColonists.Select(p => p.Name)));
            Console.WriteLine("Commands: tick N, days N, fire DEF, kill|down|break NAME, pick N, dlc PACKAGEID, settings, hud, " +
                              "set LABEL VALUE, reset, save FILE, load FILE, state, quit");
            // A blank command prints what startup produced: letters, log lines and any open
            // dialog.
            foreach (string line in Host.Run("")) Console.WriteLine(line);
            string input;
            // Stops at end of input or on quit; every other line runs one command.
            while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
                foreach (string line in Host.Run(input)) Console.WriteLine(line);
        }
    }
}
