/*
 * Shared failure handling for the lot-import agents. Once an outbox item has used up its retries,
 * SetImportationFailedState marks the request's lot import as failed through a
 * MarkRequestLotsImportFailedBusinessTransaction that runs within the caller's transaction. If
 * that marking fails or throws and the SystemNotificationEnabled app setting is true, it sends a
 * warning notification through the administration service that names the request UID and the
 * item's company code.
 */
using NextWay.BLTemplate.Entities.TenderingSupport.BusinessTransactions;
using System.Configuration;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.Communication.Library.DispatcherAgent;
using NextWay.Services.Community.Contracts.Administration;

namespace Fenlalio.Communication.Library.ImportQuestionnaireDispatcherAgent
{
    public abstract class ImportRequestLotsOperationBase : DispatcherAgentBase
    {
        #region Methods

        public void SetImportationFailedState(BusinessTransaction ctx, OutboxItem item, CommunicationAddress recipient, string requestUniqueIdentifier)
        {
            // Check for maximum number of retries to mark the item as failed!
            bool markedAsStatus = true;
            try
            {
                // With MaxNumberOfRetries 3, a RetryCounter of 3 or more leads to the marking,
                // because the comparison uses >=.
                if (item.RetryCounter >= MaxNumberOfRetries)
                {
                    // Mark the request as failed in the import lots operation!
                    using (MarkRequestLotsImportFailedBusinessTransaction markRequestLotsImportFailedBT = new MarkRequestLotsImportFailedBusinessTransaction(ctx))
                    {
                        markRequestLotsImportFailedBT.Input = new MarkRequestLotsImportFailedBusinessTransactionInput()
                        {
                            RequestUniqueIdentifier = requestUniqueIdentifier
                        };
                        markRequestLotsImportFailedBT.Execute();

                        MarkRequestLotsImportFailedBusinessTransactionOuput outputResult = markRequestLotsImportFailedBT.Output;

                        if (outputResult != null && outputResult.Success)
                        {
                            markedAsStatus = true;
                        }
                        else
                        {
                            markedAsStatus = false;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The exception is logged and swallowed, so it turns into the notification path
                // instead of reaching the calling agent.
                markedAsStatus = false;
                LogHelper.Instance.Error(ex);
            }
            finally
            {
                // need to sent email requesting to check
                if(!markedAsStatus)
                {
                    // A missing key disables notifications. A present value goes through
                    // Convert.ToBoolean, so "true" or "False" parse in any case, while other text
                    // throws a FormatException out of this finally block.
                    if (ConfigurationManager.AppSettings["SystemNotificationEnabled"] != null && System.Convert.ToBoolean(ConfigurationManager.AppSettings["SystemNotificationEnabled"]))
                    {
                        using (AdministrationServiceClient client = new AdministrationServiceClient())
                        {
                            client.SendSystemNotification(new SendSystemNotificationRequestMessage(ctx)
                            {
                                MessageSubject = "[Nextway - Warning] - An outboxitem is in failed state!",
                                MessageBody = "<br>We hereby to inform that the system failed to change state on a procedure request after an import request lots failed. RequestUID: " 
                                              + requestUniqueIdentifier + "<br><br> Buyer Code: <b>" + item.CompanyCode + "</b>.<br><br><b>Make sure to solve this issue imediately for security and legal issues mitigation with our clients!</b>"
                            });
                        }
                    }
                }
            }
        }
        #endregion
    }
}
