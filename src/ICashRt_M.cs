using CashRt.Epson;
using Common.Model;
using StandardHelper;
using StandardHelper.Models;
namespace CashRt
{
    /// <summary>
    /// This callback returns a bool and is stored in the DoDailyClosing property of ICashRt.
    /// </summary>
    public delegate bool DoDailyClosing();
    public interface ICashRt
    {
        /// <summary>
        /// Event launched when a status changes
        /// </summary>
        event OnStatusChangedEvent OnStatusChanged;
        /// <summary>
        /// Event launched when there is a command error
        /// </summary>
        event OnCommandErrorEvent OnCommandError;
        /// <summary>
        /// Event launched when a daily closing starts
        /// </summary>
        event OnDailyClosingEvent OnDailyClosing;
        /// <summary>
        /// Event launched when a daily closing ends
        /// </summary>
        event OnDailyClosedEvent OnDailyClosed;

        #region Fields

        /// <summary>
        /// RtState here is not nullable, so a status with no flags set reads as None. CheckRtState,
        /// by contrast, can report a null state through its out value.
        /// </summary>
        RtState LastState { get; }
        StandardHelper.Enum.CashRtModel CashRtModel { get; }
        DoDailyClosing DoDailyClosing { get; set; }

        string SerialPrinter { get; set; }

        #endregion


        /// <summary>
        /// Send message to display
        /// </summary>
        /// <param name="ope"></param>
        /// <param name="ope2"></param>
        /// <param name="cli"></param>
        /// <param name="cli2"></param>
        /// <returns></returns>
        bool SendToDisplay(string ope, string ope2, string cli, string cli2);
        bool OpenCash();

        /// <summary>
        /// Set VATS
        /// </summary>
        /// <param name="vats"></param>
        /// <returns></returns>
        bool SetVat(int[] vats);
        /// <summary>
        /// Get serial printer
        /// </summary>
        /// <param name="serialPrinter"></param>
        /// <returns></returns>
        bool GetSerialPrinter(out string serialPrinter);
        /// <summary>
        /// Get fiscal closing number
        /// </summary>
        /// <param name="fiscalClosing"></param>
        /// <returns></returns>
        bool GetFiscalClosingNumber(out string fiscalClosing);
        /// <summary>
        /// Get fiscal ticket number
        /// </summary>
        /// <param name="ticketNumb"></param>
        /// <returns></returns>
        bool GetTicketNumber(out string ticketNumb);
        /// <summary>
        /// Get firmware version
        /// </summary>
        /// <returns></returns>
        bool GetFirmwareVersion();
        /// <summary>
        /// The result is nullable, so callers must handle null before using the total.
        /// </summary>
        long? GetFiscalTotal();
        /// <summary>
        /// Check state
        /// </summary>
        /// <param name="newState"></param>
        /// <returns></returns>
        bool CheckRtState(out RtState? newState);

        /// <summary>
        /// Close returns nothing, so unlike most members here it cannot report failure through its
        /// result.
        /// </summary>
        void Close();
        bool PrintManageDocument(string[] rows, string barcode);
        bool IsNecessaryFiscalClose();
        /// <summary>
        /// Sell
        /// </summary>
        /// <param name="sellRows"></param>
        /// <param name="payments"></param>
        /// <param name="customer"></param>
        /// <param name="ticketNo"></param>
        /// <returns></returns>
        bool Sell(SellRow[] sellRows, Payments payments, CustomerModel customer, out string ticketNo);
        /// <summary>
        /// Sell no fiscal
        /// </summary>
        /// <param name="sellRows"></param>
        /// <param name="payments"></param>
        /// <param name="customer"></param>
        /// <param name="forInvoice"></param>
        /// <param name="ticketNo"></param>
        /// <returns></returns>
        bool SellNoFiscal(SellRow[] sellRows, Payments payments, CustomerModel customer, bool forInvoice, string ticketNo);
        bool DailyClosing(bool withSend);
        bool DailyRead();
        bool SendLottery();
        /// <summary>
        /// Sell, CancelReceipt and ReturnItemReceipt hand the ticket number back through an out
        /// parameter. SellNoFiscal takes ticketNo by value, so it cannot pass a new number back to
        /// the caller.
        /// </summary>
        bool CancelReceipt(DocumentsModel documents, StandardHelper.Models.SellRow[] sellRows, out string ticketNo);
        /// <summary>
        /// Send fees
        /// </summary>
        /// <returns></returns>
        bool SendFeesRT();
        /// <summary>
        /// Reprint last ticket
        /// </summary>
        /// <returns></returns>
        bool RePrintLastTicket();
        bool ReturnItemReceipt(SellRow[] sellRows, out string ticketNo);
        /// <summary>
        /// Set tax ids
        /// </summary>
        /// <returns></returns>
        bool BaseSetting();
    }

