/*
 * A stand-in for the game's exe (the game itself is not rebuilt here): it writes the arguments it
 * was started with to args.txt beside itself, one a line, and exits.
 */
using System.IO;

namespace Stubs
{
    static class Game
    {
        static void Main(string[] args)
        {
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(Game).Assembly.Location), "args.txt"), args);
        }
    }
}
