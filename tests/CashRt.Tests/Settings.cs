using System;
using System.IO;
using System.Windows.Threading;
using CashRt;
using Common.GlobalProperties;
using StandardHelper.Enum;
using Xunit;

// The simulated devices print to standard output, which the tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CashRt.Tests
{
    /// <summary>
    /// Plays the point-of-sale program: fills the settings and builds the register through
    /// CashFactory.
    /// </summary>
    public static class Settings
    {
        public static ICashRt Create(CashRtModel model, string portName, int baudRate, Dispatcher dispatcher, DoDailyClosing doDailyClosing = null, bool withCashDrawer = true)
        {
            GlobalPropertyCash settings = GlobalPropertyCash.Instance();
            settings.SetSetting(CashSetting.CashRtModel, model);
            settings.SetSetting(CashSetting.PortName, portName);
            settings.SetSetting(CashSetting.BaudRate, baudRate);
            settings.SetSetting(CashSetting.WithCashDrawer, withCashDrawer);
            settings.SetSetting(CashSetting.COM, 1);
            return new CashFactory(dispatcher).CreateCashRt(doDailyClosing ?? (() => true));
        }

        /// <summary>
        /// Runs the action and returns what it printed to standard output.
        /// </summary>
        public static string Printed(Action action)
        {
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }
    }
}
