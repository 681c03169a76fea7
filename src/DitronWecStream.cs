/*
 * Drives a cash register device over a single TCP connection by sending text command batches, one
 * command per CRLF-terminated line, and reading one reply line back for each command. Every device
 * exchange goes through Send, which serializes callers with the _busy flag, so the background
 * keep-alive loop started by the constructor and the public operations never interleave their
 * bytes on the shared stream. The public methods build batches for fiscal receipts, credit notes,
 * cancellations, non-fiscal prints, closings and setup, and report whether the device accepted
 * them. Sell switches the keep-alive off through CanKeepAlive and snapshots the fiscal total.
 * After sending, it lets checkOpenTran wait for the device to close the transaction and resend
 * after a paper-out, as ReturnItemReceipt does for each credit note. The last device state lives
 * in LastState, refreshed by ChangeState, which raises OnStatusChanged on every change.
 */
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.ApiSellModel;
using StandardHelper;
using StandardHelper.Enum;
using StandardHelper.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CashRt
{
    /// <summary>
    /// Implements ICashRt for one device at Host:Port; an instance owns its TcpClient and stream
    /// from construction until Close, and Send's lock is the only coordination between callers and
    /// the keep-alive task.
    /// </summary>
    public class DitronWecStream : ICashRt
    {
        /// <summary>
        /// Every command line ends with CR LF; Send counts the LF characters of a batch to know how
        /// many reply lines to wait for, so each command must carry exactly one.
        /// </summary>
        private const string LF = "\r\n";
        /// <summary>
        /// BATCHSTART and BATCHEND are added only when Send is called with bufferize and the
        /// matching start or stop flag.
        /// </summary>
        private const string STARTCMD = "BATCHSTART" + LF;
        private const string ENDCMD = "BATCHEND" + LF;
        /// <summary>
        /// CLEAR, RESPRN and CHIAVEREG form the prefix most batches start with; each is its own
        /// line and so adds one expected reply.
        /// </summary>
        private const string CLEAR = "CLEAR" + LF;
        private const string RESPRN = "RESPRN" + LF;
        private const string CHIAVEREG = "CHIAVE REG" + LF;
        private const string SUBTOT = "subt" + LF;

        /// <summary>
        /// Opened once in the constructor and shared by every exchange; nothing here reconnects, so
        /// after Close or a dropped connection each Send fails inside its catch and returns false.
        /// </summary>
        TcpClient _tcpClient;
        NetworkStream _stream;

        public event OnDailyClosingEvent OnDailyClosing;
        public event OnDailyClosedEvent OnDailyClosed;
        public event OnStatusChangedEvent OnStatusChanged;
        public event OnCommandErrorEvent OnCommandError;

        public string Host { get; private set; }
        public int Port { get; private set; }
        public CashRtModel CashRtModel { get; private set; } = CashRtModel.DitronWec;
        /// <summary>
        /// Last state reported by the device, updated in this class only through ChangeState;
        /// checkOpenTran reads its PrinterPaperEnd flag.
        /// </summary>
        public RtState LastState { get; set; }

        /// <summary>
        /// Set while one Send exchange runs and cleared in its finally; the keep-alive loop also
        /// reads it to skip a pass instead of queuing behind a running operation.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Keeps the keep-alive loop running; keepAlive checks it to avoid starting a second loop
        /// and Close clears it so the loop ends after its current pause.
        /// </summary>
        private bool _continue;

        /// <summary>
        /// When false the keep-alive loop only sleeps; Sell, and ReturnItemReceipt when asked,
        /// clear it for their whole run so no state query lands between their steps, and restore it
        /// in finally.
        /// </summary>
        public bool CanKeepAlive { get; set; }
        public string SerialPrinter { get; set; }
        public DoDailyClosing DoDailyClosing { get; set; }

        /// <summary>
        /// Stored by IsNecessaryFiscalClose on each call.
        /// </summary>
        private DateTime? _lastFiscalClose;
        /// <summary>
        /// Fiscal total read at the start of Sell, before anything is printed; checkOpenTran
        /// compares the current total with it to tell whether a receipt interrupted by paper-out
        /// was recorded.
        /// </summary>
        private long _lastTotal = 0;

        /// <summary>
        /// Connects synchronously, so a refused or unreachable endpoint throws out of the
        /// constructor; on success the keep-alive loop starts at once.
        /// </summary>
        public DitronWecStream(string host, int port)
        {
            Host = host;
            Port = port;

            _tcpClient = new TcpClient();
            _tcpClient.Connect(host, port);
            _stream = _tcpClient.GetStream();

            keepAlive();
        }

        /// <summary>
        /// Writes one batch and collects the device replies into s, returning false on timeout, on
        /// any exception, or when the kept reply starts with ERROR. The wait is counted in lines: a
        /// batch of n LF-terminated commands expects n non-empty reply lines. s keeps the first
        /// reply and is then overwritten by every later reply other than "OK.", so an info query
        /// after CLEAR, RESPRN and CHIAVE REG yields the info text even when the three prefixes
        /// answer "OK.".
        /// </summary>
        private bool Send((string cmd, string description) msg, out string s, bool bufferize = false, bool startBuffer = false, bool stopBuffer = false, int secondTimeout = 5, bool isMain = true)
        {
            s = "";
            try
            {
                // Waits until any other caller has finished its whole exchange, including the
                // reads. The check and the claim are one atomic step, so only one caller passes.
                while (System.Threading.Interlocked.CompareExchange(ref _busy, true, false))
                {
                    System.Threading.Thread.Sleep(500);
                }

                byte[] bytes;
                int commandCount = 0;

                // An empty command writes nothing; with no expected replies the read loop is
                // skipped and the method returns true after its short pause.
                if (!string.IsNullOrEmpty(msg.cmd))
                {
                    // Example: "CLEAR\r\nINFO CODICE=4\r\n" splits on '\n' into three pieces, the
                    // last one empty, so commandCount is 2.
                    commandCount = msg.cmd.Split('\n').Length - 1;

                    string m = "";
                    // With bufferize, startBuffer prepends the BATCHSTART line and stopBuffer
                    // appends the BATCHEND line; without bufferize both flags are ignored.
                    if (bufferize)
                    {
                        if (startBuffer)
                            m = STARTCMD;

                        m += msg.cmd;

                        if (stopBuffer)
                            m += ENDCMD;
                    }
                    else
                    {
                        m = msg.cmd;
                    }

                    // Encoding.ASCII turns any character outside ASCII into '?'; Sell replaces the
                    // euro sign with E in its trailer lines before they reach here.
                    bytes = Encoding.ASCII.GetBytes(m);

                    Logger.DebugInfo(msg.description + " \n " + msg.cmd, 3000);
                    _stream.Write(bytes, 0, bytes.Length);
                }


                // The timeout clock starts after the write and is checked once per outer pass, so
                // secondTimeout bounds the wait for replies, for example 120 seconds for a sale
                // batch.
                DateTime time = DateTime.Now;

                string strResult = "";
                // This 200 ms pause happens on every call, keep-alives included, before the first
                // poll.
                System.Threading.Thread.Sleep(200);
                var initCommandCount = commandCount;

                // When no data is available the inner loop is skipped and the outer loop goes
                // straight back to the timeout check.
                while (commandCount > 0)
                {
                    if (DateTime.Now - time > TimeSpan.FromSeconds(secondTimeout))
                    {
                        Logger.Error("Cash error operation: \n\r Internal Timeout" + " \n\n\r " + msg.cmd, 1000);
                        return false;
                    }

                    while (_stream.DataAvailable)
                    {
                        // A single read may carry several reply lines; each read is split on CR
                        // after its LF characters are dropped.
                        bytes = new byte[8192];

                        string result = string.Empty;
                        int byteRead = _stream.Read(bytes, 0, bytes.Length);
                        result = Encoding.ASCII.GetString(bytes, 0, byteRead);

                        var resultArray = result.Replace("\n", "").Split(new string[] { "\r" }, StringSplitOptions.None);

                        foreach (var ra in resultArray)
                        {
                            // Empty pieces come from line terminators and are not counted; each
                            // non-empty piece decrements commandCount, and surplus replies drive
                            // it below zero, which also ends the loop.
                            if (ra != "")
                            {
                                commandCount--;
                                // strResult numbers the replies in arrival order for the debug log
                                // only.
                                strResult = strResult + string.Format("{0}) {1}{2}", (initCommandCount - commandCount), ra.Trim(), Environment.NewLine);
                                if (s == "")
                                    s = ra;
                                else if (ra != "OK.")
                                    s = ra;
                            }
                        }
                        Logger.DebugInfo(msg.description + " \n " + msg.cmd + " " + Environment.NewLine + " " + strResult, 3000);
                    }
                }

                // Success is judged on s alone: the last reply other than "OK.", or "OK." itself
                // when every reply was that.
                return !s.StartsWith("ERROR");

            }
            catch (Exception ex)
            {
                Logger.Error(ex, 1000);
                return false;
            }
            finally
            {
                // Releasing the flag in finally means a timeout or exception still frees the
                // device for the next caller.
                _busy = false;
            }
        }

        /// <summary>
        /// Rounds to digit places with Math.Round's default to-even midpoint rule, then always
        /// formats two decimals whatever digit is, and swaps a comma for a dot so the device sees a
        /// dot under a comma-decimal culture; for example 3.456 gives "3.46".
        /// </summary>
        private string dblToStr(double num, int digit) { return Math.Round(num, digit).ToString("0.00").Replace(',', '.'); }

        /// <summary>
        /// Returns true whenever the state query succeeds, changed or not; newState is non-null
        /// only on a change. OnStatusChanged receives old and new values before LastState is
        /// overwritten, so handlers still find the previous state there.
        /// </summary>
        private bool ChangeState(out RtState? newState)
        {
            newState = null;
            if (CheckRtState(out RtState? state) == true)
            {
                if (state.HasValue == true && LastState != state.Value)
                {
                    OnStatusChanged?.Invoke(this, LastState, state.Value);
                    LastState = state.Value;
                    newState = LastState;
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Starts the background loop at most once per instance; every three seconds it sends
        /// KEEPALIVE and queries the state, unless CanKeepAlive is false or an exchange is running.
        /// Exceptions are logged and the loop goes on.
        /// </summary>
        private void keepAlive()
        {
            if (_continue)
                return;

            _continue = true;
            CanKeepAlive = true;

            Task.Run(() =>
            {
                DateTime lastLog = DateTime.Now;
                while (_continue)
                {
                    try
                    {
                        if (CanKeepAlive)
                        {
                            // Only a quick skip: another caller can start between this check and
                            // Send's own claim, in which case Send waits for it.
                            if (!_busy)
                            {
                                if (sendKeepAlive())
                                    lastLog = DateTime.Now;

                                if (ChangeState(out RtState? newState) == true)
                                {
                                    // Even after continue the finally block runs, so every pass
                                    // ends with the three-second sleep.
                                    if (newState.HasValue == true)
                                        continue;
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, 1000);
                    }
                    finally
                    {
                        System.Threading.Thread.Sleep(3000);
                    }
                }


            });

        }

        private bool sendKeepAlive()
        {
            string c = "KEEPALIVE" + LF;
            return Send((c, "KeepAlive"), out string result);
        }

        /// <summary>
        /// True only when a last-close time was read, its date lies before yesterday, and the
        /// device does not report a fiscal close as its last operation. Example: on day 10, a close
        /// on day 9 returns false at once, while one on day 8 leads to the FiscalCloseIsLastOp
        /// check. An unreadable close time also returns false.
        /// </summary>
        public bool IsNecessaryFiscalClose()
        {
            _lastFiscalClose = GetLastFiscalClose();
            if (_lastFiscalClose != null && _lastFiscalClose.Value.Date < DateTime.Now.Date.AddDays(-1))
            {
                if (FiscalCloseIsLastOp() == false)
                {
                    return true;
                }
            }
            return false;
        }

        //CASSA
        public bool SendToDisplay(string ope, string ope2, string cli, string cli2)
        {
            // Each of the four texts goes through CleanInputPosRev before being placed between the
            // single quotes of its field.
            string c = "vis ope1='" + PosRevHelper.CleanInputPosRev(ope) + "', ope2='" + PosRevHelper.CleanInputPosRev(ope2) + "', cli1='" + PosRevHelper.CleanInputPosRev(cli) + "', cli2='" + PosRevHelper.CleanInputPosRev(cli2) + "'" + LF;
            return Send((c, "Send To Display"), out string result);
        }

        public bool OpenCash()
        {
            string c = "inp term = 37" + LF;
            return Send((c, "Open Cash"), out string result);
        }
        /// <summary>
        /// Always programs exactly eight slots: vats[i] goes to slot i+1, slots past the array get
        /// 0 and entries past the eighth are ignored. Example: {4, 10, 22} sets slots 1 to 3 and
        /// writes ALIQ=0 to slots 4 to 8, so Send waits for eight replies.
        /// </summary>
        public bool SetVat(int[] vats)
        {
            string c = "";

            for (int i = 0; i < 8; i++)
            {
                if (vats.Length > i)
                {
                    c += string.Format("PIVA NR={0}, ALIQ={1}{2}", i + 1, vats[i], LF);
                }
                else
                {
                    c += string.Format("PIVA NR={0}, ALIQ=0{1}", i + 1, LF);
                }
            }

            return Send((c, "Set Vat"), out string result);
        }

        public bool SendLottery()
        {
            string c = CLEAR;
            c += RESPRN;
            c += CHIAVEREG;
            c += "SENDLOTT" + LF;

            // Four lines with a 30-second reply timeout instead of the default five.
            return Send((c, "Send Lott"), out string result, false, false, false, 30);
        }

        /// <summary>
        /// True only when the query succeeds, the reply is exactly 12 characters and its fourth
        /// two-character pair is "41". Example: "0102034104FF" splits into 01, 02, 03, 41, 04, FF,
        /// and index 3 is "41".
        /// </summary>
        public bool IsRtIdle()
        {
            string cmd = "INFO CODICE=6" + LF;
            if (Send((cmd, "CheckTransRT"), out string result, false, false, false, 30))
            {
                if (result.Length == 12)
                {
                    Logger.Info("info 6: " + result, resultLabel: "IsRtIdle");
                    var byteArray = Enumerable.Range(0, result.Length / 2).Select(i => result.Substring(i * 2, 2)).ToArray();

                    if (byteArray[3] == "41")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the sixth comma-separated field of the reply; null when the exchange fails or the
        /// reply has fewer than 14 fields. checkOpenTran treats this value as hundredths, comparing
        /// it with a sale total multiplied by 100.
        /// </summary>
        public long? GetFiscalTotal()
        {
            string c = "INFO CODICE=4" + LF;
            if (Send((c, "CheckTotal"), out string result, false, false, false, 5))
            {
                var resultArray = result.Split(',');
                if (resultArray.Length >= 14)
                {
                    return resultArray[5].ToLongOrNull();
                }
            }
            return null;
        }
        /// <summary>
        /// Same query as GetFiscalTotal; true only when the fourteenth field reads as the integer
        /// 1, false on any failure.
        /// </summary>
        public bool FiscalCloseIsLastOp()
        {
            string c = "INFO CODICE=4" + LF;
            if (Send((c, "CheckTotal"), out string result, false, false, false, 5))
            {
                var resultArray = result.Split(',');
                if (resultArray.Length >= 14)
                {
                    return resultArray[13].ToIntOrNull() == 1;
                }
            }
            return false;
        }
        /// <summary>
        /// Leans towards open: a failed exchange, a reply with other than exactly 14 fields, or an
        /// exception all return true; only a 14-field reply whose field 1 is not "1" returns false.
        /// checkOpenTran loops on this, so an unreachable device keeps it waiting until its own
        /// deadline.
        /// </summary>
        public bool IsOpenTrans()
        {
            try
            {
                string c = CLEAR;
                c += "INFO CODICE=4" + LF; //Total
                if (Send((c, "CheckOpenTrans"), out string result, false, false, false, 5))
                {
                    var resultArray = result.Split(',');
                    if (resultArray.Length == 14)
                    {
                        if (resultArray?[1] == "1")
                            return true;

                        return false;
                    }
                    else
                        return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, 1000);
                return true;
            }
        }

        /// <summary>
        /// Loops while the device still reports an open transaction. While the paper-end flag is
        /// set, the loop only remembers that an error happened. Once paper is back, the fiscal
        /// total decides whether the receipt was recorded. If it was not, the receipt is reset, a
        /// fresh ticket number is built and the same body is sent again. Returns true as soon as no
        /// transaction is open. Without the paper-end flag, a transaction still reported open after
        /// 30 seconds, as when the device no longer answers, ends the wait with false.
        /// </summary>
        private bool checkOpenTran(string body, string cmd, double total, out string ticketNo)
        {
            ticketNo = "";
            string s;
            bool hasError = false;
            // Counts passes spent in the recovery branch; once it reaches zero every further pass
            // resends without looking at the total.
            int retry = 5;
            // The deadline is consulted only in the branch with no paper-end flag and no earlier
            // error.
            DateTime until = DateTime.Now.AddSeconds(30);
            while (IsOpenTrans())
            {
                try
                {
                    // LastState is refreshed by the ChangeState call at the end of each pass,
                    // since the caller has the keep-alive loop switched off.
                    if (LastState.HasFlag(RtState.PrinterPaperEnd))
                    {
                        if (hasError == false)
                            hasError = true;
                    }
                    else if (hasError)
                    {
                        // A missing total becomes 0, which forces the resend path below.
                        var tot = GetFiscalTotal() ?? 0;

                        // Resend when retries are spent, the total is missing or unchanged, or it
                        // grew by less than the sale. Example: _lastTotal 10000 and total 25.50
                        // give a threshold of 12550; a device total of 12550 or more counts as
                        // recorded and nothing is resent. With total 0, as ReturnItemReceipt
                        // passes, only an unchanged or lower total resends.
                        if (retry <= 0 || tot == 0 || tot == _lastTotal || tot < _lastTotal + (long)(total * 100))
                        {
                            // RESPRN goes first on its own, then the ticket number is rebuilt from
                            // fresh serial and closing-number queries before the full body goes
                            // out again with a 120-second timeout.
                            if (Send((RESPRN, "AnnullaScontrinoPending"), out string result))
                            {
                                if (GetSerialPrinter(out string sN))
                                {
                                    if (GetFiscalClosingNumber(out s))
                                    {
                                        ticketNo = GenerateTicketNo(s, sN);
                                        if (Send((body, cmd), out result, false, false, false, 120))
                                        {
                                            hasError = false;
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        // Reached whether or not a resend was tried, unless it succeeded; a
                        // receipt judged recorded just keeps looping here until IsOpenTrans
                        // reports closed.
                        retry--;
                    }
                    else if (DateTime.Now > until)
                    {
                        return false;
                    }

                    // Refreshes LastState so the next pass sees whether the paper-end flag
                    // cleared; an exception in any step ends the wait with false.
                    ChangeState(out RtState? newState);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, 1000);
                    return false;
                }
            }

            // The transaction is no longer open, at once or after recovery; ticketNo stays empty
            // unless a resend rebuilt it.
            return true;
        }

        /// <summary>
        /// The reply must match dd/MM/yy HH:mm exactly, parsed with the current culture; any other
        /// text, a failed exchange or an exception gives null.
        /// </summary>
        public DateTime? GetLastFiscalClose()
        {
            try
            {
                string c = CLEAR;
                c += RESPRN;
                c += CHIAVEREG;
                c += "INFO CODICE=12" + LF;
                if (Send((c, "GetLastFiscalClose"), out string result))
                {
                    if (DateTime.TryParseExact(result, "dd/MM/yy HH:mm", null, System.Globalization.DateTimeStyles.None, out DateTime res))
                    {
                        return res;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, 1000);
                return null;
            }
        }
        /// <summary>
        /// Caches the reply in SerialPrinter, or clears it to "" on failure;
        /// GenerateTicketNoBarcode reads that cached value, so this must run before it.
        /// </summary>
        public bool GetSerialPrinter(out string serial)
        {
            string c = CLEAR;
            c += RESPRN;
            c += CHIAVEREG;
            c += "INFO CODICE=1" + LF;
            if (Send((c, "GetSerialPrinter"), out serial))
            {
                SerialPrinter = serial;
                return true;
            }
            else
            {
                SerialPrinter = "";
                return false;
            }
        }

        /// <summary>
        /// Returns the raw reply text; GenerateTicketNo and GenerateTicketNoBarcode parse it as an
        /// integer and add one.
        /// </summary>
        public bool GetFiscalClosingNumber(out string fiscalClosing)
        {
            string c = "INFO CODICE=10" + LF;
            if (Send((c, "GetFiscalClosingNumber"), out fiscalClosing))
            {
                return true;
            }
            return false;
        }

        public bool GetTicketNumber(out string ticketNumb)
        {
            string c = "INFO CODICE=11" + LF;
            if (Send((c, "GetTicketNumber"), out ticketNumb))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The version text is read but not returned; only success is reported.
        /// </summary>
        public bool GetFirmwareVersion()
        {
            string c = "INFO CODICE=3" + LF;
            if (Send((c, "GetFirmwareVersion"), out string version))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the text before the first ';', removes every lowercase x and parses the rest as
        /// hexadecimal into RtState; for example "1A;5" gives 26. A reply without ';' still returns
        /// true with rtState null, which ChangeState treats as no change; a parse failure is logged
        /// and returns false.
        /// </summary>
        public bool CheckRtState(out RtState? rtState)
        {
            rtState = null;
            var stateValue = new List<RtState>();
            string c = "INFO CODICE=1371" + LF;
            if (Send((c, "CheckRtState"), out string state))
            {
                if (state.Contains(';'))
                {
                    var status = state.Split(';').FirstOrDefault().Replace("x", "");
                    try
                    {
                        rtState = (RtState)long.Parse(status, System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Status: " + status, resultLabel: "CheckRtState");
                        Logger.Error(ex, 1000);
                        return false;
                    }
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Prints credit notes for returned rows, then builds one batch for the whole sale: prefix,
        /// optional lottery code, item lines, an optional attachment section, discounts, increments
        /// and payment closes. The ticket number is predicted from the closing number before
        /// sending; after sending, checkOpenTran decides the result and may replace it. Any
        /// exception returns false, and CanKeepAlive is restored in finally.
        /// </summary>
        public bool Sell(SellRow[] sellRows, Payments payments, CustomerModel customer, out string ticketNo)
        {
            ticketNo = "";
            try
            {
                CanKeepAlive = false;

                // Snapshot taken before any printing, credit notes included; a failed read stores
                // 0.
                _lastTotal = GetFiscalTotal() ?? 0;

                // Returns are printed first as separate credit notes, one per returned ticket. A
                // failed one fails the sale. Their ticket number is discarded: ticketNo is reset
                // below for the sale.
                if (!ReturnItemReceipt(sellRows.Where(w => w.ReturnedTicketNo != null).ToArray(), false, out ticketNo))
                    return false;

                bool withSell = sellRows.Any(a => a.ReturnedTicketNo == null);
                if (!withSell)
                    return true;

                ticketNo = "";
                string c = CLEAR;
                c += RESPRN;
                c += CHIAVEREG;

                // The lottery code is entered as two input lines ahead of the items.
                if (!payments.LotteryCode.IsNullOrEmpties())
                {
                    c += "INP TERM = 167" + LF;
                    c += "INP ALFA = '" + PosRevHelper.CleanInputPosRev(payments.LotteryCode) + "', TERM = 145" + LF;
                }

                foreach (var row in sellRows.Where(w => w.ReturnedTicketNo == null))
                {
                    // The description is cut to 20 characters before it is cleaned.
                    var des = row.Description.Length <= 20 ? row.Description : row.Description.Substring(0, 20);
                    des = PosRevHelper.CleanInputPosRev(des);
                    // Rows with zero quantity add nothing to the batch.
                    if (row.Quantity > 0)
                    {
                        // For a whole quantity above one with SeeUnitPrice, the sale line's
                        // description shows quantity and unit price and the article name follows
                        // on a message line. Example: Price 7.50 and Quantity 3 give DES='3x
                        // 2.50'; Price is the row amount, divided here to get the unit price.
                        if (payments.SeeUnitPrice && row.Quantity > 1 && row.Quantity % 1 == 0)
                        {
                            c += string.Format("VEND REP={0},PRE={1},DES='{2}x {3}'", row.Department, dblToStr(row.Price, 2), row.Quantity, Math.Round(row.Price / row.Quantity, 2).ToString("0.00"));
                            if (row.Free)
                                c += ",OMAGGIO";
                            if (row.Return)
                                c += ",RESO";
                            // This LF ends the VEND line; the prmsg line gets its LF from the
                            // shared line after the branch.
                            c += LF;
                            c += "prmsg riga='" + des + "'";
                        }
                        else
                        {
                            c += string.Format("VEND REP={0},PRE={1},DES='{2}'", row.Department, dblToStr(row.Price, 2), des);
                            if (row.Free)
                                c += ",OMAGGIO";
                            if (row.Return)
                                c += ",RESO";
                        }

                        c += LF;

                        // Increments, discount and second description apply to the sale line just
                        // written, so they must follow it.
                        if (row.Increments != 0)
                        {
                            c += "inp num=" + dblToStr(row.Increments, 2) + ", term=34" + LF;
                        }

                        if (row.Discount != null && row.Discount != 0)
                        {
                            c += "SCONTO VAL=" + dblToStr(row.Discount.Value, 2) + LF;
                        }
                        if (!string.IsNullOrEmpty(row.Description2))
                        {
                            c += "prmsg riga='" + PosRevHelper.CleanInputPosRev(row.Description2) + "'" + LF;
                        }
                    }
                    else if (row.Quantity < 0)
                    {
                        // Negative quantities print only a message line, no sale line. The
                        // description is padded to 31 and then trimmed so the line fits 40.
                        // Example: quantity -1 and price 12.50 give 4 + 31 + 8 = 43 characters, so
                        // the description is cut to 28.
                        des = des.PadRight(31, ' ');
                        var desc = string.Format("{0}x {1} ({2})", row.Quantity, des, row.Price.ToString("#0.00"));
                        if (desc.Length > 40)
                        {
                            desc = string.Format("{0}x {1} ({2})", row.Quantity, des.Substring(0, 31 - (desc.Length - 40)), row.Price.ToString("#0.00"));
                        }
                        c += "prmsg riga ='" + desc + "'" + LF;
                    }
                }

                if (withSell)
                {
                    // The attachment section opened here is closed by "alleg fine" further down
                    // under the same condition; the two conditions must stay identical.
                    if (payments.EndStrings.Length > 0 || payments.PosPayment.Length > 0 || payments.PrintBarcode)
                    {
                        c += "alleg on" + LF;
                    }

                    // Arr joins the total discount when positive; when negative it goes to the
                    // increment line, where subtracting it adds its size. Example: Arr -0.03 with
                    // no other increments gives inp num=0.03.
                    if (payments.TotalDiscount > 0 || payments.Arr > 0)
                    {
                        var tot = dblToStr(payments.TotalDiscount + payments.Arr, 2);
                        c += "Sconto val=" + tot + ",subtot" + LF;
                    }

                    if (payments.TotalIncrements != 0 || payments.Arr < 0)
                    {
                        c += "inp num=" + dblToStr(payments.TotalIncrements - payments.Arr, 2) + ", term=34" + LF;
                    }

                    // Each entry of Tickets closes its own amount with T=14; these amounts do not
                    // reduce tempTotal below.
                    if (payments.Tickets.Length != 0)
                    {
                        foreach (var tic in payments.Tickets)
                        {
                            c += "CHIUS T=14, IMP=" + dblToStr(tic, 2) + LF;
                        }
                    }


                    // tempTotal holds what is still unpaid; a close line omits IMP when its amount
                    // equals that remainder exactly. Order: credit plus fidelity, check, ticket
                    // total, coupon, card, cash. Example: Total 50, card 20 and cash 30 give
                    // "CHIUS T=5, IMP=20.00" then a plain "CHIUS T=1".
                    double tempTotal = payments.Total;
                    if (payments.TotalCredit != 0 || payments.TotalFidelity != 0)
                    {
                        var totalOP = Math.Round(payments.TotalCredit + payments.TotalFidelity, 2);
                        c += "CHIUS T=2";
                        if (tempTotal != totalOP)
                            c += ", IMP=" + dblToStr(totalOP, 2);
                        c += LF;
                        tempTotal -= totalOP;
                    }

                    if (payments.TotalCheck != 0)
                    {
                        c += "CHIUS T=3";
                        if (tempTotal != payments.TotalCheck)
                            c += ", IMP=" + dblToStr(payments.TotalCheck, 2);
                        c += LF;
                        tempTotal -= payments.TotalCheck;
                    }

                    if (payments.TotalTicket != 0)
                    {
                        c += "CHIUS T=14";
                        if (tempTotal != payments.TotalTicket)
                            c += ", IMP=" + dblToStr(payments.TotalTicket, 2);
                        c += LF;
                        tempTotal -= payments.TotalTicket;
                    }

                    if (payments.TotalCoupon != 0)
                    {
                        c += "CHIUS T=4";
                        if (tempTotal != payments.TotalCoupon)
                            c += ", IMP=" + dblToStr(payments.TotalCoupon, 2);
                        c += LF;
                        tempTotal -= payments.TotalCoupon;
                    }

                    if (payments.TotalCard != 0)
                    {
                        c += "CHIUS T=5";
                        if (tempTotal != payments.TotalCard)
                            c += ", IMP=" + dblToStr(payments.TotalCard, 2);
                        c += LF;
                        tempTotal -= payments.TotalCard;
                    }

                    if (payments.TotalCash != 0)
                    {
                        c += "CHIUS T=1";
                        if (tempTotal != payments.TotalCash)
                            c += ",IMP=" + dblToStr(payments.TotalCash, 2);
                        c += LF;
                        tempTotal -= payments.TotalCash;
                    }

                    // Serial and closing number are queried after the batch is built but before it
                    // is sent, each in its own exchange; if either fails nothing is sent and the
                    // sale returns false.
                    if (GetSerialPrinter(out string sN))
                    {
                        if (GetFiscalClosingNumber(out string fiscalClosingNum))
                        {
                            ticketNo = GenerateTicketNo(fiscalClosingNum, sN);

                            //Fine da rigo
                            if (payments.EndStrings.Length != 0)
                            {
                                foreach (var end in payments.EndStrings)
                                {
                                    // Lines shorter than 40 are right-padded to 40; longer ones
                                    // pass unchanged.
                                    var endstr = PosRevHelper.CleanInputPosRev(end).Replace("€", "E").Replace("E.", "E");
                                    string paddedEnd = "";
                                    if (endstr.Length < 40)
                                    {
                                        int diff = 40 - endstr.Length;
                                        paddedEnd = endstr + "".PadRight(diff, ' ');
                                    }
                                    else
                                    {
                                        paddedEnd = endstr;
                                    }
                                    c += "alleg riga='" + paddedEnd + "'" + LF;
                                }
                            }


                            //PosPayment
                            if (payments.PosPayment.Length != 0)
                            {
                                foreach (var pos in payments.PosPayment)
                                {
                                    var posstr = PosRevHelper.CleanInputPosRev(pos).Replace("€", "E").Replace("E.", "E");
                                    string centredPos = "";
                                    // Centring puts the odd space on the right: a 31-character
                                    // line gets 4 spaces before it and 5 after.
                                    if (posstr.Length < 40)
                                    {
                                        int diff = (int)Math.Floor((40 - posstr.Length) / 2.0);
                                        int diff2 = 40 - posstr.Length - diff;
                                        centredPos = "".PadRight(diff, ' ') + posstr + "".PadRight(diff2, ' ');
                                    }
                                    else
                                    {
                                        centredPos = posstr;
                                    }
                                    c += "alleg riga='" + centredPos + "'" + LF;
                                }
                            }


                            //Barcode
                            if (payments.PrintBarcode)
                            {
                                // Built from the closing number and the SerialPrinter value cached
                                // by GetSerialPrinter just above.
                                var ean = EanHelper.EanNum(GenerateTicketNoBarcode(fiscalClosingNum));
                                c += "alleg riga='" + ean + "', barcode" + LF;
                            }

                            if (payments.EndStrings.Length > 0 || payments.PosPayment.Length > 0 || payments.PrintBarcode)
                            {
                                c += "alleg fine" + LF;
                            }


                            Logger.DebugInfo("Send Cash: " + c, 3000, "Sell");
                            // Sent with a 120-second reply timeout.
                            bool res = Send((c, "Sell"), out string result, false, false, false, 120);

                            // A refused batch that left no transaction open recorded nothing.
                            if (!res && !IsOpenTrans())
                                return false;

                            var ttr = string.Empty;
                            // Otherwise the reply to the batch does not decide the outcome. The
                            // result is whatever checkOpenTran returns once the device closes the
                            // transaction, and its ticket number wins if it regenerated one.
                            res = checkOpenTran(c, "Sell", payments.Total, out ttr);
                            if (!string.IsNullOrEmpty(ttr) && ticketNo != ttr)
                                ticketNo = ttr;

                            return res;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, 1000);
                return false;
            }
            finally
            {
                CanKeepAlive = true;
            }
        }

        /// <summary>
        /// Returns true as soon as the closing batch is accepted: the idle wait may run out after
        /// five checks ten seconds apart, and a failed lottery send is only logged. withSend adds
        /// one line to the batch and triggers SendLottery afterwards.
        /// </summary>
        public bool DailyClosing(bool withSend)
        {
            int cnt = 5;
            string c = CLEAR;
            c += RESPRN;
            c += CHIAVEREG;
            c += "azzgio tipo=1" + LF;
            if (withSend)
            {
                c += "RTEJ INVIOAE" + LF;
            }
            bool res = Send((c, "DailyClosing"), out string result, false, false, false, 120);
            if (res)
            {
                while (cnt > 0)
                {
                    if (IsRtIdle())
                    {
                        break;
                    }
                    cnt--;
                    System.Threading.Thread.Sleep(10000);
                }

                if (withSend)
                {
                    res = SendLottery();
                    if (!res)
                    {
                        Logger.Error("Send lottery failed.", 1000);
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Same shape as DailyClosing without the send step: an accepted batch, then up to five
        /// idle checks ten seconds apart, then true.
        /// </summary>
        public bool DailyRead()
        {
            int cnt = 5;
            string c = CLEAR;
            c += RESPRN;
            c += CHIAVEREG;
            c += "report num=3" + LF; //Report giornaliero
            bool res = Send((c, "DailyRead"), out string result, false, false, false, 120);
            if (res)
            {
                while (cnt > 0)
                {
                    if (IsRtIdle())
                    {
                        break;
                    }
                    cnt--;
                    System.Threading.Thread.Sleep(10000);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public bool SendFeesRT()
        {
            return false;
        }
        public bool RePrintLastTicket()
        {
            string c = "INP TERM=183" + LF;
            return Send((c, "Re-Print last Ticket"), out string result);
        }

        /// <summary>
        /// Adds one to the closing-number reply, formats it as two four-digit groups, swaps them
        /// and appends the serial: 41 gives "0042-0000-" plus serial, and 123456 gives "3457-0012-"
        /// plus serial. It also stores serial in SerialPrinter. A non-numeric reply is logged and
        /// null is returned.
        /// </summary>
        private string GenerateTicketNo(string ticketNo, string serial)
        {
            try
            {
                SerialPrinter = serial;
                string num = (Convert.ToInt64(ticketNo) + 1).ToString("0000-0000");
                var arr = num.Split('-');
                return arr[1] + "-" + arr[0] + "-" + SerialPrinter;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, 1000);
                Logger.Error("Error on GenerateTicketNo from: ticketNo '" + ticketNo + "', serial '" + serial + "'", 1000);
                return null;
            }
        }

        /// <summary>
        /// Builds 17 characters: the last four of SerialPrinter, or "1000" when it is shorter than
        /// four, then the incremented closing number as eight digits right-padded with '1' to 13.
        /// Example: closing 41 and a serial ending 5678 give "5678" + "0000004211111". A
        /// non-numeric closing number throws, which Sell's catch turns into false.
        /// </summary>
        private string GenerateTicketNoBarcode(string ticketNo)
        {
            string num = (Convert.ToInt64(ticketNo) + 1).ToString("0000-0000");
            var serialPart = SerialPrinter.Length >= 4 ? SerialPrinter.Substring(SerialPrinter.Length - 4, 4) : "1".PadRight(4, '0');
            return serialPart.PadRight(4, '0') + num.Replace("-", "").PadRight(13, '1');
        }

        /// <summary>
        /// Fits text into totalDigit columns; text at least that long is cut to exactly totalDigit
        /// characters.
        /// </summary>
        private string alignRow(string c, string align, int totalDigit)
        {
            int preDigit = c.Length;
            if (totalDigit <= preDigit)
                return c.Substring(0, totalDigit);

            // "r" prepends spaces and "l" appends them. Any other align value returns the text
            // unchanged.
            if (align.ToLower() == "r")
            {
                return c.PadLeft(totalDigit, ' ');
            }

            // "c" centres with a lean to the right: 20 characters in 40 are padded left to 31, so
            // 11 spaces before and 9 after.
            if (align.ToLower() == "c")
            {
                c = c.PadLeft(((totalDigit - preDigit) / 2) + preDigit + 1, ' ');
                return c.PadRight(totalDigit, ' ');
            }
            else if (align.ToLower() == "l")
            {
                return c.PadRight(totalDigit, ' ');
            }
            else
                return c;
        }

        /// <summary>
        /// Prints a non-fiscal receipt of 40-column rows between nofis apri and nofis chiudi:
        /// items, discounts, total, each payment kind above zero, an optional customer block for an
        /// invoice, end strings and barcode. For an invoice two copies are sent, the cashier copy
        /// with an extra marker line first and the customer copy only if that succeeds.
        /// </summary>
        public bool SellNoFiscal(SellRow[] sellRows, Payments payments, CustomerModel customer, bool forInvoice, string ticketNoBarcode)
        {
            int totalDigit = 40;
            string commandCliSeeFiscal = CLEAR;
            commandCliSeeFiscal += RESPRN;
            commandCliSeeFiscal += CHIAVEREG;
            commandCliSeeFiscal += "nofis apri" + LF;
            commandCliSeeFiscal += "nofis riga='DESCRIZIONE                         EURO'" + LF;
            foreach (var tp in sellRows)
            {
                var des = tp.Description.Length <= 20 ? tp.Description : tp.Description.Substring(0, 20);
                des = PosRevHelper.CleanInputPosRev(des);
                // The quantity column is four wide; a longer one such as "12.5x" takes one column
                // from the description so the row stays 4 + 30 + 6. Example: Quantity 2 gives "2x
                // ".
                var q = (tp.Quantity.ToString() + "x").PadRight(4, ' ');
                var p = dblToStr(tp.Price, 2);
                string discount = null;
                if (tp.Free)
                    p = dblToStr(0, 2);

                // Runs after the free check, so a free row with increments shows Price plus
                // Increments.
                if (tp.Increments != 0)
                {
                    p = dblToStr(tp.Price + tp.Increments, 2);
                }

                if (tp.Discount != null && tp.Discount != 0)
                {
                    discount = dblToStr(tp.Discount.Value, 2);
                }

                if (q.Length > 4)
                {
                    commandCliSeeFiscal += "nofis riga='" + q + des.PadRight(30 - (q.Length - 4), ' ') + p.PadLeft(6, ' ') + "'" + LF;
                }
                else
                {
                    commandCliSeeFiscal += "nofis riga='" + q + des.PadRight(30, ' ') + p.PadLeft(6, ' ') + "'" + LF;
                }

                if (discount != null)
                {
                    commandCliSeeFiscal += "nofis riga='" + "SCONTO".PadRight(30, ' ') + ("-" + discount).PadLeft(10, ' ') + "'" + LF;
                }
            }

            if (payments.TotalDiscount > 0)
                commandCliSeeFiscal += "nofis riga='" + "SCONTO".PadRight(30, ' ') + ("-" + dblToStr(payments.TotalDiscount, 2)).PadLeft(10, ' ') + "'" + LF;

            commandCliSeeFiscal += "nofis riga='" + "TOTALE".PadRight(30, ' ') + dblToStr(payments.Total, 2).PadLeft(10, ' ') + "',opz=8" + LF;


            if (payments.TotalCoupon > 0)
                commandCliSeeFiscal += "nofis riga='" + "COUPON".PadRight(30, ' ') + dblToStr(payments.TotalCoupon, 2).PadLeft(10, ' ') + "'" + LF;

            if (payments.TotalCard > 0)
                commandCliSeeFiscal += "nofis riga='" + "ELETTRONICO".PadRight(30, ' ') + dblToStr(payments.TotalCard, 2).PadLeft(10, ' ') + "'" + LF;

            if (payments.TotalCash > 0)
                commandCliSeeFiscal += "nofis riga='" + "CONTANTI".PadRight(30, ' ') + dblToStr(payments.TotalCash, 2).PadLeft(10, ' ') + "'" + LF;

            if (payments.TotalCredit > 0)
                commandCliSeeFiscal += "nofis riga='" + "A CREDITO".PadRight(30, ' ') + dblToStr(payments.TotalCredit, 2).PadLeft(10, ' ') + "'" + LF;

            if (payments.TotalTicket > 0)
                commandCliSeeFiscal += "nofis riga='" + "TICKET".PadRight(30, ' ') + dblToStr(payments.TotalTicket, 2).PadLeft(10, ' ') + "'" + LF;


            if (forInvoice)
            {
                if (customer != null && !customer.Customer.IsNullOrEmpties())
                {
                    commandCliSeeFiscal += "nofis riga='" + alignRow("--- Dati Cliente ---", "c", totalDigit) + "'" + LF;
                    commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(customer.Customer), "c", totalDigit) + "'" + LF;

                    if (!customer.Address.IsNullOrEmpties())
                        commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(customer.Address), "c", totalDigit) + "'" + LF;

                    if (!customer.PostalCode.IsNullOrEmpties() && !customer.City.IsNullOrEmpties() && !customer.Province.IsNullOrEmpties())
                        commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(customer.PostalCode) + " " + PosRevHelper.CleanInputPosRev(customer.City) + "(" + PosRevHelper.CleanInputPosRev(customer.Province) + ")", "c", totalDigit) + "'" + LF;
                    else if (!customer.PostalCode.IsNullOrEmpties() && !customer.City.IsNullOrEmpties())
                        commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(customer.PostalCode) + " " + PosRevHelper.CleanInputPosRev(customer.City), "c", totalDigit) + "'" + LF;

                    if (!customer.VatNumber.IsNullOrEmpties())
                        commandCliSeeFiscal += "nofis riga='" + "P.IVA " + alignRow(PosRevHelper.CleanInputPosRev(customer.VatNumber), "c", totalDigit) + "'" + LF;
                }


                commandCliSeeFiscal += "nofis riga='" + alignRow("--- SEGUE FATTURA ---", "c", totalDigit) + "'" + LF;
            }

            if (payments.EndStrings.Any())
            {
                foreach (var end in payments.EndStrings)
                {
                    commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(end), "l", totalDigit) + "'" + LF;
                }
            }

            if (payments.PrintBarcode)
                commandCliSeeFiscal += "nofis riga='" + PosRevHelper.CleanInputPosRev(ticketNoBarcode) + "', barcode" + LF + LF;

            // The cashier copy is taken before either copy gets its closing line, so both share
            // every row written so far.
            string commandReceiverSeeFiscal = commandCliSeeFiscal;
            commandReceiverSeeFiscal += "nofis riga='" + alignRow("--- COPIA CASSIERE ---", "c", totalDigit) + "'" + LF;
            commandCliSeeFiscal += "nofis chiudi" + LF;
            commandReceiverSeeFiscal += "nofis chiudi" + LF;
            if (forInvoice)
            {
                if (Send((commandReceiverSeeFiscal, "SellForInvoice"), out string result, false, false, false, 120))
                {
                    return Send((commandCliSeeFiscal, "SellForInvoice"), out result, false, false, false, 120);
                }
                else return false;
            }
            else
                return Send((commandCliSeeFiscal, "SellNoFiscal"), out string pp, false, false, false, 120);
        }

        /// <summary>
        /// Rows with '@' at both ends are centred, at the start only left-aligned, at the end only
        /// right-aligned, each to 40 columns; other rows go out as given after cleaning. Every '@'
        /// in a marked row is removed, inner ones included.
        /// </summary>
        public bool PrintManageDocument(string[] rows, string barcode)
        {
            int totalDigit = 40;
            string commandCliSeeFiscal = CLEAR;
            commandCliSeeFiscal += RESPRN;
            commandCliSeeFiscal += CHIAVEREG;
            commandCliSeeFiscal += "nofis apri" + LF;
            foreach (var row in rows)
            {
                if (row.StartsWith("@") && row.EndsWith("@"))
                {
                    commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(row.Replace("@", "")), "c", totalDigit) + "'" + LF;
                }
                else if (row.StartsWith("@"))
                {
                    commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(row.Replace("@", "")), "l", totalDigit) + "'" + LF;
                }
                else if (row.EndsWith("@"))
                {
                    commandCliSeeFiscal += "nofis riga='" + alignRow(PosRevHelper.CleanInputPosRev(row.Replace("@", "")), "r", totalDigit) + "'" + LF;
                }
                else
                {
                    commandCliSeeFiscal += "nofis riga='" + PosRevHelper.CleanInputPosRev(row) + "'" + LF;
                }



            }


            // A non-empty barcode adds a barcode row followed by one extra line break.
            if (!string.IsNullOrEmpty(barcode))
                commandCliSeeFiscal += "nofis riga='" + PosRevHelper.CleanInputPosRev(barcode) + "', barcode" + LF + LF;

            commandCliSeeFiscal += "nofis chiudi" + LF;

            return Send((commandCliSeeFiscal, "PrintManageDocument"), out string pp, false, false, false, 120);
        }

        /// <summary>
        /// Writes five fixed rates to slots 1 to 5; SendRep binds departments 1 to 5 to those slots
        /// through IVA=1 to 5, so the two lists must be kept in step.
        /// </summary>
        public bool SendPVat()
        {
            string c = CLEAR;
            c += "PIVA NR=1, ALIQ=0" + LF;
            c += "PIVA NR=2, ALIQ=4" + LF;
            c += "PIVA NR=3, ALIQ=5" + LF;
            c += "PIVA NR=4, ALIQ=10" + LF;
            c += "PIVA NR=5, ALIQ=22" + LF;

            return Send((c, "Send PVat"), out string result, false, false, false, 30);
        }

        /// <summary>
        /// Each department line names its VAT slot by number, so SendPVat must have set those slots
        /// first.
        /// </summary>
        public bool SendRep()
        {
            string c = CLEAR;
            c += "PREP NR=1, DES='REP0', LIS=100000, BAT=SI, IVA=1, PRE=0, GRU=1, SCONTO=SI, FLGDESCR=SI" + LF;
            c += "PREP NR=2, DES='REP4', LIS=100000, BAT=SI, IVA=2, PRE=0, GRU=1, SCONTO=SI, FLGDESCR=SI" + LF;
            c += "PREP NR=3, DES='REP5', LIS=100000, BAT=SI, IVA=3, PRE=0, GRU=1, SCONTO=SI, FLGDESCR=SI" + LF;
            c += "PREP NR=4, DES='REP10', LIS=100000, BAT=SI, IVA=4, PRE=0, GRU=1, SCONTO=SI, FLGDESCR=SI" + LF;
            c += "PREP NR=5, DES='REP22', LIS=100000, BAT=SI, IVA=5, PRE=0, GRU=1, SCONTO=SI, FLGDESCR=SI" + LF;

            return Send((c, "Send PRep"), out string result, false, false, false, 30);
        }

        /// <summary>
        /// Runs a daily closing without sending, then the VAT slots, then the departments, stopping
        /// at the first failure.
        /// </summary>
        public bool BaseSetting()
        {
            if (DailyClosing(false))
            {
                if (SendPVat())
                {
                    if (SendRep())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the keep-alive loop after its current pause and closes stream and client, ignoring
        /// exceptions from either; later exchanges fail inside Send and return false.
        /// </summary>
        public void Close()
        {
            _continue = false;
            try
            {
                _stream?.Close();
            }
            catch { }
            try
            {
                _tcpClient.Close();
            }
            catch { }
        }

        /// <summary>
        /// Rejects tickets issued for invoices. DocumentCode must split into exactly three
        /// dash-separated parts, sent as NUMSCO, ZNUMBER and MATR with the document date as ddMMyy;
        /// short-circuit evaluation queries closing number and serial only then. Prices go out as
        /// absolute values. Unlike Sell there is no open-transaction wait, and ticketNo keeps the
        /// predicted number even when false is returned.
        /// </summary>
        public bool CancelReceipt(DocumentsModel documents, SellRow[] sellRows, out string ticketNo)
        {
            ticketNo = "";
            var ticketParts = documents.DocumentCode.Split('-');
            string date = documents.Date.Date.ToString("ddMMyy");
            if (documents.TicketForInvoice)
            {
                Logger.Error("Cancel receipt failed for Ticket for Invoice");
                return false;
            }
            else if (ticketParts.Length == 3
                && GetFiscalClosingNumber(out string s)
                && GetSerialPrinter(out string sN))
            {
                ticketNo = GenerateTicketNo(s, sN);

                string c = RESPRN;
                c += "SETP ABORTFILE=SI" + LF;
                c += "DOCANNULLO NUMSCO=" + PosRevHelper.CleanInputPosRev(ticketParts[0]) + ", ZNUMBER=" + PosRevHelper.CleanInputPosRev(ticketParts[1]) + ", DATASCO=" + date + ", MATR='" + PosRevHelper.CleanInputPosRev(ticketParts[2]) + "'" + LF;
                foreach (var row in sellRows)
                {
                    var des = row.Description.Length <= 20 ? row.Description : row.Description.Substring(0, 20);
                    des = PosRevHelper.CleanInputPosRev(des);
                    c += string.Format("VEND REP={0},PRE={1},DES='{2}'{3}", row.Department, dblToStr(Math.Abs(row.Price), 2), des, LF);
                }
                c += "CHIUS" + LF;
                bool res = Send((c, "CancelReceipt"), out string result, false, false, false, 120);
                if (res)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Switches the keep-alive off for the run; Sell calls the other overload with false
        /// because it manages CanKeepAlive itself.
        /// </summary>
        public bool ReturnItemReceipt(SellRow[] sellRows, out string ticketNo)
        {
            return ReturnItemReceipt(sellRows, true, out ticketNo);
        }

        /// <summary>
        /// Issues one credit note per distinct ReturnedTicketNo, dated with the group's earliest
        /// ReturnedTicketDateTime; Min skips null dates, and a group with none makes .Value throw,
        /// which the catch turns into false. A ticket with a malformed code or a failed query is
        /// only logged and skipped, and the method still returns true. ticketNo ends as the number
        /// of the last ticket processed.
        /// </summary>
        public bool ReturnItemReceipt(SellRow[] sellRows, bool manageKeepAlive, out string ticketNo)
        {
            if (manageKeepAlive)
                CanKeepAlive = false;

            ticketNo = "";
            try
            {
                var tickets = sellRows.Where(w => w.ReturnedTicketNo != null).GroupBy(x => x.ReturnedTicketNo)
                    .Select(g =>
                        new { ReturnedTicketNo = g.Key, ReturnedTicketDateTime = g.Min(x => x.ReturnedTicketDateTime) })
                .ToArray();

                foreach (var ttr in tickets)
                {
                    ticketNo = "";
                    var ticketParts = ttr.ReturnedTicketNo.Split('-');
                    DateTime? ticketDate = ttr.ReturnedTicketDateTime;
                    string date = ticketDate.Value.Date.ToString("ddMMyy");
                    if (ticketParts.Length == 3)
                    {
                        if (GetFiscalClosingNumber(out string s))
                        {
                            if (GetSerialPrinter(out string sN))
                            {
                                ticketNo = GenerateTicketNo(s, sN);

                                string c = RESPRN;
                                c += "SETP ABORTFILE=SI" + LF;
                                c += "NOTACRED  NUMSCO=" + PosRevHelper.CleanInputPosRev(ticketParts[0]) + ", ZNUMBER=" + PosRevHelper.CleanInputPosRev(ticketParts[1]) + ",DATASCO=" + date + ", MATR='" + PosRevHelper.CleanInputPosRev(ticketParts[2]) + "'" + LF;
                                foreach (var row in sellRows.Where(w => w.ReturnedTicketNo == ttr.ReturnedTicketNo))
                                {
                                    var des = row.Description.Length <= 20 ? row.Description : row.Description.Substring(0, 20);
                                    des = PosRevHelper.CleanInputPosRev(des);
                                    c += string.Format("VEND REP={0},PRE={1},DES='{2}'{3}", row.Department, dblToStr(Math.Abs(row.Price), 2), des, LF);
                                }
                                c += "CHIUS" + LF;
                                bool res = Send((c, "ReturnReceipt"), out string result, false, false, false, 120);
                                // As in Sell, a refused batch with no open transaction fails the
                                // whole run at once, and otherwise checkOpenTran decides; a false
                                // result stops the remaining tickets.
                                if (!res && !IsOpenTrans())
                                    return false;

                                res = checkOpenTran(c, "ReturnReceipt", 0, out string ttr2);
                                if (!string.IsNullOrEmpty(ttr2) && ticketNo != ttr2)
                                    ticketNo = ttr2;

                                if (!res)
                                    return false;
                            }
                            else
                            {
                                Logger.Error("GetSerialPrinter error.", 1000);
                            }
                        }
                        else
                        {
                            Logger.Error("GetFiscalClosingNumber Error", 1000);
                        }
                    }
                    else
                    {
                        Logger.Error(string.Format("Ticket part length <> 3, ovvero {0}", ticketParts.Length), 1000);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, 1000);
                return false;
            }
            finally
            {
                if (manageKeepAlive)
                    CanKeepAlive = true;
            }
        }

        /// <summary>
        /// Prints one non-fiscal copy headed with the document code and date, rows laid out as in
        /// SellNoFiscal, and the document total, with no payment or customer lines.
        /// </summary>
        public bool CancelNoFiscal(DocumentsModel documents, SellRow[] sellRows)
        {
            int totalDigit = 40;
            string commandCliSeeFiscal = CLEAR;
            commandCliSeeFiscal += RESPRN;
            commandCliSeeFiscal += CHIAVEREG;
            commandCliSeeFiscal += "nofis apri" + LF;
            commandCliSeeFiscal += "nofis riga='" + "         emesso per ANNULLAMENTO        " + "'" + LF;
            commandCliSeeFiscal += "nofis riga='" + " Bolla N. " + PosRevHelper.CleanInputPosRev(documents.DocumentCode) + "'" + LF;
            commandCliSeeFiscal += "nofis riga='" + " Data: " + documents.Date.Date.ToString("dd-MM-yyyy") + "'" + LF;
            commandCliSeeFiscal += "nofis riga='" + " " + "'" + LF;
            commandCliSeeFiscal += "nofis riga='DESCRIZIONE                         EURO'" + LF;
            foreach (var tp in sellRows)
            {
                var des = tp.Description.Length <= 20 ? tp.Description : tp.Description.Substring(0, 20);
                des = PosRevHelper.CleanInputPosRev(des);
                var q = (tp.Quantity.ToString() + "x").PadRight(4, ' ');
                var p = dblToStr(tp.Price, 2);
                string discount = null;
                if (tp.Free)
                    p = dblToStr(0, 2);

                if (tp.Increments != 0)
                {
                    p = dblToStr(tp.Price + tp.Increments, 2);
                }

                if (tp.Discount != null && tp.Discount != 0)
                {
                    discount = dblToStr(tp.Discount.Value, 2);
                }

                if (q.Length > 4)
                {
                    commandCliSeeFiscal += "nofis riga='" + q + des.PadRight(30 - (q.Length - 4), ' ') + p.PadLeft(6, ' ') + "'" + LF;
                }
                else
                {
                    commandCliSeeFiscal += "nofis riga='" + q + des.PadRight(30, ' ') + p.PadLeft(6, ' ') + "'" + LF;
                }

                if (discount != null)
                {
                    commandCliSeeFiscal += "nofis riga='" + "SCONTO".PadRight(30, ' ') + ("-" + discount).PadLeft(10, ' ') + "'" + LF;
                }
            }

            commandCliSeeFiscal += "nofis riga='" + "TOTALE".PadRight(30, ' ') + dblToStr(documents.Total, 2).PadLeft(10, ' ') + "',opz=8" + LF;

            commandCliSeeFiscal += "nofis chiudi" + LF;

            return Send((commandCliSeeFiscal, "CancelNoFiscal"), out string pp, false, false, false, 120);
        }

    }

}
