// The host's part, in the game's place: starts BepInEx's part (the Chainloader loads WellStocked.dll),
// loads the world, spawns the player, runs frames, and reads the player's actions as typed commands
// (from the keyboard or a piped file), printing what the game would show.
using System;
using System.IO;

namespace Play
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = "game";
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--game") game = args[i + 1];
            Host.Start(game);
            Console.WriteLine("WellStocked is loaded and you stand in the world. Type 'help' for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                Console.WriteLine("> " + line);
                Console.Write(Host.Run(line));
            }
            Host.Stop();
            return 0;
        }
    }
}
