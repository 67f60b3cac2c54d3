/*
 * Data passed between a dispatcher and its agents: an outbox item with its content, company code
 * and retry count, a recipient address, and one delivery report.
 */
namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public class OutboxItem
    {
        public string ContentData { get; set; }
        public int RetryCounter { get; set; }
        public string CompanyCode { get; set; }
    }

    public class CommunicationAddress
    {
        public string Address { get; set; }
    }

    public class DeliveryReport
    {
        public CommunicationAddress Recipient { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
