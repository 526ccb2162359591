using System;

namespace RecyclerHost
{
    /// <summary>Starts the game with the plug-in loaded, then runs one command a line from standard input.</summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new GameHost();
            Console.WriteLine("Type commands, one a line (e.g. 'at workbench', 'tab recycle', 'show'); an empty input ends.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
            }
        }
    }
}
