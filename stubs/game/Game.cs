// Stand-in for the game (AlraNo.exe), not the game: it writes the arguments the launcher started
// it with to AlraNo.args.txt beside itself and exits.
using System.IO;

namespace Stubs.Game
{
    public static class Game
    {
        public static void Main(string[] args)
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Game).Assembly.Location), "AlraNo.args.txt"), string.Join(" ", args));
        }
    }
}
