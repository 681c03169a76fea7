// Stand-in for the cash drawer wired to the FP-90III, behind POS for .NET's CashDrawer
// (Microsoft.PointOfService); it tells on standard output, after "CD", when it opens.
namespace Microsoft.PointOfService
{
    public class CashDrawer : PosCommon
    {
        internal CashDrawer(string hardwarePath) : base("CD", hardwarePath)
        {
        }

        public void OpenDrawer()
        {
            Print("drawer opened");
        }
    }
}
