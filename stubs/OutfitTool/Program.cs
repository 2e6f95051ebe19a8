// Stand-in for the main program OutfitTool.exe, which is not part of these files. It writes the
// arguments it received, one a line, to arguments.txt beside itself, and does nothing more.
using System;
using System.IO;

namespace OutfitTool
{
    internal class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "arguments.txt"), args);
        }
    }
}
