// Stand-in for the setup program that the update server hands out: it only tells where it was started from.
using System;
using System.IO;
using System.Reflection;

namespace SetupStandIn
{
    public static class Program
    {
        public static void Main()
        {
            string line = "Setup stand-in started from " + Assembly.GetEntryAssembly().Location;
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "setup-stand-in.log"), line + Environment.NewLine);
        }
    }
}
