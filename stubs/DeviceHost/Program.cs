// The device host's start: `DeviceHost [--device FOLDER]` runs the app on a phone whose storage is
// FOLDER (default: ./device), reads commands from standard input and prints the screen.
using System;

namespace DeviceHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int device = Array.IndexOf(args, "--device");
            Host host = Host.Start(device >= 0 ? args[device + 1] : "device");
            host.Screen();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine($"> {line}");
                    host.Execute(line);
                }
            }
        }
    }
}
