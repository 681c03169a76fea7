/*
 * Produces the Epson fiscal driver's RegSettings.xml pieces: a folder under the machine-wide
 * application data directory, the file name and the XML text. The constructor turns each boolean
 * option into the string TRUE or FALSE and stores it with the address, model and cash identifier,
 * and GetRegSettingsContent substitutes those fields into a fixed template. The same address fills
 * both IPAddress and PortName for all four device categories, and only the fiscal printer entry
 * carries the option properties. The class does no file I/O itself.
 */
using System;
using System.IO;

namespace CashRt.Epson
{
    public class RegSettings
    {
        /// <summary>
        /// Copied into every IPAddress and PortName element of the template.
        /// </summary>
        string _ip;
        string _fixedPaymentLine;
        string _zPlusDayTotal;
        string _printQtyIfOne;
        string _fPPollStatus;
        string _eJPollStatus;
        string _cDPollStatus;
        string _cDAutoOpen;
        string _printerOverwrite;
        string _traceEnable;
        /// <summary>
        /// Written unpadded as the CashPosID property value; with the default it reads 999.
        /// </summary>
        private int _cashID;
        private EpsonModel _epsonModel;

        /// <summary>
        /// Defaults are the FP_90III model, cash id 999, and every flag true except
        /// fixedPaymentLine, printQtyIfOne and printerOverwrite. Example: new RegSettings(ip)
        /// yields FixedPaymentLine FALSE, ZPlusDayTotal TRUE, CDAutoOpen TRUE and TraceEnable TRUE.
        /// </summary>
        public RegSettings(string ip, EpsonModel epsonModel = EpsonModel.FP_90III, int cashID = 999, bool fixedPaymentLine = false, bool zPlusDayTotal = true, bool printQtyIfOne = false, bool fPPollStatus = true, bool eJPollStatus = true, bool cDPollStatus = true, bool cDAutoOpen = true, bool printerOverwrite = false, bool traceEnable = true)
        {
            _ip = ip;
            _epsonModel = epsonModel;

            // Uppercase strings are stored instead of the bools because bool.ToString would give
            // True or False; the template inserts these strings as they are.
            _fixedPaymentLine = fixedPaymentLine ? "TRUE" : "FALSE";
            _zPlusDayTotal = zPlusDayTotal ? "TRUE" : "FALSE";
            _printQtyIfOne = printQtyIfOne ? "TRUE" : "FALSE";
            _fPPollStatus = fPPollStatus ? "TRUE" : "FALSE";
            _eJPollStatus = eJPollStatus ? "TRUE" : "FALSE";
            _cDPollStatus = cDPollStatus ? "TRUE" : "FALSE";
            _cDAutoOpen = cDAutoOpen ? "TRUE" : "FALSE";
            _printerOverwrite = printerOverwrite ? "TRUE" : "FALSE";
            _cashID = cashID;
            _traceEnable = traceEnable ? "TRUE" : "FALSE";

        }

        public string GetRegSettingsPath()
        {
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The escaped backslashes yield epson\UPOSDriverForFiscal\OPOS.NET under the common
            // data folder; the directory is not created here.
            return Path.Combine(programDataPath, "epson\\UPOSDriverForFiscal\\OPOS.NET");
        }

        public string GetRegSettingsName()
        {
            return "RegSettings.xml";
        }

        public string GetRegSettingsContent()
        {
            // Same hyphenated model as in the device configuration, for example FP-90III, suffixed
            // with LD, EJ and CD per category.
            string model = _epsonModel.ToString().Replace("_", "-");
            // Each CategorySetting declares Version 1.13 and a Wired PortSetting, and its LDN
            // matches the LogicalName produced by Configuration. Trace settings apply to all
            // devices: the file name and size limit are fixed, and only TraceEnable comes from the
            // constructor.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<RegSettings>
  <DeviceInformation>
    <CategorySetting Name=""LineDisplay"" Version=""1.13"">
      <DeviceSetting Device=""{model}LD"" LDN=""LineDisplay1"" Desc=""UPOS Framework {model} LineDisplay"">
        <PortSetting Value=""Wired"">
          <IPAddress Value=""{_ip}""/>
          <PortName Value=""{_ip}""/>
        </PortSetting>
      </DeviceSetting>
    </CategorySetting>
    <CategorySetting Name=""FiscalPrinter"" Version=""1.13"">
      <DeviceSetting Device=""{model}"" LDN=""FiscalPrinter1"" Desc=""UPOS Framework {model} FiscalPrinter"">
        <PropertySetting>
          <Property Name=""FixedPaymentLine"" Value=""{_fixedPaymentLine}""/>
          <Property Name=""ZPlusDayTotal"" Value=""{_zPlusDayTotal}""/>
          <Property Name=""PrintQtyIfOne"" Value=""{_printQtyIfOne}""/>
          <Property Name=""FPPollStatus"" Value=""{_fPPollStatus}""/>
          <Property Name=""EJPollStatus"" Value=""{_eJPollStatus}""/>
          <Property Name=""CDPollStatus"" Value=""{_cDPollStatus}""/>
          <Property Name=""CDAutoOpen"" Value=""{_cDAutoOpen}""/>
          <Property Name=""PrinterOverwrite"" Value=""{_printerOverwrite}""/>
          <Property Name=""CashPosID"" Value=""{_cashID}""/>
        </PropertySetting>
        <PortSetting Value=""Wired"">
          <IPAddress Value=""{_ip}""/>
          <PortName Value=""{_ip}""/>
        </PortSetting>
      </DeviceSetting>
    </CategorySetting>
    <CategorySetting Name=""ElectronicJournal"" Version=""1.13"">
      <DeviceSetting Device=""{model}EJ"" LDN=""ElectronicJournal1"" Desc=""UPOS Framework {model} ElectronicJournal"">
        <PortSetting Value=""Wired"">
          <IPAddress Value=""{_ip}""/>
          <PortName Value=""{_ip}""/>
        </PortSetting>
      </DeviceSetting>
    </CategorySetting>
    <CategorySetting Name=""CashDrawer"" Version=""1.13"">
      <DeviceSetting Device=""{model}CD"" LDN=""CashDrawer1"" Desc=""UPOS Framework {model} CashDrawer"">
        <PortSetting Value=""Wired"">
          <IPAddress Value=""{_ip}""/>
          <PortName Value=""{_ip}""/>
        </PortSetting>
      </DeviceSetting>
    </CategorySetting>
  </DeviceInformation>
  <CommonInformation>
    <CommonProperty Name=""TraceFileMaxSize"" Value=""1000""/>
    <CommonProperty Name=""TraceFileName"" Value=""trace.log""/>
    <CommonProperty Name=""TraceEnable"" Value=""{_traceEnable}""/>
  </CommonInformation>
</RegSettings>
";
        }

    }
}
