/*
 * Checks when the factory refuses to build a register and what a built EpsonRT has set up. Blank
 * or whitespace ports, a zero baud rate and an Epson model without a dispatcher all yield null. A
 * valid Epson setup keeps the given closing callback, reads the printer serial, opens both devices
 * at the address and leaves its configuration and registry settings files on disk.
 */
using System.IO;
using System.Windows.Threading;
using CashRt.Epson;
using StandardHelper.Enum;
using Xunit;

namespace CashRt.Tests
{
    public class CashFactoryTests
    {
        [Fact]
        public void NoRegisterForAnEmptyPortOrAZeroBaudRate()
        {
            Assert.Null(Settings.Create(CashRtModel.Epson, "", 9100, Dispatcher.CurrentDispatcher));
            Assert.Null(Settings.Create(CashRtModel.Epson, "127.0.0.1", 0, Dispatcher.CurrentDispatcher));
            Assert.Null(Settings.Create(CashRtModel.Ditron, " ", 9100, null));
        }

        [Fact]
        public void NoEpsonWithoutADispatcher()
        {
            Assert.Null(Settings.Create(CashRtModel.Epson, "127.0.0.1", 9100, null));
        }

        [Fact]
        public void EpsonIsInitialisedThroughTheConfigurationThatInitConfigWrote()
        {
            DoDailyClosing closing = () => true;
            ICashRt cash = null;
            // Printed captures what the devices print while the factory runs, since initialisation
            // opens them.
            string printed = Settings.Printed(() => cash = Settings.Create(CashRtModel.Epson, "127.0.0.1", 9100, Dispatcher.CurrentDispatcher, closing));

            Assert.IsType<EpsonRT>(cash);
            Assert.Same(closing, cash.DoDailyClosing);
            Assert.Equal("IT90012345", cash.SerialPrinter);
            Assert.Contains("FP open at 127.0.0.1", printed);
            Assert.Contains("LD open at 127.0.0.1", printed);
            var config = new Configuration("127.0.0.1");
            // The file on disk must match exactly the content Configuration generates for the same
            // address.
            Assert.Equal(config.GetConfigurationContent(), File.ReadAllText(Path.Combine(config.GetConfigurationPath(), config.GetConfigurationName())));
            var regSettings = new RegSettings("127.0.0.1");
            Assert.True(File.Exists(Path.Combine(regSettings.GetRegSettingsPath(), regSettings.GetRegSettingsName())));
        }
    }
}
