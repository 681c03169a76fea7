using System;

namespace Common.Model
{
    /// <summary>
    /// A document already issued by the register. DocumentCode is in the "ticket-closing-serial"
    /// layout of the ticket numbers.
    /// </summary>
    public class DocumentsModel
    {
        public string DocumentCode { get; set; }
        public DateTime Date { get; set; }
        public double Total { get; set; }
        public bool TicketForInvoice { get; set; }
        public bool IsVoid { get; set; }
    }
}
