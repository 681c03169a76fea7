namespace StandardHelper.Models
{
    /// <summary>
    /// Totals and tenders of a sale. The arrays start empty, since the registers read their
    /// length without a null check.
    /// </summary>
    public class Payments
    {
        public double Total { get; set; }
        public double TotalCash { get; set; }
        public double TotalCard { get; set; }
        public double TotalCheck { get; set; }
        public double TotalCredit { get; set; }
        public double TotalFidelity { get; set; }
        public double TotalTicket { get; set; }
        public double TotalCoupon { get; set; }
        /// <summary>
        /// Every discount of the sale, row discounts included.
        /// </summary>
        public double TotalDiscount { get; set; }
        public double TotalIncrements { get; set; }
        /// <summary>
        /// Rounding: positive is taken off the total, negative is added to it.
        /// </summary>
        public double Arr { get; set; }
        public double[] Tickets { get; set; } = new double[0];
        public string[] EndStrings { get; set; } = new string[0];
        public string[] PosPayment { get; set; } = new string[0];
        public bool PrintBarcode { get; set; }
        public bool SeeUnitPrice { get; set; }
        public string LotteryCode { get; set; }
    }
}
