/*
 * Drives every EpsonRT job through a register built by the factory and asserts on the text that
 * Settings.Printed captures, each line prefixed by its device, FP, LD or CD. Each test creates its
 * own register, so ticket numbers, counters and totals start from zero. Lines turns the captured
 * text into its non-empty lines, and Centred reproduces the printer's centring so expected lines
 * can be built from plain text.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using CashRt.Epson;
using Common.Model;
using Microsoft.PointOfService;
using StandardHelper.Enum;
using StandardHelper.Models;
using Xunit;

namespace CashRt.Tests
{
    /// <summary>
    /// The EpsonRT jobs, each from CashFactory on the POS for .NET replacement, read from what the
    /// simulated FP-90III prints.
    /// </summary>
    public class EpsonTests
    {
        private const string PrinterId = "IT90012345";

        /// <summary>
        /// Builds the register through the factory while capturing, and discarding, what
        /// initialisation prints; withCashDrawer decides whether OpenCash drives a drawer.
        /// </summary>
        private static EpsonRT Create(bool withCashDrawer = true)
        {
            EpsonRT cash = null;
            Settings.Printed(() => cash = (EpsonRT)Settings.Create(CashRtModel.Epson, "127.0.0.1", 9100, Dispatcher.CurrentDispatcher, null, withCashDrawer));
            return cash;
        }

        /// <summary>
        /// Row leaves Department unset and takes its VAT as a fraction, 0.22 for 22%; Price is the
        /// row total.
        /// </summary>
        private static SellRow Row(string description, double price, double quantity = 1, double vat = 0.22)
        {
            return new SellRow { Description = description, Quantity = quantity, Price = price, Vat = vat };
        }

        private static SellRow Returned(string description, double price, string ticketNo, DateTime date)
        {
            return new SellRow { Description = description, Quantity = 1, Price = price, Vat = 0.22, ReturnedTicketNo = ticketNo, ReturnedTicketDateTime = date };
        }

        private static string[] Lines(string printed)
        {
            return printed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Centred(string text, int width)
        {
            // One more space goes on the left than an even split: for Centro in 45 columns, (45 -
            // 6) / 2 + 1 = 20 spaces before and 45 - 20 - 6 = 19 after.
            int left = (width - text.Length) / 2 + 1;
            return new string(' ', left) + text + new string(' ', width - left - text.Length);
        }

        [Fact]
        public void SellPrintsTheReceiptAndReturnsItsTicketNumber()
        {
            EpsonRT cash = Create();
            var rows = new[] { Row("Pane", 2.50, 1, 0.04), Row("Latte", 7.50, 3, 0.10) };
            // Worked total: 2.50 + 7.50 = 10.00, less the 1.00 discount, plus 0.02 rounding gives
            // 9.02; Arr is -0.02 here and is printed as +0.02, and the tenders 5.00 + 4.02 cover
            // it.
            var payments = new Payments
            {
                Total = 9.02, TotalDiscount = 1.00, Arr = -0.02, TotalCard = 5.00, TotalCash = 4.02,
                EndStrings = new[] { "Grazie" }, PosPayment = new[] { "POS 5.00" }, PrintBarcode = true,
            };
            var customer = new CustomerModel { Customer = "Rossi", Address = "Via Roma 1", PostalCode = "00100", City = "Roma", VatNumber = "01234567890" };
            string ticketNo = null;
            string printed = Settings.Printed(() => Assert.True(cash.Sell(rows, payments, customer, out ticketNo)));

            Assert.Equal("0001-0001-" + PrinterId, ticketNo);
            Assert.Equal(902, cash.GetFiscalTotal());
            // Skip(2) passes over the first two lines. The Latte row shows quantity, unit price
            // 7.50 / 3 = 2.50, VAT index and row total; discount, rounding and subtotal follow,
            // then tenders, end strings, the POS line centred in 40 columns (16 + 8 + 16), the
            // customer block centred in 45, the barcode and the total.
            Assert.Equal(new[]
            {
                "FP Latte 3 x 2.50 VAT4 7.50",
                "FP Sconto -1.00",
                "FP Arrotondamento +0.02",
                "FP SUBTOTALE 9.02",
                "FP 201Elettronico 5.00",
                "FP 001Contanti 4.02",
                "FP Grazie",
                "FP " + new string(' ', 16) + "POS 5.00" + new string(' ', 16),
                "FP " + Centred("--- Dati Cliente ---", 45),
                "FP " + Centred("Rossi", 45),
                "FP " + Centred("Via Roma 1", 45),
                "FP " + Centred("00100 Roma", 45),
                "FP " + Centred("01234567890", 45),
                "FP BARCODE 0000-00010009",
                "FP TOTALE 9.02",
            }, Lines(printed).Skip(2));
        }

        [Fact]
        public void VatRatesMapToThePrinterIndexes()
        {
            EpsonRT cash = Create();
            var rows = new[] { Row("A", 1, 1, 0.22), Row("B", 1, 1, 0.10), Row("C", 1, 1, 0.05), Row("D", 1, 1, 0.04), Row("E", 1, 1, 0), Row("F", 1, 1, 0.08) };
            string printed = Settings.Printed(() => Assert.True(cash.Sell(rows, new Payments { Total = 6, TotalCash = 6 }, null, out string ticketNo)));

            // Field 5 of each row line is its VAT index: 22% maps to VAT5, 10% to VAT4, 5% to
            // VAT3, 4% to VAT2, and both 0% and the unlisted 8% to VAT1.
            Assert.Equal(new[] { "VAT5", "VAT4", "VAT3", "VAT2", "VAT1", "VAT1" }, Lines(printed).Skip(1).Take(6).Select(l => l.Split(' ')[5]));
        }

        [Fact]
        public void RowDiscountsAreTakenFromTheGeneralDiscount()
        {
            EpsonRT cash = Create();
            var rows = new[] { Row("Pane", 11.50), Row("Sconto fedelta", -0.50, -1) };
            var payments = new Payments { Total = 10.25, TotalDiscount = 1.25, TotalCash = 10.25 };
            string printed = Settings.Printed(() => Assert.True(cash.Sell(rows, payments, null, out string ticketNo)));

            Assert.Contains("FP -1x Sconto fedelta -0.50", Lines(printed));
            // The 0.50 row discount is taken out of TotalDiscount, so the general discount prints
            // 1.25 - 0.50 = 0.75 and the total is 11.50 - 0.50 - 0.75 = 10.25, or 1025 cents.
            Assert.Contains("FP Sconto -0.75", Lines(printed));
            Assert.Equal(1025, cash.GetFiscalTotal());
        }

        [Fact]
        public void TendersArePrintedInTheirOrderWithTheirPrefixes()
        {
            EpsonRT cash = Create();
            var payments = new Payments { Total = 21, TotalCredit = 1, TotalFidelity = 2, TotalCash = 3, TotalTicket = 4, TotalCoupon = 5, TotalCard = 6 };
            string printed = Settings.Printed(() => Assert.True(cash.Sell(new[] { Row("Spesa", 21) }, payments, null, out string ticketNo)));

            // Each tender has its own amount, so the lines identify them: card, coupon, ticket,
            // cash, fidelity and credit are printed in that order, each name led by its prefix.
            Assert.Equal(new[] { "FP 201Elettronico 6.00", "FP 302Coupon 5.00", "FP 301Buoni Pasto 4.00", "FP 001Contanti 3.00", "FP 303GiftCard 2.00", "FP 200GiftCard 1.00" }, Lines(printed).Skip(3).Take(6));
        }

        [Fact]
        public void SellResetsThePrinterWhenThePaymentsDoNotCoverTheReceipt()
        {
            EpsonRT cash = Create();
            // The 10.00 paid does not cover the 12.00 row, so Sell fails and the printer drops the
            // receipt.
            string printed = Settings.Printed(() => Assert.False(cash.Sell(new[] { Row("Pane", 12) }, new Payments { Total = 10, TotalCash = 10 }, null, out string ticketNo)));

            Assert.Contains("FP RECEIPT DROPPED", Lines(printed));
            Assert.True(cash.GetTicketNumber(out string receipts));
            // The dropped receipt is not counted, so the next sale still gets the first ticket
            // number.
            Assert.Equal("0", receipts);
            Assert.True(cash.Sell(new[] { Row("Pane", 12) }, new Payments { Total = 12, TotalCash = 12 }, null, out string next));
            Assert.Equal("0001-0001-" + PrinterId, next);
        }

        [Fact]
        public void ReturnItemReceiptPrintsARefundPaidInCash()
        {
            EpsonRT cash = Create();
            var rows = new[] { Returned("Pane", -2.50, "0003-0001-" + PrinterId, new DateTime(2026, 12, 10)), Returned("Latte", -1.50, "0003-0001-" + PrinterId, new DateTime(2026, 12, 10)) };
            string ticketNo = null;
            string printed = Settings.Printed(() => Assert.True(cash.ReturnItemReceipt(rows, out ticketNo)));

            // The refund header gives the code's second part before its first, then the date as
            // ddMMyyyy and the serial; the refund is tendered as cash for 2.50 + 1.50 = 4.00 and
            // lowers the fiscal total to -400.
            Assert.Equal(new[] { "FP REFUND 0001 0003 10122026 " + PrinterId, "FP DOCUMENTO COMMERCIALE 0001-0001", "FP Pane VAT5 -2.50", "FP Latte VAT5 -1.50", "FP 000CONTANTI 4.00", "FP TOTALE -4.00" }, Lines(printed));
            Assert.Equal("0001-0001-" + PrinterId, ticketNo);
            Assert.Equal(-400, cash.GetFiscalTotal());
        }

        [Fact]
        public void SellPrintsOneRefundPerReturnedTicketFirst()
        {
            EpsonRT cash = Create();
            var rows = new[]
            {
                Row("Nuovo", 3.00),
                Returned("Pane", -2.50, "0003-0001-" + PrinterId, new DateTime(2026, 12, 10)),
                Returned("Latte", -1.50, "0003-0001-" + PrinterId, new DateTime(2026, 12, 8)),
                Returned("Uova", -1.00, "0001-0002-" + PrinterId, new DateTime(2026, 12, 11)),
            };
            string ticketNo = null;
            string printed = Settings.Printed(() => Assert.True(cash.Sell(rows, new Payments { Total = 3, TotalCash = 3 }, null, out ticketNo)));

            // One refund per returned ticket: the two rows of 0003-0001 share one refund dated
            // with the earlier of their dates.
            Assert.Equal(new[] { "FP REFUND 0001 0003 08122026 " + PrinterId, "FP REFUND 0002 0001 11122026 " + PrinterId }, Lines(printed).Where(l => l.StartsWith("FP REFUND")));
            // Refunds come first, so the sale is the third commercial document and its ticket
            // number is 0003-0001.
            Assert.True(Array.IndexOf(Lines(printed), "FP DOCUMENTO COMMERCIALE 0003-0001") > Array.IndexOf(Lines(printed), "FP REFUND 0002 0001 11122026 " + PrinterId));
            Assert.Equal("0003-0001-" + PrinterId, ticketNo);
            // 3.00 sold less 2.50 + 1.50 + 1.00 refunded leaves -2.00, so the total is -200 cents.
            Assert.Equal(-200, cash.GetFiscalTotal());
        }

        [Fact]
        public void SellFailsWhenTheRefundIsRefused()
        {
            EpsonRT cash = Create();
            // Status 11 is the update that LastState reports as CoverOpen, and with it the refund
            // fails.
            FiscalPrinter.SimulateStatusUpdate(11);

            Assert.False(cash.Sell(new[] { Returned("Pane", -2.50, "0003-0001-" + PrinterId, new DateTime(2026, 12, 10)) }, new Payments(), null, out string ticketNo));
        }

        [Fact]
        public void CancelReceiptPrintsAVoidDocument()
        {
            EpsonRT cash = Create();
            var document = new DocumentsModel { DocumentCode = "0003-0001-" + PrinterId, Date = new DateTime(2026, 12, 10) };
            string ticketNo = null;
            string printed = Settings.Printed(() => Assert.True(cash.CancelReceipt(document, new SellRow[0], out ticketNo)));

            // The void names the code's first two parts, the date as ddMMyyyy and the serial, and
            // is itself the first commercial document.
            Assert.Contains("FP VOID OF 0003-0001 OF 10122026 " + PrinterId, Lines(printed));
            Assert.Equal("0001-0001-" + PrinterId, ticketNo);
        }

        [Fact]
        public void CancelReceiptRefusesVoidAndInvoiceDocumentsAndACodeWithoutThreeParts()
        {
            EpsonRT cash = Create();
            var documents = new[]
            {
                new DocumentsModel { DocumentCode = "0003-0001-" + PrinterId, IsVoid = true },
                new DocumentsModel { DocumentCode = "0003-0001-" + PrinterId, TicketForInvoice = true },
                new DocumentsModel { DocumentCode = "0003-0001" },
            };
            string printed = Settings.Printed(() =>
            {
                foreach (DocumentsModel document in documents)
                    Assert.False(cash.CancelReceipt(document, new SellRow[0], out string ticketNo));
            });

            // Refused documents print nothing at all.
            Assert.Equal("", printed);
        }

        [Fact]
        public void SellNoFiscalPrintsOnceAndTwiceForAnInvoice()
        {
            EpsonRT cash = Create();
            var rows = new[] { Row("Pane", 2.50) };
            var payments = new Payments { Total = 2.50, TotalCash = 2.50 };
            string copy = "FP " + Centred("--- COPIA CASSIERE ---", 45);

            string[] printed = Lines(Settings.Printed(() => Assert.True(cash.SellNoFiscal(rows, payments, null, false, ""))));
            Assert.Equal(new[] { "FP DOCUMENTO GESTIONALE", "FP DESCRIZIONE                         EURO", "FP 1x  Pane                            2.50", "FP TOTALE                              2.50", "FP CONTANTI                            2.50", "FP FINE DOCUMENTO" }, printed);

            printed = Lines(Settings.Printed(() => Assert.True(cash.SellNoFiscal(rows, payments, null, true, ""))));
            Assert.Equal(2, printed.Count(l => l == "FP DOCUMENTO GESTIONALE"));
            Assert.Equal(2, printed.Count(l => l == "FP " + Centred("--- SEGUE FATTURA ---", 45)));
            // For an invoice both documents carry the SEGUE FATTURA line, and only the second,
            // next to its end, carries the cashier copy marker.
            Assert.Equal(copy, printed[printed.Length - 2]);
            Assert.Single(printed, copy);
        }

        [Fact]
        public void PrintManageDocumentAlignsTheRowsInFortyFiveColumns()
        {
            EpsonRT cash = Create();
            string printed = Settings.Printed(() => Assert.True(cash.PrintManageDocument(new[] { "@Centro@", "@Sinistra", "Destra@", "Tale e quale" }, "12345")));

            // A row wrapped in @ is centred, a leading @ pads on the right and a trailing @ pads
            // on the left, all in 45 columns; plain rows print as they are.
            Assert.Equal(new[] { "FP DOCUMENTO GESTIONALE", "FP " + Centred("Centro", 45), "FP " + "Sinistra".PadRight(45), "FP " + "Destra".PadLeft(45), "FP Tale e quale", "FP BARCODE 12345", "FP FINE DOCUMENTO" }, Lines(printed));
        }

        [Fact]
        public void DailyReadAndDailyClosingPrintTheDay()
        {
            EpsonRT cash = Create();
            Assert.True(cash.Sell(new[] { Row("Pane", 2.50) }, new Payments { Total = 2.50, TotalCash = 2.50 }, null, out string ticketNo));

            // DailyRead prints an X report without resetting anything, so the Z report that
            // follows still shows one receipt and 2.50.
            Assert.Equal("FP X REPORT 0001 RECEIPTS 1 TOTAL 2.50" + Environment.NewLine, Settings.Printed(() => Assert.True(cash.DailyRead())));
            Assert.Equal("FP Z REPORT 0001 RECEIPTS 1 TOTAL 2.50" + Environment.NewLine, Settings.Printed(() => Assert.True(cash.DailyClosing(true))));
            Assert.False(cash.IsNecessaryFiscalClose());
            Assert.True(cash.GetFiscalClosingNumber(out string closing));
            Assert.True(cash.GetTicketNumber(out string receipts));
            // After the Z report the closing number is 1, and the receipt count and the fiscal
            // total start again from 0.
            Assert.Equal(new[] { "1", "0" }, new[] { closing, receipts });
            Assert.Equal(0, cash.GetFiscalTotal());
        }

        [Fact]
        public void QueriesAnswerFromThePrinter()
        {
            EpsonRT cash = Create();

            Assert.True(cash.GetSerialPrinter(out string serial));
            // GetSerialPrinter reports 012345, not the IT-prefixed SerialPrinter value that ends
            // ticket numbers.
            Assert.Equal("012345", serial);
            Assert.True(cash.GetFiscalClosingNumber(out string closing));
            Assert.Equal("0", closing);
            Assert.True(cash.GetTicketNumber(out string receipts));
            Assert.Equal("0", receipts);
            Assert.True(cash.GetFirmwareVersion());
            Assert.Equal(0, cash.GetFiscalTotal());
        }

        [Fact]
        public void SendToDisplayFillsTheDisplayOrClearsItFirst()
        {
            EpsonRT cash = Create();

            // Short texts are trimmed and share the first of two 20-column lines, and the second
            // line stays blank.
            Assert.Equal(new[] { "LD |Totale 9.02         |", "LD |                    |" }, Lines(Settings.Printed(() => Assert.True(cash.SendToDisplay("", "", " Totale ", "9.02")))));
            string[] printed = Lines(Settings.Printed(() => Assert.True(cash.SendToDisplay("", "", "Una descrizione lunga", "molto piu lunga di 40"))));
            // Texts too long for one line clear the display first and are cut to 20 columns, one
            // per line.
            Assert.Equal(new[] { "LD cleared", "LD |Una descrizione lung|", "LD | molto piu lunga di |" }, printed);
        }

        [Fact]
        public void OpenCashOpensTheDrawerOnlyWithCashHandling()
        {
            Assert.Equal(new[] { "CD open at 127.0.0.1", "CD drawer opened", "CD closed" }, Lines(Settings.Printed(() => Assert.True(Create().OpenCash()))));
            // Without cash handling OpenCash opens no drawer and prints nothing, yet still
            // succeeds.
            Assert.Equal("", Settings.Printed(() => Assert.True(Create(false).OpenCash())));
        }

        [Fact]
        public void BaseSettingClosesTheDayAndSetsTheVatTable()
        {
            EpsonRT cash = Create();
            string[] printed = Lines(Settings.Printed(() => Assert.True(cash.BaseSetting())));

            Assert.StartsWith("FP X REPORT", printed[0]);
            Assert.StartsWith("FP Z REPORT", printed[1]);
            // BaseSetting prints an X and then a Z report before writing six VAT rates.
            Assert.Equal(new[] { "FP VAT1 0.00%", "FP VAT2 4.00%", "FP VAT3 5.00%", "FP VAT4 10.00%", "FP VAT5 22.00%", "FP VAT6 0.06%" }, printed.Skip(2).Take(6));
            Assert.True(cash.SetVat(new[] { 22 }));
        }

        [Fact]
        public void RePrintLastTicketPrintsTheLastReceiptAgain()
        {
            EpsonRT cash = Create();
            string sale = Settings.Printed(() => Assert.True(cash.Sell(new[] { Row("Pane", 2.50) }, new Payments { Total = 2.50, TotalCash = 2.50 }, null, out string ticketNo)));

            // The reprint is a COPIA line followed by the last receipt's printed text, unchanged.
            Assert.Equal("FP COPIA" + Environment.NewLine + sale, Settings.Printed(() => Assert.True(cash.RePrintLastTicket())));
        }

        [Fact]
        public void SendFeesRTHasNothingToSend()
        {
            // Nothing needs sending, so SendFeesRT succeeds.
            Assert.True(Create().SendFeesRT());
        }

        [Fact]
        public void CloseClosesEveryDeviceThatInitOpened()
        {
            EpsonRT withoutCash = Create(false);
            // Close must close the FP and LD devices whether the register came from the factory
            // without a drawer or from the constructor and Init(false).
            var nonFiscal = new EpsonRT("127.0.0.1", EpsonModel.FP_90III, false);
            Settings.Printed(() => Assert.True(nonFiscal.Init(false)));

            foreach (EpsonRT cash in new[] { withoutCash, nonFiscal })
                Assert.Equal(new[] { "FP closed", "LD closed" }, Lines(Settings.Printed(() => cash.Close())));
        }

        [Fact]
        public void TheCoverReachesOnStatusChangedUntilClose()
        {
            EpsonRT cash = Create();
            var changes = new System.Collections.Generic.List<string>();
            cash.OnStatusChanged += (sender, oldState, newState) => changes.Add(oldState + ">" + newState);

            FiscalPrinter.SimulateStatusUpdate(11);
            // Status update 11 sets LastState to CoverOpen, and 12 returns it to None.
            Assert.Equal(RtState.CoverOpen, cash.LastState);
            FiscalPrinter.SimulateStatusUpdate(12);
            Assert.True(cash.CheckRtState(out RtState? state));
            cash.Close();
            // After Close the update no longer reaches the handler, so only two changes are
            // recorded.
            FiscalPrinter.SimulateStatusUpdate(11);

            Assert.Equal(new[] { "None>CoverOpen", "CoverOpen>None" }, changes);
        }
    }
}
