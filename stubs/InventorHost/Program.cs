// The example that plays the host program's part, and no more: it opens the model file named on
// its command line, loads the add-in as the host would, and reads the user's commands from
// standard input, one a line (see README).
using System;

namespace InventorHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono InventorHost.exe MODEL");
                return 2;
            }
            Host host = Host.Open(args[0]);
            Console.WriteLine(host.Start());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                {
                    Console.Write(host.Execute(line));
                }
            }
            Console.WriteLine(host.Stop());
            return 0;
        }
    }
}
