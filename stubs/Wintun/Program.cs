// Stand-in for the tunnel helper (wintun.exe), a device-level program that can't be had here: the
// real one makes a TUN adapter with its driver and carries the traffic to the proxy server. This one
// takes the same arguments (-mtu N -device NAME -loglevel LEVEL -proxy URL), prints them, makes no
// adapter and carries no traffic, and runs until the program ends it (BaseUtils.KillProcess("wintun")).
using System;
using System.Threading;

namespace Wintun
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Console.WriteLine("{0} {1}", args[i], args[i + 1]);
            }
            Console.WriteLine("Tunnel helper stand-in: no adapter is made and no traffic is carried.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
