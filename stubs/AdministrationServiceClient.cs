// Stand-in for the administration service's client, which is not in this repository: it delivers a
// system notification by writing its subject and body to standard output.
using System;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace NextWay.Services.Community.Contracts.Administration
{
    public class SendSystemNotificationRequestMessage
    {
        public SendSystemNotificationRequestMessage(BusinessTransaction context)
        {
            Context = context;
        }

        public BusinessTransaction Context { get; }
        public string MessageSubject { get; set; }
        public string MessageBody { get; set; }
    }

    public class AdministrationServiceClient : IDisposable
    {
        public void SendSystemNotification(SendSystemNotificationRequestMessage message)
        {
            Console.WriteLine("System notification: " + message.MessageSubject);
            Console.WriteLine(message.MessageBody);
        }

        public void Dispose()
        {
        }
    }
}
