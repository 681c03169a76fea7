// Uses CashRt as its point-of-sale program does:
//   dotnet run --project example -- Ditron 127.0.0.1 PORT   against the Ditron stand-in
//   dotnet run --project example -- Epson 127.0.0.1         against the simulated Epson printer
using System;
using System.Windows.Threading;
using Common.GlobalProperties;
using StandardHelper.Enum;
using StandardHelper.Models;

namespace CashRt.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The register is created from these shared settings, so every value is written before
            // the factory is built.
            GlobalPropertyCash settings = GlobalPropertyCash.Instance();
            // args[0] must name a CashRtModel member and args[1] must be present; Enum.Parse and
            // the array indexer throw otherwise.
            settings.SetSetting(CashSetting.CashRtModel, (CashRtModel)Enum.Parse(typeof(CashRtModel), args[0]));
            settings.SetSetting(CashSetting.PortName, args[1]);
            // A third argument, when given, is stored as the baud rate; without it 9600 is used.
            settings.SetSetting(CashSetting.BaudRate, args.Length > 2 ? int.Parse(args[2]) : 9600);
            settings.SetSetting(CashSetting.WithCashDrawer, true);
            settings.SetSetting(CashSetting.COM, 1);

            // The lambda becomes the register's DoDailyClosing callback; a null result means these
            // settings produced no register.
            ICashRt cash = new CashFactory(Dispatcher.CurrentDispatcher).CreateCashRt(() => true);
            if (cash == null)
            {
                Console.WriteLine("No register was created from these settings.");
                return 1;
            }

            cash.SendToDisplay("Cassa 1", "", "Totale", "22.50");
            var rows = new[]
            {
                new SellRow { Description = "Pane", Department = 2, Quantity = 1, Price = 2.50, Vat = 0.04 },
                new SellRow { Description = "Vino", Department = 5, Quantity = 2, Price = 20.00, Vat = 0.22 },
            };
            // Price is the row total, so the rows add up to 2.50 + 20.00 = 22.50, which card 20.00
            // and cash 2.50 cover exactly.
            var payments = new Payments { Total = 22.50, TotalCard = 20.00, TotalCash = 2.50 };
            if (!cash.Sell(rows, payments, null, out string ticketNo))
            {
                Console.WriteLine("The register refused the sale.");
                return 1;
            }
            Console.WriteLine("Ticket number: " + ticketNo);
            // The fiscal total is in cents, so this sale alone adds 2250.
            Console.WriteLine("Fiscal total (cents): " + cash.GetFiscalTotal());
            cash.DailyRead();
            cash.Close();
            return 0;
        }
    }
}
