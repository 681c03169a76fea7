// Starts the Ditron register stand-in (DitronDevice.cs) on 127.0.0.1:PORT until it is ended.
using System;
using System.Threading;

namespace DitronStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var device = new DitronDevice(int.Parse(args[0]), DateTime.Now);
            device.Start();
            Console.WriteLine("Ditron stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
