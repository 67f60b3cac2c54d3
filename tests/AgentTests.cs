/*
 * Drives the two agents the way the dispatcher does, with MaxNumberOfRetries 3, and checks their
 * delivery reports. xUnit builds a fresh instance for each test, so the constructor writes a new
 * two-sheet workbook into its own temp folder and Dispose deletes it. Each instance also gets a
 * new request UID, which keeps the process-wide in-memory imports, keyed by request, apart between
 * tests. Item builds the XML an agent reads, Setup and Import send it, and the tests assert on the
 * reports or on captured standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.ImportQuestionnaireDispatcherAgent;
using MiniExcelLibs;
using Xunit;

namespace Fenlalio.Communication.Library.Tests
{
    /// <summary>
    /// Runs the agents as the dispatcher does. One class, so that its tests never run beside each
    /// other while one of them captures standard output.
    /// </summary>
    public class AgentTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _workbook;
        private readonly string _requestUid = Guid.NewGuid().ToString();
        private readonly CommunicationAddress[] _recipients =
        {
            new CommunicationAddress() { Address = "first@buyer.test" },
            new CommunicationAddress() { Address = "second@buyer.test" }
        };

        public AgentTests()
        {
            _workbook = Path.Combine(_folder, "lots.xlsx");
            // Sheets are indexed in this order, Structure as 0 and Electrical as 1, so index 2 is
            // the first one past the end.
            MiniExcel.SaveAs(_workbook, new Dictionary<string, object>
            {
                ["Structure"] = new[] { new { Item = "Steel beams", Quantity = 40 }, new { Item = "Concrete", Quantity = 120 } },
                ["Electrical"] = new[] { new { Item = "Cable", Quantity = 500 } }
            });
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The parameter is spliced in raw before the closing tag, as in
        /// "&lt;SheetIndex&gt;1&lt;/SheetIndex&gt;", so callers supply the whole element.
        /// </summary>
        private OutboxItem Item(string requestUid, string fileId, string parameter, int retryCounter)
        {
            return new OutboxItem()
            {
                CompanyCode = "BUYER01",
                RetryCounter = retryCounter,
                ContentData = "<RequestImportLots><CompanyCode>BUYER01</CompanyCode><UserCode>tester</UserCode><LanguageCode>en</LanguageCode>"
                    + "<CultureCode>en-GB</CultureCode><RequestUID>" + requestUid + "</RequestUID><FileId>" + fileId + "</FileId>" + parameter + "</RequestImportLots>"
            };
        }

        private List<DeliveryReport> Setup(string fileId)
        {
            OutboxItem item = Item(_requestUid, fileId, "<CumulativeImport>false</CumulativeImport>", 0);
            return new SetupRequestLotsImportAgent() { MaxNumberOfRetries = 3 }.SendItem(item, _recipients, false).ToList();
        }

        private DeliveryReport Import(string requestUid, string sheetIndex, int retryCounter = 0)
        {
            OutboxItem item = Item(requestUid, _workbook, "<SheetIndex>" + sheetIndex + "</SheetIndex>", retryCounter);
            // Single throws unless the import agent returns exactly one report, although two
            // recipients are passed.
            return new ImportRequestLotsAgent() { MaxNumberOfRetries = 3 }.SendItem(item, _recipients, false).Single();
        }

        [Fact]
        public void Setup_OfTwoSheetWorkbook_ReportsSuccessForFirstRecipient()
        {
            // Two recipients go in, yet one report is expected, addressed to the first.
            DeliveryReport report = Assert.Single(Setup(_workbook));

            Assert.True(report.Success);
            Assert.Same(_recipients[0], report.Recipient);
        }

        [Fact]
        public void Import_ExistingSheetSucceeds_SheetPastTheLastFails()
        {
            Setup(_workbook);

            Assert.True(Import(_requestUid, "1").Success);
            DeliveryReport report = Import(_requestUid, "2");
            Assert.False(report.Success);
            // SheetNames holds 2 entries and 2 >= 2, so the stub rejects the index.
            Assert.Equal("Lot index 2 is past the last of the file's 2 sheets", report.ErrorMessage);
        }

        [Fact]
        public void Import_FailingBelowRetryLimitLeavesRequestImportable_AtLimitMarksItFailed()
        {
            Setup(_workbook);

            // A counter of 2 is below the limit of 3, so this failure leaves the import usable. At
            // 3 the import is marked failed, and even a valid index is refused after that.
            Assert.False(Import(_requestUid, "2", retryCounter: 2).Success);
            Assert.True(Import(_requestUid, "0").Success);

            Assert.False(Import(_requestUid, "2", retryCounter: 3).Success);
            DeliveryReport later = Import(_requestUid, "0");
            Assert.False(later.Success);
            Assert.EndsWith("is marked failed", later.ErrorMessage);
        }

        [Fact]
        public void Import_WhenMarkingFailsAtRetryLimit_NotifiesAdministrators()
        {
            // No import exists for this UID, so marking it failed at the limit fails too, and the
            // notification is expected on standard output.
            string neverSetUp = Guid.NewGuid().ToString();
            TextWriter standardOutput = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.False(Import(neverSetUp, "0", retryCounter: 3).Success);
            }
            finally
            {
                // This is restored in finally so that a failed assertion cannot leave console
                // output redirected for later tests.
                Console.SetOut(standardOutput);
            }

            Assert.Contains("RequestUID: " + neverSetUp, output.ToString());
            Assert.Contains("Buyer Code: <b>BUYER01</b>", output.ToString());
        }

        [Fact]
        public void Setup_OfFileThatIsNotAWorkbook_ReportsTheException()
        {
            string notAWorkbook = Path.Combine(_folder, "lots.txt");
            File.WriteAllText(notAWorkbook, "not a workbook");

            DeliveryReport report = Assert.Single(Setup(notAWorkbook));

            Assert.False(report.Success);
            // " at " expects the exception's stack trace in the message, not a short text.
            Assert.Contains(" at ", report.ErrorMessage);
        }

        [Fact]
        public void SendItem_WithSheetIndexNotANumber_Throws()
        {
            // A non-numeric sheet index escapes SendItem as an exception instead of a failed
            // report.
            Assert.Throws<FormatException>(() => Import(_requestUid, "first"));
        }
    }
}
