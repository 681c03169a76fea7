namespace StandardHelper.Enum
{
    /// <summary>
    /// The register models that CashFactory can build.
    /// </summary>
    public enum CashRtModel
    {
        Ditron,
        Epson,
        DitronWec
    }

    /// <summary>
    /// The settings that the point-of-sale program stores in GlobalPropertyCash.
    /// </summary>
    public enum CashSetting
    {
        CashRtModel,
        PortName,
        BaudRate,
        WithCashDrawer,
        COM
    }

    /// <summary>
    /// Extensions of the enums above; none is needed by the cash registers yet.
    /// </summary>
    public static class Extention
    {
    }
}
