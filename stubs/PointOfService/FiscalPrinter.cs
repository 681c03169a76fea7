// Stand-in for the FP-90III fiscal printer and its driver behind POS for .NET's FiscalPrinter
// (Microsoft.PointOfService), a device that is not rebuilt. It keeps the count of Z reports, the
// receipts and the total of the current day and a VAT table, computes every answer from what it
// is sent, and prints what the paper would show to standard output after "FP". Amounts arrive
// multiplied by 10000, quantities by 1000.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.PointOfService
{
    public enum FiscalData
    {
        ZReport,
        FiscalReceipt,
        PrinterId,
        Firmware,
        DailyTotal
    }

    public enum FiscalAdjustment
    {
        AmountDiscount,
        AmountSurcharge
    }

    public enum FiscalPrinterStations
    {
        Receipt
    }

    public class FiscalDataItem
    {
        public FiscalDataItem(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }
    }

    public class FiscalPrinter : PosCommon
    {
        /// <summary>
        /// Country (2), model (2) and serial (6).
        /// </summary>
        private const string PrinterId = "IT90012345";
        private const string FirmwareVersion = "FP-90III 1.00";

        private static FiscalPrinter _openPrinter;

        private int _zReports;
        private int _receipts;
        private long _dayTotal;
        private readonly string[] _vatValues = new string[10];
        /// <summary>
        /// The lines of the open receipt, null when none is open.
        /// </summary>
        private List<string> _receipt;
        private long _receiptAmount;
        private long _receiptPaid;
        private List<string> _lastReceipt = new List<string>();
        private bool _coverOpen;

        internal FiscalPrinter(string hardwarePath) : base("FP", hardwarePath)
        {
        }

        public int NumVatRates { get { return _vatValues.Length; } }

        /// <summary>
        /// Printed on top of the next receipt.
        /// </summary>
        public string AdditionalHeader { get; set; }

        /// <summary>
        /// Plays a person at the printer that is open: raises its StatusUpdateEvent with the
        /// status, 11 when the cover opens and 12 when it closes. No receipt starts while the
        /// cover is open.
        /// </summary>
        public static void SimulateStatusUpdate(int status)
        {
            if (_openPrinter != null)
            {
                if (status == 11 || status == 12)
                    _openPrinter._coverOpen = status == 11;
                _openPrinter.OnStatusUpdate(status);
            }
        }

        public override void Open()
        {
            base.Open();
            _openPrinter = this;
        }

        public override void Close()
        {
            if (_openPrinter == this)
                _openPrinter = null;
            base.Close();
        }

        public DateTime GetDate()
        {
            return DateTime.Now;
        }

        public FiscalDataItem GetData(FiscalData item, int optArgs)
        {
            switch (item)
            {
                case FiscalData.ZReport:
                    return new FiscalDataItem(_zReports.ToString(CultureInfo.InvariantCulture));
                case FiscalData.FiscalReceipt:
                    return new FiscalDataItem(_receipts.ToString(CultureInfo.InvariantCulture));
                case FiscalData.PrinterId:
                    return new FiscalDataItem(PrinterId);
                case FiscalData.Firmware:
                    return new FiscalDataItem(FirmwareVersion);
                default:
                    return new FiscalDataItem(_dayTotal.ToString(CultureInfo.InvariantCulture));
            }
        }

        public void ResetPrinter()
        {
            if (_receipt != null)
                Print("RECEIPT DROPPED");
            _receipt = null;
        }

        public void BeginFiscalReceipt(bool printHeader)
        {
            if (_receipt != null)
                throw Refused("A receipt is already open");
            if (_coverOpen)
                throw Refused("The cover is open");
            _receipt = new List<string>();
            _receiptAmount = 0;
            _receiptPaid = 0;
            if (!string.IsNullOrEmpty(AdditionalHeader))
                Line(AdditionalHeader);
            AdditionalHeader = null;
            Line("DOCUMENTO COMMERCIALE " + (_receipts + 1).ToString("0000") + "-" + (_zReports + 1).ToString("0000"));
        }

        public void PrintRecItem(string description, decimal price, int quantity, int vatInfo, decimal unitPrice, string unitName)
        {
            RequireReceipt();
            _receiptAmount += Cents(price);
            Line(description + " " + (quantity / 1000m).ToString("0.###", CultureInfo.InvariantCulture) + " x " + Money(Cents(unitPrice)) + " VAT" + vatInfo + " " + Money(Cents(price)));
        }

        public void PrintRecRefund(string description, decimal amount, int vatInfo)
        {
            RequireReceipt();
            _receiptAmount -= Cents(amount);
            Line(description + " VAT" + vatInfo + " -" + Money(Cents(amount)));
        }

        public void PrintRecSubtotalAdjustment(FiscalAdjustment adjustmentType, string description, decimal amount)
        {
            RequireReceipt();
            if (adjustmentType == FiscalAdjustment.AmountDiscount)
            {
                _receiptAmount -= Cents(amount);
                Line(description + " -" + Money(Cents(amount)));
            }
            else
            {
                _receiptAmount += Cents(amount);
                Line(description + " +" + Money(Cents(amount)));
            }
        }

        public void PrintRecSubtotal(decimal amount)
        {
            RequireReceipt();
            Line("SUBTOTALE " + Money(_receiptAmount));
        }

        public void PrintRecTotal(decimal total, decimal payment, string description)
        {
            RequireReceipt();
            _receiptPaid += Cents(payment);
            Line(description + " " + Money(Cents(payment)));
        }

        public void PrintRecMessage(string message)
        {
            RequireReceipt();
            Line(message);
        }

        /// <summary>
        /// Closes the receipt when its payments cover it, counts it and adds it to the day's
        /// total; a refund receipt, whose amount is negative, takes it off.
        /// </summary>
        public void EndFiscalReceipt(bool printHeader)
        {
            RequireReceipt();
            long due = Math.Abs(_receiptAmount);
            if (_receiptPaid < due)
                throw Refused("Payments " + Money(_receiptPaid) + " do not cover " + Money(due));
            Line("TOTALE " + Money(_receiptAmount));
            if (_receiptPaid > due)
                Line("RESTO " + Money(_receiptPaid - due));
            _receipts++;
            _dayTotal += _receiptAmount;
            _lastReceipt = _receipt;
            _receipt = null;
        }

        public void BeginNonFiscal()
        {
            Print("DOCUMENTO GESTIONALE");
        }

        public void PrintNormal(FiscalPrinterStations station, string data)
        {
            Print(data);
        }

        public void EndNonFiscal()
        {
            Print("FINE DOCUMENTO");
        }

        public void PrintXReport()
        {
            Print("X REPORT " + (_zReports + 1).ToString("0000") + " RECEIPTS " + _receipts + " TOTAL " + Money(_dayTotal));
        }

        /// <summary>
        /// Prints the day's figures, counts the Z report and starts a new day.
        /// </summary>
        public void PrintZReport()
        {
            Print("Z REPORT " + (_zReports + 1).ToString("0000") + " RECEIPTS " + _receipts + " TOTAL " + Money(_dayTotal));
            _zReports++;
            _receipts = 0;
            _dayTotal = 0;
        }

        public void SetVatValue(int vatId, string vatValue)
        {
            if (vatId < 1 || vatId > NumVatRates)
                throw Refused("No VAT rate " + vatId);
            _vatValues[vatId - 1] = vatValue;
        }

        /// <summary>
        /// Puts the values set into force and prints the table; "2200" is 22.00%.
        /// </summary>
        public void SetVatTable()
        {
            for (int i = 0; i < NumVatRates; i++)
            {
                if (_vatValues[i] != null)
                    Print("VAT" + (i + 1) + " " + (int.Parse(_vatValues[i], CultureInfo.InvariantCulture) / 100m).ToString("0.00", CultureInfo.InvariantCulture) + "%");
            }
        }

        /// <summary>
        /// The printer's own functions, named by data, each with its text in obj[0]: 0x472 the
        /// status, 0x433 a barcode, 0x436 a void document ("...VOID z n ddMMyyyy serial"), 0x417
        /// the last receipt again.
        /// </summary>
        public override DirectIOData DirectIO(int command, int data, object obj)
        {
            string text = ((string[])obj)[0];
            switch (data)
            {
                case 0x472:
                    string status = text + "M" + PrinterId + _zReports.ToString("0000") + _receipts.ToString("0000");
                    return new DirectIOData(0, new string[] { status.PadRight(30, '0') });
                case 0x433:
                    Line("BARCODE " + text);
                    return new DirectIOData(0, new string[] { text });
                case 0x436:
                    int start = text.IndexOf("VOID ");
                    if (start < 0)
                        throw Refused("Not a void: " + text);
                    string[] parts = text.Substring(start + 5).Split(' ');
                    Print("DOCUMENTO DI ANNULLAMENTO " + (_receipts + 1).ToString("0000") + "-" + (_zReports + 1).ToString("0000"));
                    Print("VOID OF " + parts[1] + "-" + parts[0] + " OF " + parts[2] + " " + parts[3]);
                    _receipts++;
                    return new DirectIOData(0, new string[] { _receipts.ToString("0000") });
                case 0x417:
                    Print("COPIA");
                    foreach (string line in _lastReceipt)
                        Print(line);
                    return new DirectIOData(0, new string[] { _lastReceipt.Count.ToString() });
                default:
                    return base.DirectIO(command, data, obj);
            }
        }

        private void RequireReceipt()
        {
            if (_receipt == null)
                throw Refused("No receipt is open");
        }

        private void Line(string text)
        {
            if (_receipt != null)
                _receipt.Add(text);
            Print(text);
        }

        private static long Cents(decimal amount)
        {
            return (long)Math.Round(amount / 100m);
        }

        private static string Money(long cents)
        {
            return (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
