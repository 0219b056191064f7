/*
 * Holds the fields of a card payment transaction as plain settable strings, with no validation,
 * parsing or behaviour of its own.
 */
namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    public class SmartJsonPaymentRollbackParams
    {
        /// <summary>
        /// Property names are lower camel case. A serializer that maps by member name, as
        /// Newtonsoft.Json does by default, uses keys with these exact names.
        /// </summary>
        public string adv { get; set; }
        public string adv2p { get; set; }
        /// <summary>
        /// Kept as text like every field here; turning it into a number is left to whatever reads
        /// the object.
        /// </summary>
        public string amount { get; set; }
        public string approvalCode { get; set; }
        public string bankAcquirer { get; set; }
        public string captureReference { get; set; }
        public string cardExpiryDate { get; set; }
        public string cardHolderName { get; set; }
        public string date { get; set; }
        public string discount { get; set; }
        public string hstFld63Sf89 { get; set; }
        public string invoiceNumber { get; set; }
        public string issuerName { get; set; }
        public string merchant { get; set; }
        public string pan { get; set; }
        public string paymentSystem { get; set; }
        public string posConditionCode { get; set; }
        public string posEntryMode { get; set; }
        public string processingCode { get; set; }
        public string receipt { get; set; }
        public string responseCode { get; set; }
        public string rrn { get; set; }
        public string rrnExt { get; set; }
        public string signVerif { get; set; }
        public string subMerchant { get; set; }
        public string terminalId { get; set; }
        public string time { get; set; }
        public string track1 { get; set; }
        public string track2 { get; set; }
        public string trnStatus { get; set; }
        public string txnType { get; set; }
    }
}
