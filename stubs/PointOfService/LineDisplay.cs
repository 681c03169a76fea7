// Stand-in for the FP-90III's customer display behind POS for .NET's LineDisplay
// (Microsoft.PointOfService): 2 rows of 20 columns, shown on standard output after "LD".
using System;

namespace Microsoft.PointOfService
{
    public enum DisplayTextMode
    {
        Normal
    }

    public class LineDisplay : PosCommon
    {
        internal LineDisplay(string hardwarePath) : base("LD", hardwarePath)
        {
        }

        public int DeviceRows { get { return 2; } }
        public int DeviceColumns { get { return 20; } }

        /// <summary>
        /// Shows the text row by row from the top left; what does not fit is cut.
        /// </summary>
        public void DisplayText(string data, DisplayTextMode attribute)
        {
            for (int row = 0; row < DeviceRows; row++)
            {
                int start = row * DeviceColumns;
                string part = start < data.Length ? data.Substring(start, Math.Min(DeviceColumns, data.Length - start)) : "";
                Print("|" + part.PadRight(DeviceColumns) + "|");
            }
        }

        public void ClearText()
        {
            Print("cleared");
        }
    }
}
