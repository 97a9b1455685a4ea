using System;
using System.IO;
using System.Linq;

namespace GangBeastsAI.Example
{
    // The start: plays the game's part. Builds the player, loads the mod, then runs one command a line
    // from standard input (see README).
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(Directory.GetCurrentDirectory(), args.Contains("--ragdollplayer"));
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line);
        }
    }
}
