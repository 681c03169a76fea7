// Replacement for POS for .NET's PosExplorer (Microsoft.PointOfService): it finds a device in
// the POS for .NET configuration, Configuration.xml, that EpsonRT.InitConfig writes, and creates
// the simulated device of that type.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.PointOfService
{
    public static class DeviceType
    {
        public const string FiscalPrinter = "FiscalPrinter";
        public const string LineDisplay = "LineDisplay";
        public const string CashDrawer = "CashDrawer";
    }

    public class DeviceInfo
    {
        internal DeviceInfo(string type, string hardwarePath)
        {
            Type = type;
            HardwarePath = hardwarePath;
        }

        internal string Type { get; private set; }
        internal string HardwarePath { get; private set; }
    }

    public class PosExplorer
    {
        /// <summary>
        /// The configured device whose service object has this type and which has this logical
        /// name, or null when none matches.
        /// </summary>
        public DeviceInfo GetDevice(string type, string logicalName)
        {
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string file = Path.Combine(programDataPath, "Microsoft\\Point Of Service\\Configuration", "Configuration.xml");
            if (!File.Exists(file))
                return null;

            foreach (XElement serviceObject in XDocument.Load(file).Root.Elements("ServiceObject"))
            {
                if ((string)serviceObject.Attribute("Type") != type)
                    continue;
                foreach (XElement device in serviceObject.Elements("Device"))
                {
                    foreach (XElement name in device.Elements("LogicalName"))
                    {
                        if ((string)name.Attribute("Name") == logicalName)
                            return new DeviceInfo(type, (string)device.Attribute("HardwarePath"));
                    }
                }
            }
            return null;
        }

        public PosCommon CreateInstance(DeviceInfo device)
        {
            switch (device.Type)
            {
                case DeviceType.FiscalPrinter:
                    return new FiscalPrinter(device.HardwarePath);
                case DeviceType.LineDisplay:
                    return new LineDisplay(device.HardwarePath);
                default:
                    return new CashDrawer(device.HardwarePath);
            }
        }
    }
}
