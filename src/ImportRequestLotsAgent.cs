/*
 * Runs one lot-import step for a request from an outbox item. SendItem reads the RequestImportLots
 * XML payload and copies its session values into the instance fields before it calls CreateBT,
 * because CreateBT builds the business transaction from those fields. Inside that transaction an
 * ImportRequestLotsFromFileBusinessTransaction executes with the file id, the request UID and the
 * sheet index, and its outcome becomes one success or error delivery report for the first
 * recipient. Every unsuccessful outcome, whether a failed output, a null output or an exception,
 * goes to SetImportationFailedState with the same transaction.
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
    public class ImportRequestLotsAgent : ImportRequestLotsOperationBase
    {
        #region Fields

        /// <summary>
        /// Session values taken from the current item's payload; each SendItem call overwrites
        /// them, and CreateBT reads them.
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
            // Each element lookup below returns null for a missing child, so a payload that lacks
            // any of these elements throws a NullReferenceException at InnerXml. Like LoadXml
            // errors, this happens before the try, so it reaches the caller with no report and no
            // failure handling.
            xmlImportParameters.LoadXml(item.ContentData);

            _companyCode = xmlImportParameters["RequestImportLots"]["CompanyCode"].InnerXml;
            _userCode = xmlImportParameters["RequestImportLots"]["UserCode"].InnerXml;
            _languageCode = xmlImportParameters["RequestImportLots"]["LanguageCode"].InnerXml;
            _cultureCode = xmlImportParameters["RequestImportLots"]["CultureCode"].InnerXml;

            string requestUid = xmlImportParameters["RequestImportLots"]["RequestUID"].InnerXml;

            string fileId = xmlImportParameters["RequestImportLots"]["FileId"].InnerXml;

            // SheetIndex must parse as a 16-bit integer, so "2" gives lot index 2, while
            // non-numeric text or a value outside -32768..32767 throws before the try.
            short lotIndex = Int16.Parse(xmlImportParameters["RequestImportLots"]["SheetIndex"].InnerXml);

            using (BusinessTransaction bt = CreateBT())
            {
                // Stays false unless the output reports success, so the finally block sends every
                // other path, including exceptions, to the failure handling.
                bool success = false;
                try
                {
                    using (ImportRequestLotsFromFileBusinessTransaction operacao = new ImportRequestLotsFromFileBusinessTransaction(bt))
                    {
                        operacao.Input = new ImportRequestLotsFromFileBusinessTransactionInput()
                        {
                            FileId = fileId,
                            RequestUniqueIdentifier = requestUid,
                            LotIndex = lotIndex
                        };

                        operacao.Execute();

                        ImportRequestLotsFromFileBusinessTransactionOuput outputResult = operacao.Output;

                        if (outputResult != null && outputResult.Success)
                        {
                            base.AddSuccessToDeliveryReportList(reports, targetRecipients.First());
                            success = true;
                        }
                        else
                        {
                            // A null output is reported with the fixed "Service error" text;
                            // otherwise the operation's own ErrorMessage is passed on.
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
                    if(!success)
                    {
                        // Check for maximum number of retries to mark the item as failed!
                        SetImportationFailedState(bt, item, targetRecipients.First(), requestUid);
                    }
                }
            }

            return reports;
        }

        /// <summary>
        /// Names the transaction "Request.ImportLots" and stamps it with the current UTC time; the
        /// session block comes from the fields, so SendItem must fill them first.
        /// </summary>
        private BusinessTransaction CreateBT()
        {
            return new BusinessTransaction("Request.ImportLots",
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
