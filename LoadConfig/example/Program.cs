/*
 * Console demo: passes the first argument and a line number to Save_config, then prints the
 * result, the text unlock_config recovers from it, and Serial of the same text; fewer than two
 * arguments throw.
 */
using System;
using LoadConfig;

namespace Example
{
    // Usage: Example.exe <text> <line 1-9>
    class Program
    {
        static void Main(string[] args)
        {
            Load_Config config = new Load_Config();
            string saved = config.Save_config(args[0], args[1]);
            Console.WriteLine("Save_config:   " + saved);
            Console.WriteLine("unlock_config: " + config.unlock_config(saved));
            Console.WriteLine("Serial:        " + config.Serial(args[0]));
        }
    }
}
