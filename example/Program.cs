using System;
using System.IO;
using System.Linq;

namespace WheresMyLoot.Example
{
    // dotnet run --project example -- [GAME_JSON] [GUID of another loaded plug-in ...]
    // Reads a player's actions from standard input, one a line (see README.md).
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string game = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                          ?? Path.Combine(AppContext.BaseDirectory, "game.json");
            using var host = new Host(Directory.GetCurrentDirectory(), game, args.Where(a => a != game).ToArray());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                Console.Write(host.Do(line));
            }
        }
    }
}
