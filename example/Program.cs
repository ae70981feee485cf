using System;
using System.IO;

namespace AngelColgante.Example
{
    /// <summary>
    /// Starts the game with the mod and plays the commands of the file named on the command line,
    /// or of standard input, one a line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Game game = new Game();
            int failed = 0;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    if (!game.Run(line)) failed++;
                }
                catch (Exception e)
                {
                    Console.WriteLine($"command failed: {line.Trim()}: {e.Message}");
                    failed++;
                }
            }
            return failed == 0 ? 0 : 1;
        }
    }
}
