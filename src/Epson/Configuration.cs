/*
 * Builds what a caller needs to write a point-of-service device configuration XML file for an
 * Epson fiscal printer at a given address: a folder under the machine-wide application data
 * directory, a file name and the file text. The constructor stores the address and model, and each
 * content method reads both to render four ServiceObject entries (fiscal printer, line display,
 * cash drawer, electronic journal) that share one HardwarePath. Nothing here touches the disk, so
 * the caller joins path and name and writes the content itself. There are two name/content pairs,
 * which differ in file name and in the indentation of the root element.
 */
using System;
using System.IO;
using System.Configuration;

namespace CashRt.Epson
{
    /// <summary>
    /// Holds only the two values set at construction, so its getters can be called in any order and
    /// any number of times.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Written unchanged into the HardwarePath attribute of every generated Device element.
        /// </summary>
        string _ip;
        /// <summary>
        /// The enum member's name, with underscores turned into hyphens, becomes the PhysicalDevice
        /// identifier.
        /// </summary>
        private EpsonModel _epsonModel;

        /// <summary>
        /// The model defaults to FP_90III, so passing only the address yields PhysicalDevice values
        /// FP-90III, FP-90IIILD, FP-90IIICD and FP-90IIIEJ.
        /// </summary>
        public Configuration(string ip, EpsonModel epsonModel = EpsonModel.FP_90III)
        {
            _ip = ip;
            _epsonModel = epsonModel;

        }

        public string GetConfigurationPath()
        {
            // CommonApplicationData is the machine-wide data folder shared by all users, not a
            // per-user location.
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The escaped backslashes give the relative path Microsoft\Point Of
            // Service\Configuration; Path.Combine only joins strings, so the directory is not
            // created here and may need creating before the file is written.
            return Path.Combine(programDataPath, "Microsoft\\Point Of Service\\Configuration");
        }

        public string GetConfigurationeName()
        {
            // Pairs with GetConfigurationeContent; GetConfigurationName returns the name used with
            // the other content method.
            return "Configuratione.xml";
        }

        public string GetConfigurationeContent()
        {
            // Example: FP_90III becomes FP-90III, which is then reused with the suffixes LD, CD
            // and EJ for the display, drawer and journal devices.
            string model = _epsonModel.ToString().Replace("_", "-");
            // Verbatim interpolated string: doubled quotes come out as single quotes and the
            // backslashes in InstallFolderPath stay literal. Every device gets a logical name
            // ending in 1 and the same DriverName and install folder.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<PointOfServiceConfig Version=""1.0"">
    <ServiceObject Type=""FiscalPrinter"" Name=""EPSON FiscalPrinter"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""FiscalPrinter1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} FiscalPrinter""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}""/>
            <Property Name=""LogicalName"" Value=""FiscalPrinter1""/>
        </Device>
    </ServiceObject>
    <ServiceObject Type=""LineDisplay"" Name=""EPSON LineDisplay"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""LineDisplay1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} LineDisplay""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}LD""/>
            <Property Name=""LogicalName"" Value=""LineDisplay1""/>
        </Device>
    </ServiceObject>
    <ServiceObject Type=""CashDrawer"" Name=""EPSON CashDrawer"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""CashDrawer1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} CashDrawer""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}CD""/>
            <Property Name=""LogicalName"" Value=""CashDrawer1""/>
        </Device>
    </ServiceObject>
    <ServiceObject Type=""ElectronicJournal"" Name=""EPSON ElectronicJournal"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""ElectronicJournal1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} ElectronicJournal""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}EJ""/>
            <Property Name=""LogicalName"" Value=""ElectronicJournal1""/>
        </Device>
    </ServiceObject>
</PointOfServiceConfig>
";
        }

        /// <summary>
        /// Pairs with GetConfigurationContent.
        /// </summary>
        public string GetConfigurationName()
        {
            return "Configuration.xml";
        }

        public string GetConfigurationContent()
        {
            string model = _epsonModel.ToString().Replace("_", "-");
            // Renders the same four devices and values as GetConfigurationeContent; only the
            // leading spaces before the root element differ, and XML allows whitespace there.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
  <PointOfServiceConfig Version=""1.0"">
    <ServiceObject Type=""FiscalPrinter"" Name=""EPSON FiscalPrinter"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""FiscalPrinter1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} FiscalPrinter""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}""/>
            <Property Name=""LogicalName"" Value=""FiscalPrinter1""/>
        </Device>
    </ServiceObject>
    <ServiceObject Type=""LineDisplay"" Name=""EPSON LineDisplay"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""LineDisplay1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} LineDisplay""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}LD""/>
            <Property Name=""LogicalName"" Value=""LineDisplay1""/>
        </Device>
    </ServiceObject>
    <ServiceObject Type=""CashDrawer"" Name=""EPSON CashDrawer"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""CashDrawer1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} CashDrawer""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}CD""/>
            <Property Name=""LogicalName"" Value=""CashDrawer1""/>
        </Device>
    </ServiceObject>
    <ServiceObject Type=""ElectronicJournal"" Name=""EPSON ElectronicJournal"">
        <Device HardwarePath=""{_ip}"">
            <LogicalName Name=""ElectronicJournal1""/>
            <Property Name=""DeviceDesc"" Value=""UPOS Framework {model} ElectronicJournal""/>
            <Property Name=""DriverName"" Value=""EPSON UPOS FiscalDriver""/>
            <Property Name=""InstallFolderPath"" Value=""C:\Program Files\EPSON\UPOSDriverForFiscal\OPOS.NET""/>
            <Property Name=""PhysicalDevice"" Value=""{model}EJ""/>
            <Property Name=""LogicalName"" Value=""ElectronicJournal1""/>
        </Device>
    </ServiceObject>
</PointOfServiceConfig>
";
        }
    }
}
