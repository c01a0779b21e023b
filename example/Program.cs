using System.IO;

namespace Example
{
    static class Program
    {
        // Reads commands, one to a line, until the input ends. Commands from a file are echoed.
        static void Main()
        {
            using var host = new Host(Directory.GetCurrentDirectory());
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (System.Console.IsInputRedirected && line.Trim().Length > 0) System.Console.WriteLine("> " + line);
                host.Run(line);
            }
        }
    }
}