    /// <summary>
    /// Event launched when a command error is received
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="error"></param>
    public delegate void OnCommandErrorEvent(object sender, string error);
    /// <summary>
    /// Event launched when a daily closing starts
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="res"></param>
    public delegate void OnDailyClosingEvent(object sender, bool res);
    /// <summary>
    /// Event lunched when a daily closing ends
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="res"></param>
    public delegate void OnDailyClosedEvent(object sender, bool res);
    /// <summary>
    /// Event luanched when a status changes
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="newState"></param>
    public delegate void OnStatusChangedEvent(object sender, RtState oldState, RtState newState);


    /// <summary>
    /// Enum type for rt bit status check
    /// </summary>
    [System.Flags]
    public enum RtState
    {
        /// <summary>
        /// Each member below holds its own single bit, so one device status can carry several flags
        /// at once. Test a flag with a bitwise AND rather than equality, because HasFlag(None) is
        /// always true.
        /// </summary>
        None = 0,
        FiscalRegExecuted = 0x1,
        /// <summary>
        /// Modalità addestramento abilitata
        /// </summary>
        LearningModeEnabled = 0x2,
        /// <summary>
        /// Inizializzazione fiscale eseguita
        /// </summary>
        FiscalInitExecuted = 0x4,
        /// <summary>
        /// Gionata fiscale aperta
        /// </summary>
        FiscalDayOpened = 0x8,
        /// <summary>
        /// E' richiesto un ripristino
        /// </summary>
        RestoreRequest = 0x10,
        /// <summary>
        /// Rt occupato
        /// </summary>
        DeviceBusy = 0x20,
        /// <summary>
        /// Cassetto aperto
        /// </summary>
        DrawerIsOpen = 0x40,
        /// <summary>
        /// Tastiera PC connessa
        /// </summary>
        KeyboardConn = 0x80,
        /// <summary>
        /// Display operatore connesso
        /// </summary>
        DisplayOperatoreConnesso = 0x100,
        /// <summary>
        /// Display cliente connesso
        /// </summary>
        CustomerDisplayConn = 0x200,
        /// <summary>
        /// Tagliarotolo aperto
        /// </summary>
        CutterIsOpen = 0x400,
        /// <summary>
        /// Tagliarotolo danneggiato
        /// </summary>
        CutterIsBroken = 0x800,
        /// <summary>
        /// orologio di sistema guasto
        /// </summary>
        RealTimeClockBroken = 0x1000,
        CardInserted = 0x2000,
        PrintOnErrorOrBroken = 0x4000,
        /// <summary>
        /// Carta in esaurimento
        /// </summary>
        PrinterPaperNearEnd = 0x8000,
        /// <summary>
        /// Esaurito carta
        /// </summary>
        PrinterPaperEnd = 0x10000,
        /// <summary>
        /// Coperchio aperto
        /// </summary>
        CoverOpen = 0x20000,
        /// <summary>
        /// Errore memoria Fiscale Guasta
        /// </summary>
        MemoryIsBroken = 0x40000,
        /// <summary>
        /// Errore non recuperabile
        /// </summary>
        ErrorUnrecoverable = 0x80000,
        TelematicModeEnabled = 0x100000,
        /// <summary>
        /// Overflow trasmissione dati
        /// </summary>
        TelematicZRepOverflow = 0x200000,
        ElectronicJournalError = 0x400000,
        FiscalMemoryError = 0x800000,
        /// <summary>
        /// Any new flag must take the next unused bit, 0x4000000, so that no two members overlap.
        /// </summary>
        Unk1 = 0x1000000,
        Unk2 = 0x2000000
    }
}

namespace CashRt.Epson
{
    /// <summary>
    /// None = 0 is also the default value, so an EpsonModel field that was never assigned reads as
    /// None rather than as a real model.
    /// </summary>
    public enum EpsonModel
    {
        None = 0,
        FP_90II = 1,
        FP_90III = 2,
        FP_81 = 3,
        FP_81II = 4
    }
}
