// Starts the VR host stand-in (see Host.cs) on 127.0.0.1 until Ctrl+C.
// Arguments: screenshots to serve, each as LAYER=FILE (layers -1 to 4), e.g. 0=shot1.bmp 0=shot2.bmp
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace VrHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            var screenshots = args.Select(arg => arg.Split('=', 2))
                                  .GroupBy(pair => int.Parse(pair[0]), pair => pair[1])
                                  .ToDictionary(group => group.Key, group => group.ToArray());
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (var host = new Host(IPAddress.Loopback, screenshots))
            {
                host.Start();
                stop.Wait();
            }
        }
    }
}
