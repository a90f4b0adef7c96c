// Stand-in for the telescope mount (device) used to run TMount without hardware. Entry point:
//   MountSimulator.exe [address] [port]     (default 127.0.0.1 8080, the port TMount's Wi-Fi link uses)
// Prints one line once it listens, then runs until the process is killed.
using System;
using System.Net;
using System.Threading;

namespace MountSimulator
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            int port = 8080;
            if (args.Length > 2 ||
                (args.Length > 0 && !IPAddress.TryParse(args[0], out address)) ||
                (args.Length > 1 && (!int.TryParse(args[1], out port) || port < 0 || port > 65535)))
            {
                Console.Error.WriteLine("usage: MountSimulator.exe [address] [port]   (default 127.0.0.1 8080)");
                return 2;
            }

            var simulator = new MountSimulator(address, port);
            simulator.Start();
            Console.WriteLine("MountSimulator listening on {0}:{1}", address, simulator.Port);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
