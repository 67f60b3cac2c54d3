// Plays the dispatcher that loads the agents: hands each outbox item to SendItem and sends a failed
// one again with RetryCounter one higher, up to MaxNumberOfRetries.
// Usage: dotnet run --project example -- setup <item.xml> import <item.xml> ...
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.ImportQuestionnaireDispatcherAgent;

namespace Fenlalio.Communication.Library.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            CommunicationAddress[] recipients = { new CommunicationAddress() { Address = "lots-import@buyer.example" } };

            // Arguments are read as verb and file pairs, and an odd trailing argument is dropped,
            // so "setup a.xml import" runs only the setup.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                // Any verb other than "setup" picks the import agent, and each pair gets a fresh
                // agent.
                ImportRequestLotsOperationBase agent = args[i] == "setup" ? new SetupRequestLotsImportAgent() : new ImportRequestLotsAgent();
                // This is parsed before the try, so a missing or non-numeric setting throws out of
                // Main instead of being reported below.
                agent.MaxNumberOfRetries = int.Parse(ConfigurationManager.AppSettings["MaxNumberOfRetries"]);
                Console.WriteLine("== " + args[i] + " " + args[i + 1]);
                try
                {
                    string content = File.ReadAllText(args[i + 1]);
                    // CompanyCode is null when the root has no such child, and malformed XML
                    // throws here and is caught below.
                    OutboxItem item = new OutboxItem() { ContentData = content, CompanyCode = XDocument.Parse(content).Root.Element("CompanyCode")?.Value };
                    // Attempts run while RetryCounter is at most the limit, so a limit of 3 gives
                    // counters 0 to 3, which is four tries. The counter is also incremented after
                    // a successful attempt.
                    for (bool delivered = false; !delivered && item.RetryCounter <= agent.MaxNumberOfRetries; item.RetryCounter++)
                    {
                        var reports = agent.SendItem(item, recipients, false).ToList();
                        foreach (DeliveryReport report in reports)
                        {
                            Console.WriteLine("Attempt " + item.RetryCounter + ", " + report.Recipient.Address + ": " + (report.Success ? "delivered" : report.ErrorMessage));
                        }
                        // All is true for an empty list, so an agent that returns no reports
                        // counts as delivered.
                        delivered = reports.All(report => report.Success);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SendItem failed: " + ex.Message);
                }
            }
        }
    }
}
