namespace Common.Model
{
    /// <summary>
    /// The customer printed on a receipt or an invoice copy.
    /// </summary>
    public class CustomerModel
    {
        public string Customer { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string VatNumber { get; set; }
    }
}
