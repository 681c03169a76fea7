/*
 * Drives every DitronWecStream job against a device reached through DitronRegister and asserts on
 * the command lines that Sent collects while each action runs. DitronTests shares one register
 * across its tests through the class fixture, so receipt counters and the fiscal total carry over;
 * those tests compare before and after values instead of absolute ones. Tests needing a fresh
 * counter, a past closing, an open receipt or a closed connection live in DitronOwnRegisterTests,
 * each with its own register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Model;
using StandardHelper.Models;
using Xunit;

namespace CashRt.Tests
{
    /// <summary>
    /// The DitronWecStream jobs, each from CashFactory against the Ditron stand-in.
    /// </summary>
    public class DitronTests : IClassFixture<DitronRegister>
    {
        private const string Serial = DitronRegister.Serial;
        private readonly DitronRegister _register;
        private readonly DitronWecStream _cash;

        public DitronTests(DitronRegister register)
        {
            _register = register;
            _cash = register.Cash;
        }

        /// <summary>
        /// Row builds a sale row on department 1 at 22% VAT; Price is the row total, not the unit
        /// price.
        /// </summary>
        private static SellRow Row(string description, double price, double quantity = 1)
        {
            return new SellRow { Description = description, Department = 1, Quantity = quantity, Price = price, Vat = 0.22 };
        }

        /// <summary>
        /// Returned rows carry a negative price and point at the ticket code and date being
        /// refunded; they leave Vat at its default.
        /// </summary>
        private static SellRow Returned(string description, double price, string ticketNo, DateTime date)
        {
            return new SellRow { Description = description, Department = 1, Quantity = 1, Price = price, ReturnedTicketNo = ticketNo, ReturnedTicketDateTime = date };
        }

        /// <summary>
        /// Runs a sale on the shared register, fails the test if the device refuses it, and returns
        /// the lines sent meanwhile.
        /// </summary>
        private List<string> Sell(SellRow[] rows, Payments payments)
        {
            return _register.Sent(() => Assert.True(_cash.Sell(rows, payments, null, out string ticketNo)));
        }

        [Fact]
        public void SellRecordsTheSaleAndReturnsItsTicketNumber()
        {
            // A register of its own is needed here because the expected ticket number is the first
            // of the day.
            using (var register = new DitronRegister())
            {
                var rows = new[]
                {
                    Row("Pane", 2.50),
                    new SellRow { Description = "Latte", Department = 2, Quantity = 3, Price = 7.50, Discount = 0.50, Increments = 0.20 },
                    new SellRow { Description = "Omaggio", Department = 1, Quantity = 1, Price = 1.00, Free = true },
                };
                // Worked total: 2.50 + 7.50 - 0.50 + 0.20 = 9.70 for the paid rows, the free row
                // adds nothing, and subtracting TotalDiscount 1.00 and Arr 0.02 leaves 8.68, split
                // as 5.00 card and 3.68 cash.
                var payments = new Payments { Total = 8.68, TotalDiscount = 1.00, Arr = 0.02, TotalCard = 5.00, TotalCash = 3.68, LotteryCode = "ABC12345", PrintBarcode = true };
                string ticketNo = null;
                List<string> sent = register.Sent(() => Assert.True(register.Cash.Sell(rows, payments, null, out ticketNo)));

                Assert.Equal("0001-0001-" + Serial, ticketNo);
                // GetFiscalTotal counts cents, so 8.68 becomes 868.
                Assert.Equal(868, register.Cash.GetFiscalTotal());
                Assert.Contains("INP ALFA = 'ABC12345', TERM = 145", sent);
                Assert.Contains("VEND REP=1,PRE=1.00,DES='Omaggio',OMAGGIO", sent);
                Assert.Contains("SCONTO VAL=0.50", sent);
                Assert.Contains("inp num=0.20, term=34", sent);
                // The receipt-level discount sent is TotalDiscount plus Arr, 1.00 + 0.02 = 1.02.
                Assert.Contains("Sconto val=1.02,subtot", sent);
                Assert.Contains("alleg riga='234500010001111111', barcode", sent);
            }
        }

        [Fact]
        public void SellIssuesCreditNotesForReturnedRowsFirst()
        {
            var rows = new[] { Row("Nuovo", 3.00), Returned("Vecchio", -2.00, "0001-0001-" + Serial, DateTime.Today) };
            List<string> sent = Sell(rows, new Payments { Total = 3.00, TotalCash = 3.00 });

            // Credit notes for returned rows must be sent before the new sale's rows are sold.
            Assert.True(sent.FindIndex(l => l.StartsWith("NOTACRED")) < sent.IndexOf("VEND REP=1,PRE=3.00,DES='Nuovo'"));
            Assert.Contains("VEND REP=1,PRE=2.00,DES='Vecchio'", sent);
        }

        [Fact]
        public void ReturnItemReceiptIssuesACreditNotePerReturnedTicket()
        {
            // The shared register's fiscal total already holds earlier tests' sales, so only the
            // change is checked.
            long before = _cash.GetFiscalTotal().Value;
            var rows = new[]
            {
                Returned("Pane", -2.50, "0003-0001-" + Serial, new DateTime(2026, 12, 10)),
                Returned("Latte", -1.50, "0003-0001-" + Serial, new DateTime(2026, 12, 9)),
                Returned("Uova", -3.00, "0001-0002-" + Serial, new DateTime(2026, 12, 11)),
            };
            List<string> sent = _register.Sent(() => Assert.True(_cash.ReturnItemReceipt(rows, out string ticketNo)));

            // Rows are grouped by ticket code: the two rows of one ticket give a single credit
            // note dated with the earlier of their dates, the other ticket a second one; the
            // code's first two parts go to NUMSCO and ZNUMBER in that order and the date is
            // written ddMMyy.
            Assert.Equal(new[]
            {
                "NOTACRED  NUMSCO=0003, ZNUMBER=0001,DATASCO=091226, MATR='" + Serial + "'",
                "NOTACRED  NUMSCO=0001, ZNUMBER=0002,DATASCO=111226, MATR='" + Serial + "'",
            }, sent.Where(l => l.StartsWith("NOTACRED")));
            // The three refunds total 2.50 + 1.50 + 3.00 = 7.00, which lowers the fiscal total by
            // 700 cents.
            Assert.Equal(before - 700, _cash.GetFiscalTotal());
        }

        [Fact]
        public void ReturnItemReceiptSkipsACodeWithoutThreeParts()
        {
            // A code lacking its third, serial part sends no credit note, yet the call still
            // reports success.
            var rows = new[] { Returned("Pane", -2.50, "0003-0001", DateTime.Today) };
            List<string> sent = _register.Sent(() => Assert.True(_cash.ReturnItemReceipt(rows, out string ticketNo)));

            Assert.DoesNotContain(sent, l => l.StartsWith("NOTACRED"));
        }

        [Fact]
        public void ARefusedSaleOrCreditNoteFailsSellAndReturnItemReceipt()
        {
            long before = _cash.GetFiscalTotal().Value;
            var noDepartment = new[] { new SellRow { Description = "Pane", Department = 0, Quantity = 1, Price = 2.00 } };
            // A serial other than the device's gets the credit note refused, both on its own and
            // inside a sale.
            var otherRegister = new[] { Returned("Pane", -2.00, "0001-0001-OTHER", DateTime.Today) };

            Assert.False(_cash.Sell(noDepartment, new Payments { Total = 2.00, TotalCash = 2.00 }, null, out string ticketNo));
            Assert.False(_cash.ReturnItemReceipt(otherRegister, out ticketNo));
            Assert.False(_cash.Sell(otherRegister, new Payments(), null, out ticketNo));
            Assert.Equal(before, _cash.GetFiscalTotal());
        }

        [Fact]
        public void CancelReceiptVoidsTheDocumentAndCancelNoFiscalPrintsIt()
        {
            long before = _cash.GetFiscalTotal().Value;
            var document = new DocumentsModel { DocumentCode = "0002-0001-" + Serial, Date = new DateTime(2026, 12, 14), Total = 4.00 };
            var rows = new[] { Row("Pane", 4.00) };
            string ticketNo = null;
            // The void is built from the code's first two parts, the document date as ddMMyy and
            // the code's serial.
            List<string> sent = _register.Sent(() => Assert.True(_cash.CancelReceipt(document, rows, out ticketNo)));

            Assert.Contains("DOCANNULLO NUMSCO=0002, ZNUMBER=0001, DATASCO=141226, MATR='" + Serial + "'", sent);
            Assert.EndsWith("-" + Serial, ticketNo);
            // Voiding the 4.00 document lowers the fiscal total by 400 cents.
            Assert.Equal(before - 400, _cash.GetFiscalTotal());

            sent = _register.Sent(() => Assert.True(_cash.CancelNoFiscal(document, rows)));
            Assert.Contains("nofis riga=' Bolla N. 0002-0001-" + Serial + "'", sent);
            Assert.Contains("nofis riga='TOTALE                              4.00',opz=8", sent);
        }

        [Fact]
        public void CancelReceiptRefusesAnInvoiceTicketAndACodeWithoutThreeParts()
        {
            var forInvoice = new DocumentsModel { DocumentCode = "0002-0001-" + Serial, Date = DateTime.Today, TicketForInvoice = true };
            var shortCode = new DocumentsModel { DocumentCode = "0002-0001", Date = DateTime.Today };
            List<string> sent = _register.Sent(() =>
            {
                Assert.False(_cash.CancelReceipt(forInvoice, new SellRow[0], out string ticketNo));
                Assert.False(_cash.CancelReceipt(shortCode, new SellRow[0], out ticketNo));
            });

            Assert.Empty(sent);
        }

        [Fact]
        public void AnErrorReplyFailsTheCommand()
        {
            long before = _cash.GetFiscalTotal().Value;
            var document = new DocumentsModel { DocumentCode = "0002-0001-OTHER", Date = DateTime.Today };

            // The device answers the foreign serial with an error, which makes CancelReceipt
            // return false and leaves the total unchanged.
            Assert.False(_cash.CancelReceipt(document, new[] { Row("Pane", 4.00) }, out string ticketNo));
            Assert.Equal(before, _cash.GetFiscalTotal());
        }

        [Fact]
        public void SellNoFiscalPrintsOneDocumentAndTwoForAnInvoice()
        {
            var rows = new[] { Row("Pane", 2.50) };
            var payments = new Payments { Total = 2.50, TotalCash = 2.50 };
            var customer = new CustomerModel { Customer = "Rossi", PostalCode = "00100", City = "Roma", Province = "RM" };

            List<string> sent = _register.Sent(() => Assert.True(_cash.SellNoFiscal(rows, payments, customer, false, "")));
            // Without an invoice one non-fiscal document is opened and neither the cashier copy
            // marker nor the customer lines appear.
            Assert.Single(sent, "nofis apri");
            Assert.DoesNotContain(sent, l => l.Contains("COPIA CASSIERE") || l.Contains("Rossi"));

            sent = _register.Sent(() => Assert.True(_cash.SellNoFiscal(rows, payments, customer, true, "")));
            Assert.Equal(2, sent.Count(l => l == "nofis apri"));
            Assert.Equal(2, sent.Count(l => l.Contains("00100 Roma(RM)")));
            int copy = sent.FindIndex(l => l.Contains("--- COPIA CASSIERE ---"));
            // For an invoice two documents are opened, each carrying the customer's postal line,
            // and the copy marker falls inside the first one.
            Assert.True(copy > 0 && copy < sent.LastIndexOf("nofis apri"));
        }

        [Fact]
        public void PrintManageDocumentAlignsTheRowsAndPrintsTheBarcode()
        {
            List<string> sent = _register.Sent(() => Assert.True(_cash.PrintManageDocument(new[] { "@Centro@", "@Sinistra", "Destra@", "Tale e quale" }, "12345")));

            // Skip(4) passes over the first four lines sent. A row wrapped in @ is centred in 40
            // columns with one extra space on the left, (40 - 6) / 2 + 1 = 18 before Centro and 16
            // after; a leading @ pads on the right, a trailing @ pads on the left, plain rows pass
            // unchanged, and an empty line follows the barcode.
            Assert.Equal(new[]
            {
                "nofis riga='" + new string(' ', 18) + "Centro" + new string(' ', 16) + "'",
                "nofis riga='" + "Sinistra".PadRight(40) + "'",
                "nofis riga='" + "Destra".PadLeft(40) + "'",
                "nofis riga='Tale e quale'",
                "nofis riga='12345', barcode",
                "",
            }, sent.Skip(4).Take(6));
        }

        [Fact]
        public void DailyReadPrintsTheDailyReport()
        {
            List<string> sent = _register.Sent(() => Assert.True(_cash.DailyRead()));

            Assert.Contains("report num=3", sent);
        }

        [Fact]
        public void QueriesAnswerFromTheDevice()
        {
            Assert.True(_cash.GetSerialPrinter(out string serial));
            Assert.Equal(Serial, serial);
            Assert.True(_cash.GetFiscalClosingNumber(out string closing));
            Assert.True(_cash.GetTicketNumber(out string ticketNumber));
            // The closing-number string holds a four-character prefix followed by the same number
            // GetTicketNumber reports.
            Assert.Equal(int.Parse(closing.Substring(4)), int.Parse(ticketNumber));
            Assert.True(_cash.GetFirmwareVersion());
            Assert.NotNull(_cash.GetFiscalTotal());
            Assert.NotNull(_cash.GetLastFiscalClose());
            Assert.True(_cash.IsRtIdle());
            Assert.False(_cash.IsOpenTrans());
        }

        [Fact]
        public void SendToDisplaySendsTheCleanedTexts()
        {
            List<string> sent = _register.Sent(() => Assert.True(_cash.SendToDisplay("Cassa 1", null, "L'acqua", "1.50")));

            // A null text is sent as empty and the apostrophe in L'acqua becomes a space.
            Assert.Equal(new[] { "vis ope1='Cassa 1', ope2='', cli1='L acqua', cli2='1.50'" }, sent);
        }

        [Fact]
        public void OpenCashOpensTheDrawer()
        {
            List<string> sent = _register.Sent(() => Assert.True(_cash.OpenCash()));

            // OpenCash sends exactly one command, and the next state read reports DrawerIsOpen.
            Assert.Equal(new[] { "inp term = 37" }, sent);
            Assert.True(_cash.CheckRtState(out RtState? state));
            Assert.True((state.Value & RtState.DrawerIsOpen) != 0);
        }

        [Fact]
        public void SetVatAndBaseSettingSetTheTables()
        {
            List<string> sent = _register.Sent(() => Assert.True(_cash.SetVat(new[] { 4, 10, 22 })));
            // Three rates fill the first three slots and the fourth gets rate 0; the call sends
            // eight commands in all.
            Assert.Equal(new[] { "PIVA NR=1, ALIQ=4", "PIVA NR=2, ALIQ=10", "PIVA NR=3, ALIQ=22", "PIVA NR=4, ALIQ=0" }, sent.Take(4));
            Assert.Equal(8, sent.Count);

            Assert.True(_cash.GetFiscalClosingNumber(out string before));
            sent = _register.Sent(() => Assert.True(_cash.BaseSetting()));
            Assert.True(_cash.GetFiscalClosingNumber(out string after));

            // The first four characters of the closing-number string count closings, and
            // BaseSetting raises them by one, so it performs a closing.
            Assert.Equal(int.Parse(before.Substring(0, 4)) + 1, int.Parse(after.Substring(0, 4)));
            Assert.DoesNotContain("RTEJ INVIOAE", sent);
            Assert.Contains("PIVA NR=5, ALIQ=22", sent);
            Assert.Contains("PREP NR=5, DES='REP22', LIS=100000, BAT=SI, IVA=5, PRE=0, GRU=1, SCONTO=SI, FLGDESCR=SI", sent);
        }

        [Fact]
        public void RePrintLastTicketAsksTheDevice()
        {
            List<string> sent = _register.Sent(() => Assert.True(_cash.RePrintLastTicket()));

            Assert.Equal(new[] { "INP TERM=183" }, sent);
        }

        [Fact]
        public void SendFeesRTIsNotOffered()
        {
            // Fees are not offered on this register, so SendFeesRT returns false.
            Assert.False(_cash.SendFeesRT());
        }

        [Fact]
        public void TendersCloseWithTheirAmountAndTheLastWithTheRest()
        {
            var payments = new Payments { Total = 50, Tickets = new[] { 5.0 }, TotalCredit = 5, TotalFidelity = 5, TotalCheck = 10, TotalCard = 10, TotalCash = 20 };
            List<string> sent = Sell(new[] { Row("Spesa", 50) }, payments);

            // Every tender but the last is closed with its own amount, and the last closing line
            // has no amount, so the device takes what remains.
            Assert.Equal(new[] { "CHIUS T=14, IMP=5.00", "CHIUS T=2, IMP=10.00", "CHIUS T=3, IMP=10.00", "CHIUS T=5, IMP=10.00", "CHIUS T=1" }, sent.Where(l => l.StartsWith("CHIUS")));

            sent = Sell(new[] { Row("Spesa", 10) }, new Payments { Total = 10, TotalTicket = 4, TotalCash = 6 });
            Assert.Equal(new[] { "CHIUS T=14, IMP=4.00", "CHIUS T=1" }, sent.Where(l => l.StartsWith("CHIUS")));
        }

        [Fact]
        public void SeeUnitPriceShowsQuantityAndUnitPriceForWholeQuantities()
        {
            var rows = new[] { Row("Latte", 7.50, 3), Row("Formaggio", 3.00, 1.5) };
            List<string> sent = Sell(rows, new Payments { Total = 10.50, TotalCash = 10.50, SeeUnitPrice = true });

            // Latte has a whole quantity, so its DES shows 3x and the unit price 7.50 / 3 = 2.50
            // and its description follows as a message line; 1.5 is not whole, so Formaggio is
            // sold as usual.
            Assert.Equal(new[] { "VEND REP=1,PRE=7.50,DES='3x 2.50'", "prmsg riga='Latte'", "VEND REP=1,PRE=3.00,DES='Formaggio'" }, sent.SkipWhile(l => !l.StartsWith("VEND")).Take(3));
        }

        [Fact]
        public void MessageRowsEndStringsAndPosLinesFillFortyColumns()
        {
            var rows = new[] { Row("Pane", 2.00), Row("Sconto fedelta", -1.00, -1) };
            var payments = new Payments { Total = 1.00, TotalDiscount = 1.00, TotalCash = 1.00, EndStrings = new[] { "Totale 1€" }, PosPayment = new[] { "POS OK" } };
            List<string> sent = Sell(rows, payments);

            // A negative row becomes a message line: quantity, x, the description padded to 28
            // columns and the amount in brackets.
            Assert.Contains("prmsg riga ='-1x " + "Sconto fedelta".PadRight(28) + " (-1.00)'", sent);
            // The euro sign is replaced by E and the end string is padded to 40 columns.
            Assert.Contains("alleg riga='" + "Totale 1E".PadRight(40) + "'", sent);
            // The POS line is centred in 40 columns: (40 - 6) / 2 = 17 spaces on each side of POS
            // OK.
            Assert.Contains("alleg riga='" + new string(' ', 17) + "POS OK" + new string(' ', 17) + "'", sent);
        }
    }

    /// <summary>
    /// The Ditron jobs that need a register of their own.
    /// </summary>
    public class DitronOwnRegisterTests
    {
        private static readonly SellRow[] Rows = { new SellRow { Description = "Pane", Department = 1, Quantity = 1, Price = 2.00 } };
        private static readonly Payments Paid = new Payments { Total = 2.00, TotalCash = 2.00 };

        [Fact]
        public void DailyClosingClosesTheDayThatNeedsIt()
        {
            // The register's last closing lies three days back, so a closing is due and the last
            // operation is not a closing.
            using (var register = new DitronRegister(DateTime.Now.AddDays(-3)))
            {
                DitronWecStream cash = register.Cash;
                Assert.True(cash.IsNecessaryFiscalClose());
                Assert.False(cash.FiscalCloseIsLastOp());

                List<string> sent = register.Sent(() => Assert.True(cash.DailyClosing(true)));

                Assert.Contains("azzgio tipo=1", sent);
                Assert.Contains("RTEJ INVIOAE", sent);
                Assert.Contains("SENDLOTT", sent);
                Assert.True(cash.FiscalCloseIsLastOp());
                Assert.Equal(DateTime.Today, cash.GetLastFiscalClose().Value.Date);
                // After the closing the last closing is dated today and no further closing is due.
                Assert.False(cash.IsNecessaryFiscalClose());
            }
        }

        [Fact]
        public void SellGivesUpOnAReceiptThatStaysOpen()
        {
            using (var register = new DitronRegister())
            {
                // Half the total is paid, so the device keeps the receipt open.
                var sell = Task.Run(() => register.Cash.Sell(Rows, new Payments { Total = 2.00, TotalCash = 1.00 }, null, out string ticketNo));

                // Sell must give up and return false on its own; the 90-second bound makes a hang
                // fail the test instead of blocking it.
                Assert.True(sell.Wait(TimeSpan.FromSeconds(90)));
                Assert.False(sell.Result);
            }
        }

        [Fact]
        public void StatusChangesReachOnStatusChangedFromThePollingLoop()
        {
            using (var register = new DitronRegister())
            {
                var drawerOpened = new ManualResetEventSlim();
                // The handler runs on the status polling loop, so a ManualResetEventSlim carries
                // the result back to the test thread.
                register.Cash.OnStatusChanged += (sender, oldState, newState) =>
                {
                    if ((newState & RtState.DrawerIsOpen) != 0)
                        drawerOpened.Set();
                };

                Assert.True(register.Cash.CheckRtState(out RtState? state));
                Assert.Equal(RtState.FiscalRegExecuted | RtState.FiscalInitExecuted, state.Value);
                Assert.True(register.Cash.OpenCash());
                // The drawer flag arrives through the polling loop, so the test waits up to ten
                // seconds for it.
                Assert.True(drawerOpened.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void TicketNumbersCountTheReceiptsOfTheDay()
        {
            using (var register = new DitronRegister())
            {
                DitronWecStream cash = register.Cash;
                Assert.True(cash.Sell(Rows, Paid, null, out string first));
                Assert.True(cash.Sell(Rows, Paid, null, out string second));
                Assert.True(cash.DailyClosing(false));
                Assert.True(cash.Sell(Rows, Paid, null, out string next));

                // The first part counts receipts within the day and the second counts closings:
                // two sales give 0001 and 0002, and after the closing the count restarts at 0001
                // under closing 0002.
                Assert.Equal(new[] { "0001-0001-", "0002-0001-", "0001-0002-" }, new[] { first, second, next }.Select(t => t.Replace(DitronRegister.Serial, "")));
            }
        }

        [Fact]
        public void CloseEndsTheConnection()
        {
            // The register is not disposed here; the device is stopped by hand once the connection
            // count has been checked.
            var register = new DitronRegister();
            register.Cash.Close();

            DateTime until = DateTime.Now.AddSeconds(5);
            // The device may notice the closed connection only later, so the count is polled for
            // up to five seconds.
            while (register.Device.OpenConnections > 0 && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.Equal(0, register.Device.OpenConnections);
            register.Device.Stop();
        }
    }
}
