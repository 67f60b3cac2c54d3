/*
 * Prepares a request's lot import from an outbox item. SendItem reads the RequestImportLots XML
 * payload and stores its session values in the instance fields before it calls CreateBT, which
 * builds the business transaction from those fields. Within that transaction a
 * SetupRequestLotsImportBusinessTransaction runs with the request UID, the file id and the
 * cumulative-import flag, and its result becomes one success or error delivery report for the
 * first recipient. Every outcome other than a successful output, including a null output or an
 * exception, goes to SetImportationFailedState with the same transaction.
 */
using NextWay.BLTemplate.Entities.TenderingSupport.BusinessTransactions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.DispatcherAgent;


namespace Fenlalio.Communication.Library.ImportQuestionnaireDispatcherAgent
{
    public class SetupRequestLotsImportAgent : ImportRequestLotsOperationBase
    {
        #region Fields

        /// <summary>
        /// Filled from each item's payload by SendItem and read by CreateBT; they hold the values
        /// from the most recent call.
        /// </summary>
        private string _companyCode;
        private string _userCode;
        private string _languageCode;
        private string _cultureCode;

        #endregion

        #region Methods

        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall)
        {
            List<DeliveryReport> reports = new List<DeliveryReport>();

            XmlDocument xmlImportParameters = new XmlDocument();
            // A missing child element makes its indexer return null, so InnerXml throws. These
            // lookups and parses run before the try, so such errors leave SendItem with no report
            // and no failure handling.
            xmlImportParameters.LoadXml(item.ContentData);

            _companyCode = xmlImportParameters["RequestImportLots"]["CompanyCode"].InnerXml;
            _userCode = xmlImportParameters["RequestImportLots"]["UserCode"].InnerXml;
            _languageCode = xmlImportParameters["RequestImportLots"]["LanguageCode"].InnerXml;
            _cultureCode = xmlImportParameters["RequestImportLots"]["CultureCode"].InnerXml;

            string requestUid = xmlImportParameters["RequestImportLots"]["RequestUID"].InnerXml;

            string fileId = xmlImportParameters["RequestImportLots"]["FileId"].InnerXml;

            // bool.Parse accepts "true" or "False" in any case, while text such as "1" throws a
            // FormatException before the try.
            bool cumulativeImport = bool.Parse(xmlImportParameters["RequestImportLots"]["CumulativeImport"].InnerXml);

            using (BusinessTransaction bt = CreateBT())
            {
                // Set only after a successful output, so the finally block also routes exceptions
                // and null outputs to the failure handling.
                bool success = false;
                try
                {
                    using (SetupRequestLotsImportBusinessTransaction operacao = new SetupRequestLotsImportBusinessTransaction(bt))
                    {
                        operacao.Input = new SetupRequestLotsImportBusinessTransactionInput()
                        {
                            CumulativeImport = cumulativeImport,
                            RequestUniqueIdentifier = requestUid,
                            FileId = fileId
                        };

                        operacao.Execute();

                        SetupRequestLotsImportBusinessTransactionOuput outputResult = operacao.Output;

                        if (outputResult != null && outputResult.Success)
                        {
                            base.AddSuccessToDeliveryReportList(reports, targetRecipients.First());
                            success = true;
                        }
                        else
                        {
                            // A null output is reported as "Service error"; otherwise the
                            // operation's ErrorMessage is passed on.
                            base.AddErrorsToDeliveryReportList(reports, targetRecipients.First(), outputResult != null ? outputResult.ErrorMessage : "Service error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    base.AddErrorsToDeliveryReportList(reports, targetRecipients.First(), ex.ToString());
                }
                finally
                {
                    if (!success)
                    {
                        // Check for maximum number of retries to mark the item as failed!
                        SetImportationFailedState(bt, item, targetRecipients.First(), requestUid);
                    }
                }
            }

            return reports;
        }

        private BusinessTransaction CreateBT()
        {
            // Uses the transaction name "Request.StartImportLots" and a UTC timestamp; the session
            // block takes the fields that SendItem has just set from the payload.
            return new BusinessTransaction("Request.StartImportLots",
                new ApplicationInfo()
                {
                    ClientApplicationDateTime = DateTime.UtcNow,
                    ClientApplicationName = ApplicationNamesEnum.PrintService
                },
                new SessionInfo()
                {
                    ResponsibleUser = _userCode,
                    LoggedCompanyCode = _companyCode,
                    LanguageCode = _languageCode,
                    CultureCode = _cultureCode
                },
                new ProcessInfo());
        }

        #endregion
    }
}
