// The host's console entry: starts the stand-in game with the plug-ins named on the command line, then runs one
// typed command a line from standard input until "quit" or the end of input.
using System;
namespace PortableShips.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.Start(args);
            for (string line; (line = System.Console.ReadLine()) != null;)
                if (!Host.Execute(line)) break;
            return 0;
        }
    }
}
