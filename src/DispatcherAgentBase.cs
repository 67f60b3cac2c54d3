using System.Collections.Generic;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.Communication.Library.DispatcherAgent
{
    /// <summary>
    /// Base of the agents a dispatcher loads: it hands each outbox item to SendItem and reads back
    /// one delivery report a recipient.
    /// </summary>
    public abstract class DispatcherAgentBase
    {
        /// <summary>
        /// Set by whoever creates the agent; an item whose RetryCounter reaches it is not retried.
        /// </summary>
        public int MaxNumberOfRetries { get; set; }

        public abstract IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall);

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> reports, CommunicationAddress recipient)
        {
            reports.Add(new DeliveryReport() { Recipient = recipient, Success = true });
        }

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> reports, CommunicationAddress recipient, string errorMessage)
        {
            reports.Add(new DeliveryReport() { Recipient = recipient, Success = false, ErrorMessage = errorMessage });
        }
    }
}
