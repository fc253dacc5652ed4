// Stand-in for the game: it only appends the arguments the launcher gave it to game.log in its own
// folder, so that a start can be checked, and exits.
using System;
using System.IO;

namespace Game
{
    static class Program
    {
        static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game.log");
            File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        }
    }
}
