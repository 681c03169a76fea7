/*
 * Drives a fiscal receipt printer, its line display and its cash drawer through the
 * Microsoft.PointOfService library, and exposes them as an ICashRt. InitConfig writes the device
 * configuration files when they are missing or differ from the generated content. Init then opens,
 * claims and enables the printer and the display; only in fiscal mode does it keep the printer as
 * a FiscalPrinter, probe its type and read its id into SerialPrinter. Sell, CancelReceipt and
 * ReturnItemReceipt read the closing and receipt counters before printing and turn them into a
 * ticket number with GenerateTicketNo. Non-fiscal documents, reports and VAT setup use the same
 * printer instance, and Close releases all three devices.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.PointOfService;
using StandardHelper.Enum;
using Common.Helper;
using Common.Model;
using Common.GlobalProperties;
using System.IO;
using StandardHelper.Models;
using System.Data;
using Common.Helper.Extention;
using Logger = Common.Helper.Logger;

namespace CashRt.Epson
{
    public class EpsonRT : ICashRt
    {
        /// <summary>
        /// Device lookup used by Init and OpenCash. It is created in Init, so OpenCash needs Init
        /// to have run first.
        /// </summary>
        PosExplorer _posExplorer = null;
        /// <summary>
        /// Generic handle on the printer, used for status events, DirectIO commands and Close. It
        /// is the same object that _fiscalprinter is cast from.
        /// </summary>
        PosCommon _posCommonFP = null;
        /// <summary>
        /// Set only when the constructor's fiscal flag is true. In non-fiscal mode every method
        /// that uses it throws a NullReferenceException, which most of them catch and turn into
        /// false.
        /// </summary>
        FiscalPrinter _fiscalprinter = null;

        public event OnDailyClosingEvent OnDailyClosing = null;
        public event OnDailyClosedEvent OnDailyClosed = null;
        public event OnStatusChangedEvent OnStatusChanged = null;
        public event OnCommandErrorEvent OnCommandError = null;

        public CashRtModel CashRtModel { get; private set; } = CashRtModel.Epson;
        public int Port { get; private set; }
        /// <summary>
        /// Last state taken from printer status events. Any status outside the cover-open and slip
        /// paper cases sets it back to None.
        /// </summary>
        public RtState LastState { get; set; }
        bool _isRT = false;
        private volatile bool _busy = false;
        private bool _continue = false;
        public bool CanKeepAlive { get; set; } = false;
        private DateTime? _lastFiscalClose = null;
        public string SerialPrinter { get; set; }
        public DoDailyClosing DoDailyClosing { get; set; }

        private string _rtType;
        private bool _isFiscal;
        private string _ip;
        private EpsonModel _epsonModel;
        private bool _pendingReceipt;

        /// <summary>
        /// Only stores the settings. No device is touched until InitConfig and Init are called.
        /// </summary>
        public EpsonRT(string ip, EpsonModel epsonModel, bool fiscal = true)
        {
            _isFiscal = fiscal;

            _ip = ip;
            _epsonModel = epsonModel;
            _pendingReceipt = false;
        }

        private CashDrawer _cashDrawer;
        private LineDisplay _lineDisplay;

        /// <summary>
        /// Handler that Init attaches to the printer. It maps each status code to a log message and
        /// an RtState; only the cover-open codes and the slip empty and near-empty codes give a
        /// state other than None.
        /// </summary>
        private void onStatusUpdateEvent(object source, StatusUpdateEventArgs d)
        {
            try
            {
                Logger.DebugInfo($"Status: {d}");
                string StatusMessage = "unknown";
                RtState newState = RtState.None;
                switch (d.Status)
                {
                    case 12:
                        StatusMessage = "Cover OK";
                        break;
                    case 11:
                        newState = RtState.CoverOpen;
                        StatusMessage = "Cover Open";
                        break;
                    case 1001:
                        StatusMessage = "Idle";
                        break;
                    case 61:
                        StatusMessage = "Journal Cover OK";
                        break;
                    case 60:
                        newState = RtState.CoverOpen;
                        StatusMessage = "Journal Cover Open";
                        break;
                    case 21:
                        StatusMessage = "Journal Empty";
                        break;
                    case 22:
                        StatusMessage = "Journal Near Empty";
                        break;
                    case 23:
                        StatusMessage = "Journal Paper OK";
                        break;
                    case 2002:
                        StatusMessage = "Power Off";
                        break;
                    case 2003:
                        StatusMessage = "Power Offline";
                        break;
                    case 2004:
                        StatusMessage = "Power Off Offline";
                        break;
                    case 2001:
                        StatusMessage = "Power Online";
                        break;
                    case 63:
                        StatusMessage = "Receipt Cover OK";
                        break;
                    case 62:
                        newState = RtState.CoverOpen;
                        StatusMessage = "Receipt Cover Open";
                        break;
                    case 24:
                        StatusMessage = "Receipt Empty";
                        break;
                    case 25:
                        StatusMessage = "Receipt Near Empty";
                        break;
                    case 26:
                        StatusMessage = "Receipt Paper OK";
                        break;
                    case 65:
                        StatusMessage = "Slip Cover OK";
                        break;
                    case 64:
                        newState = RtState.CoverOpen;
                        StatusMessage = "Slip Cover Open";
                        break;
                    case 27:
                        newState = RtState.PrinterPaperEnd;
                        StatusMessage = "Slip Empty";
                        break;
                    case 28:
                        newState = RtState.PrinterPaperNearEnd;
                        StatusMessage = "Slip Near Empty";
                        break;
                    case 29:
                        StatusMessage = "Slip Paper OK";
                        break;
                    case 2200:
                        StatusMessage = "Firmware Complete";
                        break;
                    case 2205:
                        StatusMessage = "Firmware Complete Device Not Restored";
                        break;
                    case 2203:
                        StatusMessage = "Firmware Failed Device Needs Firmware";
                        break;
                    case 2201:
                        StatusMessage = "Firmware Failed Device Ok";
                        break;
                    case 2204:
                        StatusMessage = "Firmware Failed Device Unknown";
                        break;
                    case 2202:
                        StatusMessage = "Firmware Failed Device Unrecoverable";
                        break;
                    case 2100:
                        StatusMessage = "Firmware Progress";
                        break;
                    default:
                        StatusMessage = "Unexpected status code: " + d.Status;
                        break;
                }

                // OnStatusChanged gets the old state before LastState is overwritten. Every OK or
                // idle code maps to None, so a Cover Open status followed by Cover OK raises the
                // event twice: None to CoverOpen, then CoverOpen to None. Two Cover Open statuses
                // in a row raise it only once.
                if (LastState != newState)
                {
                    OnStatusChanged?.Invoke(this, LastState, newState);
                    LastState = newState;
                }

                Logger.Info($"Status: {StatusMessage}");
            }
            catch (Exception ex)
            {
                // Exceptions, including ones thrown by OnStatusChanged subscribers, are logged
                // here so they do not leave the handler.
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Rt type
        /// </summary>
        private void checkRtStatus()
        {
            // Sends DirectIO 0x472 with the single parameter "01" and inspects the first string of
            // the reply. Init calls this only in fiscal mode, after the device is enabled.
            string[] Param = new string[1];
            string[] ObjectRet;

            Param[0] = "01";

            DirectIOData directIOData = _posCommonFP.DirectIO(0, 0x472, Param);

            var iData = directIOData.Data;
            Logger.VerboseInfo("DirectIO(): iData = " + iData);

            ObjectRet = (string[])directIOData.Object;
            Logger.VerboseInfo("DirectIO() : iObj = " + ObjectRet[0]);

            // A reply of 30 or more characters marks the printer as RT and keeps the single
            // character at index 2 as _rtType. A shorter reply leaves _isRT false. A null or empty
            // reply array throws, which makes Init return false.
            if (ObjectRet[0].Length >= 30)
            {
                Logger.Info("Printer is RT model");
                _isRT = true;
                _rtType = ObjectRet[0].Substring(2, 1);
                Logger.DebugInfo("RT type: " + _rtType);
            }
            else
            {
                Logger.Info("Printer is NOT RT model");
            }
        }

        /// <summary>
        /// Interrogazione stampante fiscale.
        /// </summary>
        /// <returns></returns>
        private DateTime? GetDate()
        {
            try
            {
                return _fiscalprinter.GetDate();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        private string GetZReport()
        {
            try
            {
                var fClosing = _fiscalprinter.GetData(FiscalData.ZReport, 0);
                string ret = fClosing.Data;
                int val = int.Parse(ret) + 1;

                return val.ToString("0000");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        private string GetReceiptNumb()
        {
            try
            {
                var fTickets = _fiscalprinter.GetData(FiscalData.FiscalReceipt, 0);
                string ret = fTickets.Data;
                int val = int.Parse(ret);

                return val.ToString("0000");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the number of the receipt about to be printed from the counters read just before
        /// it. Both the receipt and the closing counters are increased by one and written with at
        /// least four digits: closing "12", ticket "45" and SerialPrinter "S1" give "0046-0013-S1".
        /// Non-numeric counters make Convert.ToInt64 throw.
        /// </summary>
        private string GenerateTicketNo(string closingNo, string ticketNo)
        {
            return $"{((Convert.ToInt64(ticketNo)) + 1):0000}-{(Convert.ToInt64(closingNo) + 1):0000}-{this.SerialPrinter}";
        }

        /// <summary>
        /// Unlike GenerateTicketNo, this increases only the closing counter and leaves out the
        /// serial. Closing "12" and ticket "45" give "0045-0013", which is 9 characters and is
        /// padded with zeros to "0045-0013000". Results over 12 characters are cut to the first 12.
        /// </summary>
        private string GenerateTicketNoBarcode(string closingNo, string ticketNo)
        {
            var val = $"{Convert.ToInt64(ticketNo).ToString("0000")}-{(Convert.ToInt64(closingNo) + 1).ToString("0000").Replace("-", "")}";

            if (val.Length > 12)
                val = val.Substring(0, 12);

            return val.PadRight(12, '0');
        }

        /// <summary>
        /// Riga di testo allineata.
        /// Left pad.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="align">L = left, C = center, R = right</param>
        /// <returns></returns>
        private string alignRow(string c, string align, int totalDigit = 45)
        {
            // Pads c to totalDigit columns; 45 is the default and the width of every aligned line
            // in this class. Text as long as or longer than the width is cut to it, so alignment
            // is ignored then. An align value other than l, c or r returns c unchanged.
            int n = c.Length;

            if (totalDigit <= n)
                return c.Substring(0, totalDigit);

            if (align.ToLower() == "r")
            {
                return c.PadLeft(totalDigit, ' ');
            }
            else if (align.ToLower() == "c")
            {
                // Centering gives the leading side the larger share. A 20-character text in 45
                // columns is first padded left to (25 / 2) + 20 + 1 = 33, which is 13 leading
                // spaces, then padded right to 45, which leaves 12 trailing spaces.
                c = c.PadLeft(((totalDigit - n) / 2) + n + 1, ' ');

                return c.PadRight(totalDigit, ' ');
            }
            else if (align.ToLower() == "l")
            {
                return c.PadRight(totalDigit, ' ');
            }

            return c;
        }

        /// <summary>
        /// Double transform in String with comma
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        private string dblToStr(double num, int digit)
        {
            // Rounds to digit places, then always formats with exactly two decimals, so a digit
            // above 2 still shows two decimals. The comma replacement turns a culture-formatted
            // "3,50" into "3.50", so the receipt shows a dot whatever the current culture.
            return Math.Round(num, digit).ToString("0.00").Replace(',', '.');
        }

        /// <summary>
        /// Init base configs
        /// </summary>
        public void InitConfig()
        {
            // Turns off the library's own logging before any device object is created.
            Microsoft.PointOfService.Logger.Enabled = false;

            //setup reg
            bool overwriteRegSetting = false;
            // A COM setting of 0 falls back to port 1.
            var commPort = GlobalPropertyCash.Instance().GetSetting<int>(CashSetting.COM);
            if (commPort == 0)
                commPort = 1;

            // The content of the three configuration files is generated from the IP, the model and
            // the port. The files on disk are only compared against it and rewritten whole, never
            // merged.
            RegSettings regSetting = new RegSettings(_ip, _epsonModel, commPort, true, true, false, true, true, true, true, false, true);
            Configuration config = new Configuration(_ip, _epsonModel);


            //file regSetting:
            string folderRegSettingPath = regSetting.GetRegSettingsPath();
            string regSettingFileContent = regSetting.GetRegSettingsContent();
            string regSettingFileName = regSetting.GetRegSettingsName();
            string RegSettingsFileFullPath = Path.Combine(folderRegSettingPath, regSettingFileName);

            Directory.CreateDirectory(folderRegSettingPath);

            // A missing registration settings file, or one whose text differs from the generated
            // content, requires a rewrite.
            if (!File.Exists(RegSettingsFileFullPath))
            {

                overwriteRegSetting = true;
            }
            else
            {

                string fileRegSettingFileContent = File.ReadAllText(RegSettingsFileFullPath);

                if (fileRegSettingFileContent != regSettingFileContent)
                {

                    overwriteRegSetting = true;
                }
            }

            //file ePOSDeviceConfig:
            string folderePOSDeviceConfigPath = config.GetConfigurationPath();
            string ePOSDeviceConfigFileContent = config.GetConfigurationeContent();
            string ePOSDeviceConfigFileeName = config.GetConfigurationeName();
            string ePOSDeviceConfigFileFullPath = Path.Combine(folderePOSDeviceConfigPath, ePOSDeviceConfigFileeName);

            string configFileConfigContent = config.GetConfigurationContent();

            string configFileConfigName = config.GetConfigurationName();
            string configFileConfigFullPath = Path.Combine(folderePOSDeviceConfigPath, configFileConfigName);

            Directory.CreateDirectory(folderePOSDeviceConfigPath);

            // Either device configuration file missing, or either one differing from its generated
            // content, also requires a rewrite. The checks stop at the first reason found.
            if (!File.Exists(ePOSDeviceConfigFileFullPath))
            {

                overwriteRegSetting = true;
            }
            else if (!File.Exists(configFileConfigFullPath))
            {

                overwriteRegSetting = true;
            }
            else
            {

                string filePOSDeviceConfigContent = File.ReadAllText(ePOSDeviceConfigFileFullPath);
                string fileConfigFileConfigContent = File.ReadAllText(configFileConfigFullPath);

                if (filePOSDeviceConfigContent != ePOSDeviceConfigFileContent)
                {

                    overwriteRegSetting = true;
                }
                else if (fileConfigFileConfigContent != configFileConfigContent)
                {

                    overwriteRegSetting = true;
                }
            }

            // All three files are written together even if only one differed, and any existing
            // IOModulePort.xml under the common application data folder is deleted. When nothing
            // differed, no file is touched.
            if (overwriteRegSetting)
            {
                File.WriteAllText(RegSettingsFileFullPath, regSettingFileContent);
                File.WriteAllText(ePOSDeviceConfigFileFullPath, ePOSDeviceConfigFileContent);
                File.WriteAllText(configFileConfigFullPath, configFileConfigContent);

                string commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string fileFolderPath = Path.Combine(commonAppDataFolder, @"EPSON\IOModuleTest");
                string fileFullPath = Path.Combine(fileFolderPath, "IOModulePort.xml");

                if (File.Exists(fileFullPath))
                    File.Delete(fileFullPath);
            }
        }
        /// <summary>
        /// Init RT
        /// </summary>
        /// <returns>TRUE or FALSE</returns>
        public bool Init(bool withCash)
        {
            // Opens the printer and the line display, and keeps withCash for OpenCash. Any
            // failure, including one opening the display, is logged and returns false; devices
            // opened before the failure stay open.
            try
            {
                _withCash = withCash;

                _posExplorer = new PosExplorer();

                Logger.VerboseInfo("Taking FiscalPrinter device ");

                DeviceInfo di = _posExplorer.GetDevice(DeviceType.FiscalPrinter, "FiscalPrinter1");

                if (di == null)
                {
                    throw new Exception("Pos 'FiscalPrinter1' not found");
                }

                Logger.VerboseInfo("Creating instance of FiscalPrinter device ");

                // The handler is attached before Open, so status events raised while the device is
                // opened and enabled reach onStatusUpdateEvent.
                _posCommonFP = _posExplorer.CreateInstance(di);
                _posCommonFP.StatusUpdateEvent += onStatusUpdateEvent;
                _posCommonFP.Open();
                // Claim waits up to 1000 ms for exclusive access and throws if it cannot get it.
                _posCommonFP.Claim(1000);
                // PowerNotify can only be changed while the device is disabled, so it is set
                // before DeviceEnabled.
                _posCommonFP.PowerNotify = PowerNotification.Disabled;
                _posCommonFP.DeviceEnabled = true;

                Logger.Info($"FiscalPrinter state: {_posCommonFP.State}");
                Logger.Info($"FiscalPrinter PowerState: {_posCommonFP.PowerState}");

                if (_isFiscal)
                {
                    // In non-fiscal mode this cast is skipped, and so are the RT probe and the id
                    // read; _fiscalprinter stays null.
                    _fiscalprinter = (FiscalPrinter)_posCommonFP;

                    checkRtStatus();
                    // SerialPrinter holds the raw printer id and is appended to every ticket
                    // number that GenerateTicketNo builds.
                    SerialPrinter = _fiscalprinter.GetData(FiscalData.PrinterId, 0).Data;
                }

                // The display must exist under the name LineDisplay1 and be claimable for Init to
                // succeed.
                DeviceInfo di2 = _posExplorer.GetDevice(DeviceType.LineDisplay, "LineDisplay1");

                _lineDisplay = (LineDisplay)_posExplorer.CreateInstance(di2);
                _lineDisplay.Open();
                _lineDisplay.Claim(1000);
                _lineDisplay.DeviceEnabled = true;


                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        public bool IsNecessaryFiscalClose()
        {
            return false;
        }

        /// <summary>
        /// The drawer is created, opened, claimed, pulsed and closed again on every call, so it is
        /// not held between sales. When Init got withCash false, no device is touched and the
        /// method still returns true.
        /// </summary>
        public bool OpenCash()
        {
            try
            {
                if (_withCash)
                {
                    DeviceInfo di = _posExplorer.GetDevice(DeviceType.CashDrawer, "CashDrawer1");

                    _cashDrawer = (CashDrawer)_posExplorer.CreateInstance(di);
                    _cashDrawer.Open();

                    _cashDrawer.Claim(1000);

                    _cashDrawer.DeviceEnabled = true;
                    _cashDrawer.OpenDrawer();
                    _cashDrawer.DeviceEnabled = false;
                    _cashDrawer.Close();
                }

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Shows cli and cli2 on the customer display. Text shorter than the display capacity is
        /// padded with spaces to fill every cell, so old text is overwritten in one write; for
        /// example a 2x20 display gives 40 and a 25-character text is padded to 40. Otherwise,
        /// including when the capacity is 0, the display is cleared first and the text is written
        /// as is.
        /// </summary>
        public bool SendToDisplay(string ope, string ope2, string cli, string cli2)
        {
            try
            {
                string s = epurateForDisplay(cli, cli2);
                int cap = capienzaDisplay();
                if (cap > 0 && s.Length < cap)
                {
                    _lineDisplay.DisplayText(s.PadRight(cap), DisplayTextMode.Normal);
                }
                else
                {
                    _lineDisplay.ClearText();
                    _lineDisplay.DisplayText(s, DisplayTextMode.Normal);
                }

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Joins the trimmed cli, passed through Left(20), and the trimmed cli2 with one space. A
        /// null cli or cli2 throws, and SendToDisplay then returns false.
        /// </summary>
        private string epurateForDisplay(string cli, string cli2)
        {
            return $"{cli.Trim().Left(20)} {cli2.Trim()}";
        }

        /// <summary>
        /// Zero se non è stato trovato il display
        /// </summary>
        /// <returns></returns>
        private int capienzaDisplay()
        {
            // Capacity is rows times columns, so 2 rows of 20 columns give 40. A missing display,
            // a non-positive dimension or any error reading them gives 0.
            try
            {
                if (_lineDisplay == null)
                    return 0;
                int rows = _lineDisplay.DeviceRows;
                int cols = _lineDisplay.DeviceColumns;
                if (rows <= 0 || cols <= 0)
                    return 0;
                return rows * cols;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        public bool SetVat(int[] vats)
        {
            //n.d.
            return true;
        }

        /// <summary>
        /// Reports the six characters from index 4 of the printer id, not the whole id that Init
        /// stores in SerialPrinter. An id shorter than 10 characters makes Substring throw, which
        /// returns false with serialPrinter null.
        /// </summary>
        public bool GetSerialPrinter(out string serialPrinter)
        {
            try
            {
                var fPrinterId = _fiscalprinter.GetData(FiscalData.PrinterId, 0);
                var val = fPrinterId.Data;

                Logger.DebugInfo("Returned printerId: " + val);

                var region = val.Substring(0, 2);
                var serialN = val.Substring(4, 6);
                var model = val.Substring(2, 2);

                serialPrinter = serialN;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

                serialPrinter = null;
                return false;
            }
        }

        /// <summary>
        /// Get z report from printer.
        /// </summary>
        /// <returns></returns>
        public bool GetFiscalClosingNumber(out string fiscalClosing)
        {
            // Returns the raw ZReport counter string without adding one; GenerateTicketNo does the
            // increment. On failure fiscalClosing stays null and false is returned.
            fiscalClosing = null;

            try
            {
                var fClosing = _fiscalprinter.GetData(FiscalData.ZReport, 0);
                fiscalClosing = fClosing.Data;
                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Raw FiscalReceipt counter, with the same contract as GetFiscalClosingNumber. Sell,
        /// CancelReceipt and ReturnItemReceipt call both and go on only when both succeed.
        /// </summary>
        public bool GetTicketNumber(out string ticketNumb)
        {
            ticketNumb = null;

            try
            {
                var fTickets = _fiscalprinter.GetData(FiscalData.FiscalReceipt, 0);
                ticketNumb = fTickets.Data;

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Only logs the firmware string. It returns true whenever GetData succeeds, and exceptions
        /// are not caught here.
        /// </summary>
        public bool GetFirmwareVersion()
        {
            var fFirmware = _fiscalprinter.GetData(FiscalData.Firmware, 0);
            var val = fFirmware.Data;

            Logger.DebugInfo("Firmware of Cash RT: " + val);
            return true;
        }

        public bool CheckRtState(out RtState? newState)
        {
            newState = null;

            return true;
        }

        public bool Sell(SellRow[] sellRows, Payments payments, CustomerModel customer, out string ticketNo)
        {
            ticketNo = null;

            // Rows with a ReturnedTicketNo are refunded first, each original ticket on its own
            // receipt, before the sale receipt for the other rows. A failed refund fails the sale.
            // When every row is a return, ticketNo keeps the last refund's number and the method
            // returns here.
            if (!ReturnItemReceipt(sellRows.Where(w => w.ReturnedTicketNo != null).ToArray(), out ticketNo))
                return false;

            // With an empty sellRows there are neither refunds nor sale rows. The method then
            // returns true, with ticketNo set to the empty string by ReturnItemReceipt.
            bool hasSellSelect = sellRows.Any(w => w.ReturnedTicketNo == null);

            if (!hasSellSelect)
                return true;

            // Clears the refund number, so a failed counter read below returns false with ticketNo
            // null.
            ticketNo = null;

            try
            {
                _pendingReceipt = true;

                // Both counters are read before the receipt starts. If either read fails, nothing
                // is printed and false is returned.
                if (GetFiscalClosingNumber(out string closingN) && GetTicketNumber(out string ticketN))
                {
                    ticketNo = GenerateTicketNo(closingN, ticketN);

                    // ResetPrinter clears any document left open by an earlier failure before the
                    // new receipt begins.
                    _fiscalprinter.ResetPrinter();
                    _fiscalprinter.BeginFiscalReceipt(true);

                    // Local copy of the receipt discount. Line discounts below are taken out of
                    // it, so only the remaining part is printed once as "Sconto".
                    double totalDiscountLocal = payments.TotalDiscount;

                    #region prodotti
                    foreach (var s in sellRows.Where(w => w.ReturnedTicketNo == null))
                    {
                        // Price is the row total and is divided by Quantity to get the unit price.
                        // Amounts go to the printer multiplied by 10000 and quantities by 1000:
                        // Price 7.50 with Quantity 3 gives unit price 2.5, sent as price 75000,
                        // quantity 3000 and unit price 25000. Rows with zero quantity are skipped
                        // both here and in the negative-quantity loop.
                        if (s.Quantity > 0d)
                        {
                            double unitPrice = Math.Round((s.Price / s.Quantity), 3, MidpointRounding.ToEven);

                            _fiscalprinter.PrintRecItem(s.Description.Left(25),
                                (decimal)Math.Round(s.Price * 10000, 2),
                                (int)Math.Round(s.Quantity * 1000, 0),
                                getVatIdentifier(s.Vat),
                                (decimal)Math.Round(unitPrice * 10000, 2),
                                "");
                        }
                    }
                    #endregion

                    #region sconti riga
                    foreach (var s in sellRows.Where(w => w.ReturnedTicketNo == null))
                    {
                        // A negative quantity marks a line discount rather than an item. Quantity
                        // -1 with Price 2.00 prints a discount adjustment of 20000, labelled "-1x
                        // " plus the description and cut to 20 characters.
                        if (s.Quantity < 0d)
                        {
                            string rowDesc = $"-{Math.Abs(s.Quantity)}x {s.Description.Left(20)}";
                            decimal localDiscount = (decimal)Math.Round(Math.Abs(s.Price) * 10000, 2);

                            _fiscalprinter.PrintRecSubtotalAdjustment(FiscalAdjustment.AmountDiscount,
                                rowDesc.Left(20),
                                localDiscount);

                            // Each line discount is subtracted from the remaining total discount:
                            // TotalDiscount 5.00 with one 2.00 line discount leaves 3.00, printed
                            // below as 30000. A result at or below zero prints no general
                            // discount.
                            totalDiscountLocal = Math.Round(totalDiscountLocal - Math.Abs(s.Price), 2);
                        }
                    }

                    //sconti normali
                    if (totalDiscountLocal > 0d)
                    {
                        _fiscalprinter.PrintRecSubtotalAdjustment(FiscalAdjustment.AmountDiscount,
                            "Sconto",
                            (decimal)Math.Round(totalDiscountLocal * 10000, 2));
                    }
                    #endregion

                    #region arrotondamenti
                    // A negative Arr is printed as a surcharge of its absolute value, so Arr -0.02
                    // gives 200.
                    if (payments.Arr < 0d)
                    {
                        _fiscalprinter.PrintRecSubtotalAdjustment(FiscalAdjustment.AmountSurcharge,
                            "Arrotondamento",
                            (decimal)Math.Round(-payments.Arr * 10000, 2));
                    }

                    // Increments and a positive Arr are printed together as one discount of their
                    // sum. With TotalIncrements 0.10 and Arr 0.03 the amount is 1300.
                    if (payments.TotalIncrements != 0d || payments.Arr > 0d)
                    {
                        _fiscalprinter.PrintRecSubtotalAdjustment(FiscalAdjustment.AmountDiscount,
                            "Arrotondamento",
                            (decimal)Math.Round((payments.TotalIncrements + payments.Arr) * 10000, 2));
                    }
                    #endregion

                    // The subtotal and every tender below pass the same receipt total; only the
                    // second amount changes per payment type.
                    _fiscalprinter.PrintRecSubtotal((decimal)Math.Round(payments.Total * 10000, 2));

                    // One PrintRecTotal is sent per tender with a positive amount, in the order
                    // the lines are written. The description strings are passed to the printer
                    // unchanged.
                    if (payments.TotalCard > 0) _fiscalprinter.PrintRecTotal((decimal)Math.Round(payments.Total * 10000, 2), (decimal)Math.Round(payments.TotalCard * 10000, 2), "201Elettronico");
                    if (payments.TotalCoupon > 0) _fiscalprinter.PrintRecTotal((decimal)Math.Round(payments.Total * 10000, 2), (decimal)Math.Round(payments.TotalCoupon * 10000, 2), "302Coupon");
                    if (payments.TotalTicket > 0) _fiscalprinter.PrintRecTotal((decimal)Math.Round(payments.Total * 10000, 2), (decimal)Math.Round(payments.TotalTicket * 10000, 2), "301Buoni Pasto");
                    if (payments.TotalCash > 0) _fiscalprinter.PrintRecTotal((decimal)Math.Round(payments.Total * 10000, 2), (decimal)Math.Round(payments.TotalCash * 10000, 2), "001Contanti");
                    if (payments.TotalFidelity > 0) _fiscalprinter.PrintRecTotal((decimal)Math.Round(payments.Total * 10000, 2), (decimal)Math.Round(payments.TotalFidelity * 10000, 2), "303GiftCard");
                    if (payments.TotalCredit > 0) _fiscalprinter.PrintRecTotal((decimal)Math.Round(payments.Total * 10000, 2), (decimal)Math.Round(payments.TotalCredit * 10000, 2), "200GiftCard");

                    if (payments.EndStrings.Length > 0)
                    {
                        foreach (string msg in payments.EndStrings)
                        {
                            _fiscalprinter.PrintRecMessage(msg);
                        }
                    }

                    if (payments.PosPayment.Length > 0)
                    {
                        foreach (string posPayment in payments.PosPayment)
                        {
                            string paddedString = "";

                            // A POS payment line shorter than 40 characters is centred in 40
                            // columns, with the odd space on the right: 31 characters get 4 spaces
                            // before and 5 after. Longer lines are printed as is.
                            if (posPayment.Length < 40)
                            {
                                int leftPadding = (int)Math.Floor((40 - posPayment.Length) / 2.0);
                                int rightPadding = 40 - posPayment.Length - leftPadding;

                                paddedString = "".PadRight(leftPadding, ' ') + posPayment + "".PadRight(rightPadding, ' ');
                            }
                            else
                                paddedString = posPayment;

                            _fiscalprinter.PrintRecMessage(paddedString);
                        }
                    }

                    //stampa cliente 
                    PrintCustomer(customer);

                    // The barcode text comes from GenerateTicketNoBarcode, built from the same
                    // counters as ticketNo. It is passed through EanHelper.EanNum and printed with
                    // DirectIO 0x433 while the receipt is still open.
                    if (payments.PrintBarcode)
                    {
                        string[] Param = new string[1];
                        Param[0] = EanHelper.EanNum(GenerateTicketNoBarcode(closingN, ticketN));

                        //stampa il barcode senza controllare la lunghezza
                        _posCommonFP.DirectIO(0, 0x433, Param);
                    }

                    // EndFiscalReceipt(false) closes the receipt. Only after it succeeds is the
                    // pending flag cleared and true returned.
                    _fiscalprinter.EndFiscalReceipt(false);

                    _pendingReceipt = false;
                    return true;
                }

                return false;
            }
            catch (PosControlException pex)
            {
                // Any failure after the receipt began resets the printer, so the partial receipt
                // is not left open for the next call. The exception itself is only logged.
                _fiscalprinter.ResetPrinter();

                Logger.Error(pex);
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                _fiscalprinter.ResetPrinter();

                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Adds customer lines as messages to a fiscal receipt that is already open; Sell calls it
        /// before EndFiscalReceipt. Nothing is printed when customer or its Customer name is null
        /// or empty, and each line is centred in 45 columns.
        /// </summary>
        public void PrintCustomer(CustomerModel customer)
        {
            if (customer != null && !customer.Customer.IsNullOrEmpties())
            {
                _fiscalprinter.PrintRecMessage(alignRow("--- Dati Cliente ---", "c"));
                _fiscalprinter.PrintRecMessage(alignRow(customer.Customer.CleanInputPosRev(), "c"));

                if (!customer.Address.IsNullOrEmpties())
                    _fiscalprinter.PrintRecMessage(alignRow(customer.Address.CleanInputPosRev(), "c"));

                // Postal code, city and province print on one line only when all three are
                // present. Without a province, postal code and city still print together. A postal
                // code or a city on its own prints nothing.
                if (!customer.PostalCode.IsNullOrEmpties()
                    && !customer.City.IsNullOrEmpties()
                    && !customer.Province.IsNullOrEmpties())
                    _fiscalprinter.PrintRecMessage(alignRow($"{customer.PostalCode.CleanInputPosRev()} {customer.City.CleanInputPosRev()}({customer.Province.CleanInputPosRev()})", "c"));
                else if (!customer.PostalCode.IsNullOrEmpties()
                    && !customer.City.IsNullOrEmpties())
                    _fiscalprinter.PrintRecMessage(alignRow($"{customer.PostalCode.CleanInputPosRev()} {customer.City.CleanInputPosRev()}", "c"));

                // The VAT number prints without a label here, while SellNoFiscal prefixes it with
                // "P.IVA ".
                if (!customer.VatNumber.IsNullOrEmpties())
                    _fiscalprinter.PrintRecMessage(alignRow($"{customer.VatNumber.CleanInputPosRev()}", "c"));
            }
        }

        /// <summary>
        /// Prints the Z report. Printer exceptions are not caught here, so the caller sees them
        /// rather than a false result.
        /// </summary>
        public bool DailyClosing(bool withSend)
        {
            _fiscalprinter.PrintZReport();

            return true;
        }

        /// <summary>
        /// Prints the X report, with the same uncaught-exception behaviour as DailyClosing.
        /// </summary>
        public bool DailyRead()
        {
            _fiscalprinter.PrintXReport();

            return true;
        }

        public bool SendLottery()
        {
            return true;
        }

        public bool SendFeesRT()
        {
            return true;
        }

        /// <summary>
        /// Sends DirectIO 0x417 with the parameter "01". Success means only that no exception was
        /// thrown, because the returned data is not checked.
        /// </summary>
        public bool RePrintLastTicket()
        {
            try
            {
                string[] inParam = new string[1];
                string[] outObj = new string[1];

                inParam[0] = "01";
                DirectIOData dataDirect = _posCommonFP.DirectIO(0, 0x417, inParam);

                int i = dataDirect.Data;
                outObj = (string[])dataDirect.Object;

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Prints a non-fiscal receipt 40 columns wide. When forInvoice is true the whole receipt
        /// is printed twice through a recursive call, the second time with a cashier copy label.
        /// _printCopy and _yetPrint carry that state between the two calls.
        /// </summary>
        public bool SellNoFiscal(SellRow[] sellRows, Payments payments, CustomerModel customer, bool forInvoice, string ticketNo)
        {
            try
            {
                _fiscalprinter.BeginNonFiscal();

                _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "DESCRIZIONE                         EURO");

                foreach (var s in sellRows)
                {
                    // Descriptions are cut to 20 characters before cleaning, then padded to 30.
                    // The item line is therefore 4 + 30 + 6 = 40 characters for a price of up to
                    // six characters.
                    string description = s.Description.Length <= 20 ? s.Description : s.Description.Substring(0, 20);
                    description = description.CleanInputPosRev();

                    string qty;
                    string price;
                    string discount = null;

                    // Quantity text such as "2x" is padded to 4. Longer text such as "12.5x",
                    // which is 5 characters, shortens the description padding by the overflow, 30
                    // - 1 = 29, so the line stays at 40.
                    qty = (s.Quantity + "x").PadRight(4, ' ');
                    price = dblToStr(s.Price, 2);

                    // Free shows 0.00, but a non-zero Increments is checked afterwards and
                    // replaces it with Price plus Increments.
                    if (s.Free)
                        price = dblToStr(0d, 2);

                    if (s.Increments != 0d)
                    {
                        price = dblToStr(s.Price + s.Increments, 2);
                    }

                    // The nullable Discount prints a separate SCONTO line only when it has a
                    // non-zero value.
                    if (s.Discount != null && s.Discount != 0d)
                    {
                        discount = dblToStr(s.Discount.Value, 2);
                    }

                    //riga prodotto
                    if (qty.Length > 4)
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt,
                            qty +
                            description.PadRight(30 - (qty.Length - 4), ' ') +
                            price.PadLeft(6, ' '));
                    }
                    else
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt,
                            qty +
                            description.PadRight(30, ' ') +
                            price.PadLeft(6, ' '));
                    }

                    //riga sconto
                    if (discount != null)
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt,
                            "SCONTO".PadRight(30, ' ') +
                            ("-" + discount).PadLeft(10, ' '));
                    }
                }

                // Total lines use a 30-column label and a 10-column right-aligned amount, again 40
                // in all.
                if (payments.TotalDiscount > 0) _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "SCONTO".PadRight(30, ' ') + ("-" + dblToStr(payments.TotalDiscount, 2)).PadLeft(10, ' '));

                _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "TOTALE".PadRight(30, ' ') + dblToStr(payments.Total, 2).PadLeft(10, ' '));

                if (payments.TotalCoupon > 0) _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "COUPON".PadRight(30, ' ') + dblToStr(payments.TotalCoupon, 2).PadLeft(10, ' '));
                if (payments.TotalCard > 0) _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "ELETTRONICO".PadRight(30, ' ') + dblToStr(payments.TotalCard, 2).PadLeft(10, ' '));
                if (payments.TotalCash > 0) _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "CONTANTI".PadRight(30, ' ') + dblToStr(payments.TotalCash, 2).PadLeft(10, ' '));
                if (payments.TotalCredit > 0) _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "A CREDITO".PadRight(30, ' ') + dblToStr(payments.TotalCredit, 2).PadLeft(10, ' '));
                if (payments.TotalTicket > 0) _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, "TICKET".PadRight(30, ' ') + dblToStr(payments.TotalTicket, 2).PadLeft(10, ' '));

                // Invoice receipts add the customer block, with the VAT number labelled P.IVA,
                // followed by a closing notice line.
                if (forInvoice)
                {
                    if (customer != null && !customer.Customer.IsNullOrEmpties())
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow("--- Dati Cliente ---", "c") ?? "");
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow(customer.Customer.CleanInputPosRev(), "c") ?? "");

                        if (!customer.Address.IsNullOrEmpties())
                            _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow(customer.Address.CleanInputPosRev(), "c") ?? "");

                        if (!customer.PostalCode.IsNullOrEmpties()
                            && !customer.City.IsNullOrEmpties()
                            && !customer.Province.IsNullOrEmpties())
                            _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow($"{customer.PostalCode.CleanInputPosRev()} {customer.City.CleanInputPosRev()}({customer.Province.CleanInputPosRev()})", "c"));
                        else if (!customer.PostalCode.IsNullOrEmpties()
                            && !customer.City.IsNullOrEmpties())
                            _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow($"{customer.PostalCode.CleanInputPosRev()} {customer.City.CleanInputPosRev()}", "c"));

                        if (!customer.VatNumber.IsNullOrEmpties())
                            _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow("P.IVA " + customer.VatNumber.CleanInputPosRev(), "c"));
                    }

                    _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow("--- SEGUE FATTURA ---", "c"));
                }

                if (payments.EndStrings.Any())
                {
                    foreach (string end in payments.EndStrings)
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, end.CleanInputPosRev());
                    }
                }

                if (payments.PrintBarcode)
                {
                    string[] Param = new string[1];
                    Param[0] = ticketNo;

                    //stampa il barcode senza controllare la lunghezza
                    _posCommonFP.DirectIO(0, 0x433, Param);
                }

                // _printCopy is true only inside the recursive copy call, so only the second print
                // carries the cashier copy label.
                if (_printCopy)
                    _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow("--- COPIA CASSIERE ---", "c"));

                _fiscalprinter.EndNonFiscal();

                // With forInvoice, the first call sets _printCopy, sees _yetPrint false, sets it
                // and calls itself. The inner call prints the copy label, skips the next block
                // because _yetPrint is set, and clears _yetPrint. The outer call then clears
                // _printCopy. The inner call's return value is not used.
                if (forInvoice)
                {
                    if (!_printCopy)
                    {
                        //deve fare una copia
                        _printCopy = true;
                    }
                }

                if (_printCopy && !_yetPrint)
                {
                    //Se è stata richiesta la doppia stampa e non è stata ancora eseguita fa la ristampa
                    _yetPrint = true;

                    SellNoFiscal(sellRows, payments, customer, forInvoice, ticketNo);

                    _printCopy = false;
                }

                _yetPrint = false;

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Copy state shared by SellNoFiscal and its recursive call. Both are false again after a
        /// top-level call that completes.
        /// </summary>
        bool _printCopy = false;
        bool _yetPrint = false;
        /// <summary>
        /// Set by Init and read by OpenCash.
        /// </summary>
        bool _withCash = false;

        /// <summary>
        /// Init base config. for Italian
        /// </summary>
        public bool BaseSetting()
        {
            // Prints an X report and then a Z report before rewriting the VAT table. It first sets
            // every index from 1 to NumVatRates to its own number padded to four digits, so index
            // 6 gets "0006". Indices 1 to 5 are then overwritten with the values getVatIdentifier
            // relies on: 22 maps to index 5 ("2200"), 10 to index 4 ("1000"), and so on down to 0
            // at index 1 ("0000"). SetVatTable sends the values to the printer at the end.
            try
            {
                _fiscalprinter.PrintXReport();
                _fiscalprinter.PrintZReport();

                int maxVat = _fiscalprinter.NumVatRates;

                for (int i = 1; i <= maxVat; i++)
                {
                    _fiscalprinter.SetVatValue(i, i.ToString().PadLeft(4, '0'));
                }

                _fiscalprinter.SetVatValue(1, "0000");
                _fiscalprinter.SetVatValue(2, "0400");
                _fiscalprinter.SetVatValue(3, "0500");
                _fiscalprinter.SetVatValue(4, "1000");
                _fiscalprinter.SetVatValue(5, "2200");

                _fiscalprinter.SetVatTable();

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Indicativo iva stampante fiscale
        /// </summary>
        /// <param name="vat"></param>
        /// <returns></returns>
        private int getVatIdentifier(double vat)
        {
            // Vat is a fraction. 0.22 becomes 22 and printer index 5, 0.10 becomes index 4, 0.05
            // index 3 and 0.04 index 2. Zero and any unlisted rate, such as 0.07, use index 1.
            int vatInt = (int)Math.Round((vat * 100), 0);

            switch (vatInt)
            {
                case 22:
                    return 5;
                case 10:
                    return 4;
                case 5:
                    return 3;
                case 4:
                    return 2;
                case 0:
                    return 1;
                default: return 1;
            }
        }

        /// <summary>
        /// Returns the daily total as a number. Null means the read failed, while a value that does
        /// not parse comes back as 0.
        /// </summary>
        public long? GetFiscalTotal()
        {
            try
            {
                var tot = _fiscalprinter.GetData(FiscalData.DailyTotal, 0);
                return tot.Data.ToLongOrNull() ?? 0;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Close RT
        /// </summary>
        public void Close()
        {
            try
            {
                // Closes the printer, the drawer and the display in that order inside one try, so
                // an exception from an earlier Close skips the later ones.
                _posCommonFP?.Close();
                _cashDrawer?.Close();
                _lineDisplay?.Close();
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public bool PrintManageDocument(string[] rows, string barcode)
        {
            try
            {
                _fiscalprinter.BeginNonFiscal();

                foreach (string r in rows)
                {
                    if (r.StartsWith("@") && r.EndsWith("@"))
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow(r.Replace("@", "").CleanInputPosRev(), "c"));
                    }
                    else if (r.StartsWith("@"))
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow(r.Replace("@", "").CleanInputPosRev(), "l"));
                    }
                    else if (r.EndsWith("@"))
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, alignRow(r.Replace("@", "").CleanInputPosRev(), "r"));
                    }
                    else
                    {
                        _fiscalprinter.PrintNormal(FiscalPrinterStations.Receipt, r.CleanInputPosRev());
                    }
                }

                //stringa barcode per BPT 45x15
                if (!string.IsNullOrEmpty(barcode))
                {
                    // A non-empty barcode is printed with DirectIO 0x433 before the document is
                    // closed.
                    string[] Param = new string[1];
                    Param[0] = barcode;

                    //stampa il barcode senza controllare la lunghezza
                    _posCommonFP.DirectIO(0, 0x433, Param);
                }

                _fiscalprinter.EndNonFiscal();

                return true;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Annullo lo scontrino nel caso venga annullata la cassa
        /// </summary>
        /// <param name="documents"></param>
        /// <param name="sellRows"></param>
        /// <param name="ticketNo"></param>
        /// <returns></returns>
        public bool CancelReceipt(DocumentsModel documents, SellRow[] sellRows, out string ticketNo)
        {
            // Voids a past receipt with DirectIO 0x436. Already-void documents and tickets issued
            // for an invoice return false without sending anything.
            ticketNo = "";

            try
            {
                // DocumentCode must split into exactly three dash-separated parts in the order
                // GenerateTicketNo writes them: receipt, closing, serial. So "0046-0013-S1" gives
                // n "0046", z "0013" and p "S1". Any other shape returns false, as does a failed
                // counter read.
                var separ = documents.DocumentCode.Split('-');
                string documentDate = documents.Date.Date.ToString("ddMMyyyy");

                if (documents.IsVoid)
                {
                    Logger.Warning($"Document {documents.DocumentCode} {documents.Date:D} already void.");
                    return false;
                }

                if (documents.TicketForInvoice)
                {
                    return false;
                }

                if (GetFiscalClosingNumber(out string closingN) && GetTicketNumber(out string ticketN))
                {
                    if (separ.Length == 3)
                    {
                        string z = separ[1];
                        string n = separ[0];
                        string d = documentDate;
                        string p = separ[2];

                        // The command text is the fixed prefix, then VOID, the closing, the
                        // receipt, the document date as ddMMyyyy and the serial, separated by
                        // spaces. The reply is only logged.
                        DirectIOData directIOData = _posCommonFP.DirectIO(0, 0x436, new string[] { "0140" + $"01VOID {z} {n} {d} {p}" });

                        int dateRet = directIOData.Data;
                        Logger.DebugInfo(string.Format("dateRet: {0}", dateRet));
                        Logger.DebugInfo("dateRet Obj: " + ((string[])directIOData.Object)?.FirstOrDefault());

                        // ticketNo is built from the counters that were read before the void was
                        // sent.
                        ticketNo = GenerateTicketNo(closingN, ticketN);

                        return true;
                    }
                }

                return false;
            }
            catch (PosControlException pex)
            {
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Prints one refund receipt for each distinct ReturnedTicketNo. Rows are grouped by that
        /// number, and the earliest ReturnedTicketDateTime of a group gives the date; a null date
        /// throws, which resets the printer and returns false. An empty input returns true with
        /// ticketNo set to the empty string.
        /// </summary>
        public bool ReturnItemReceipt(SellRow[] sellRows, out string ticketNo)
        {
            ticketNo = "";

            try
            {
                var returnTR = sellRows
                    .Where(w => w.ReturnedTicketNo != null)
                    .GroupBy(x => x.ReturnedTicketNo)
                    .Select(g => new { ReturnedTicketNo = g.Key, ReturnedTicketDateTime = g.Min(x => x.ReturnedTicketDateTime) }).ToArray();

                foreach (var ttr in returnTR)
                {
                    var separ = ttr.ReturnedTicketNo.Split('-');
                    string documentDate = ttr.ReturnedTicketDateTime.Value.Date.ToString("ddMMyyyy");

                    // Counters are read again for each refund, so ticketNo matches that receipt. A
                    // failed read returns false at once, and earlier refund receipts stay printed.
                    // A returned ticket number without exactly three parts is skipped, with no
                    // receipt, and does not cause false.
                    if (GetFiscalClosingNumber(out string closingN) && GetTicketNumber(out string ticketN))
                    {
                        if (separ.Length == 3)
                        {
                            string z = separ[1];
                            string n = separ[0];
                            string d = documentDate;
                            string p = separ[2];
                            string refundList = "REFUND " + z + " " + n + " " + d + " " + p;

                            Logger.DebugInfo(refundList);

                            // The header naming the original receipt (closing, receipt number,
                            // date and serial, in that order) is set before BeginFiscalReceipt, so
                            // it is in place when the receipt starts.
                            _fiscalprinter.AdditionalHeader = refundList;
                            _fiscalprinter.BeginFiscalReceipt(true);

                            decimal paymentToPay = 0;

                            foreach (var s in sellRows.Where(w => w.ReturnedTicketNo == ttr.ReturnedTicketNo))
                            {
                                int vatIdentifier = getVatIdentifier(s.Vat);

                                // Refund lines use the absolute price multiplied by 10000 and
                                // rounded to whole units, so -3.00 is sent as 30000.
                                decimal refundAmount = Math.Abs(decimal.Round((decimal)s.Price * 10000, 0));

                                Logger.DebugInfo($"DESC=[{s.Description}] AMOUNT=[{refundAmount}] VAT=[{vatIdentifier}] PRICE=[{s.Price}]");

                                _fiscalprinter.PrintRecRefund(s.Description, refundAmount, vatIdentifier);

                                paymentToPay += (decimal)s.Price;
                            }

                            // The sum of the signed prices is rounded to cents before scaling.
                            // Rows of -3.00 and -1.50 sum to -4.50 and give 45000, paid fully in
                            // cash.
                            decimal paymentRounded = Math.Abs(Math.Round(Math.Round(paymentToPay, 2) * 10000, 0));

                            Logger.DebugInfo($"TOTAL:{paymentRounded}");

                            _fiscalprinter.PrintRecTotal(paymentRounded, paymentRounded, "000CONTANTI");

                            _fiscalprinter.EndFiscalReceipt(false);

                            // After the loop, ticketNo holds the number of the last refund
                            // printed.
                            ticketNo = GenerateTicketNo(closingN, ticketN);

                            // Pauses 500 ms after each refund receipt before the next group is
                            // processed.
                            Thread.Sleep(500);
                        }
                    }
                    else
                        return false;
                }

                return true;
            }
            catch (PosControlException pex)
            {
                // A failure inside a refund receipt resets the printer, so that receipt is not
                // left open. Refunds already completed stay printed.
                _fiscalprinter.ResetPrinter();
                Logger.Error($"{pex.ErrorCode}-{pex.ErrorCodeExtended}-{pex.Message}");

                return false;
            }
            catch (Exception ex)
            {
                _fiscalprinter.ResetPrinter();
                Logger.Error(ex);

                return false;
            }
        }
    }
}
