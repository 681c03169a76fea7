using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using DitronStandIn;
using StandardHelper.Enum;

namespace CashRt.Tests
{
    /// <summary>
    /// A Ditron stand-in on a free loopback port and the DitronWecStream that CashFactory builds
    /// for it.
    /// </summary>
    public sealed class DitronRegister : IDisposable
    {
        public const string Serial = "96DTR012345";

        public DitronRegister() : this(DateTime.Now)
        {
        }

        internal DitronRegister(DateTime lastFiscalClose)
        {
            Device = new DitronDevice(0, lastFiscalClose, Serial);
            Device.Start();
            Cash = (DitronWecStream)Settings.Create(CashRtModel.Ditron, "127.0.0.1", Device.Port, Dispatcher.CurrentDispatcher);
        }

        public DitronDevice Device { get; private set; }
        public DitronWecStream Cash { get; private set; }

        /// <summary>
        /// The lines that the device receives while the action runs, less the polling loop's.
        /// </summary>
        public List<string> Sent(Action action)
        {
            int from = Device.Received().Length;
            action();
            return Device.Received().Skip(from).Where(l => l != "KEEPALIVE" && l != "INFO CODICE=1371").ToList();
        }

        public void Dispose()
        {
            Cash.Close();
            Device.Stop();
        }
    }
}
