using System;

namespace StandardHelper.Models
{
    /// <summary>
    /// One row of a sale. Price is the line total; a negative Quantity marks a row discount and a
    /// ReturnedTicketNo ("ticket-closing-serial") a returned item.
    /// </summary>
    public class SellRow
    {
        public string Description { get; set; }
        public string Description2 { get; set; }
        public int Department { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
        /// <summary>
        /// VAT rate as a fraction, 0.22 for 22%.
        /// </summary>
        public double Vat { get; set; }
        public double Increments { get; set; }
        public double? Discount { get; set; }
        public bool Free { get; set; }
        public bool Return { get; set; }
        public string ReturnedTicketNo { get; set; }
        public DateTime? ReturnedTicketDateTime { get; set; }
    }
}
