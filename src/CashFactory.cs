/*
 * Builds a cash register driver from the global cash settings (model, port name, baud rate and
 * cash drawer flag) and attaches the caller's daily-closing delegate. A Ditron device is
 * constructed directly, while an Epson device is configured and then initialized on the injected
 * dispatcher. The method returns null when the port or baud rate check fails, the model matches no
 * case, or Epson initialization fails or throws.
 */
using System;
using Common.GlobalProperties;
using Common.Helper;
using Common.Helper.Extention;
using StandardHelper.Enum;
using System.Windows;
using System.Windows.Threading;
using static StandardHelper.Enum.Extention;
using CashRt.Epson;

namespace CashRt
{
    public class CashFactory
    {
        /// <summary>
        /// May be null; then Epson initialization is skipped and CreateCashRt returns null for that
        /// model.
        /// </summary>
        private Dispatcher _dispatcher;
        public CashFactory(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }
        public ICashRt CreateCashRt(DoDailyClosing doDailyClosing)
        {
            var cashrtModel = GlobalPropertyCash.Instance().GetSetting<CashRtModel>(CashSetting.CashRtModel);
            string portName = GlobalPropertyCash.Instance().GetSetting<string>(CashSetting.PortName);
            var baudRate = GlobalPropertyCash.Instance().GetSetting<int>(CashSetting.BaudRate);
            var withCashDrawer = GlobalPropertyCash.Instance().GetSetting<bool>(CashSetting.WithCashDrawer);
            ICashRt cashRt = null;
            // With a baud rate of 0, no driver is created and null is returned.
            if (!portName.IsNullOrEmpties() && baudRate > 0)
            {
                switch (cashrtModel)
                {
                    case CashRtModel.Ditron:
                        {
                            cashRt = new DitronWecStream(portName, baudRate);
                            break;
                        }
                    case CashRtModel.Epson:
                        {
                            var epsonRT = new EpsonRT(portName, EpsonModel.FP_90III, true);
                            epsonRT.InitConfig();
                            // Invoke runs synchronously, so cashRt is set before the break; an
                            // exception is logged and leaves cashRt null.
                            _dispatcher?.Invoke(() =>
                            {
                                try
                                {
                                    if (epsonRT.Init(withCashDrawer))
                                    {
                                        cashRt = epsonRT;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, 1000);
                                }
                            });
                            
                            break;
                        }
                }
            }
  
            // The delegate is only attached to a created driver, so callers must handle a null
            // result.
            if (cashRt != null) cashRt.DoDailyClosing = doDailyClosing;
            return cashRt;
        }
    }
}
