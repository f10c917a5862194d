/*
 * Reads import parameters from an outbox item's XML content, runs an Annual Purchasing Plan import
 * business transaction with them, and turns the result into delivery reports for the first
 * recipient. On success, the async request is marked completed with the transaction's messages,
 * and an immediate acknowledgement is reported. On a failed result or an exception, an error
 * report is added. Once the item's retry counter has reached MaxNumberOfRetries, the failure is
 * also recorded: the async request is completed with feedback, the plan goes back to an editing
 * state, a max-retry outbox error is inserted, and a system notification may be sent.
 */
using NextWay.Entities.Marketplace.App;
using NextWay.Entities.Marketplace.App.BusinessTransactions;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.SOA;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Xml;

namespace Fenlalio.Communication.Library.ImportExportAnnualPurchasingPlanNADispatcherAgent
{
    /// <summary>
    /// Imports the file of an Annual Purchasing Plan requested through an outbox item.
    /// </summary>
    public class ImportAnnualPurchasingPlanNADispatcherAgent : DispatcherAgentBase
    {
        /// <summary>
        /// Send a specified outbox item
        /// </summary>
        /// <param name="item">outbox item to be sent</param>
        /// <param name="targetRecipients"> recipients for outbox item</param>
        /// <param name="isAsyncCall">if is an async call when the service has an error throws an exception, otherwise it return the value of the error in the list of delivery reports</param>
        /// <returns>list of delivery reports indicating whether was possible or not to send the item</returns>
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall)
        {
            List<DeliveryReport> lstDeliveryReport = new List<DeliveryReport>();

            // Only the first recipient is used and any others are ignored. An empty sequence gives
            // null, which leads to a single error report and no import.
            CommunicationAddress recipient = targetRecipients.FirstOrDefault();
            if (recipient == null)
            {
                string errorMessage = "No recipient specified.";
                AddErrorsToDeliveryReportList(lstDeliveryReport, recipient, errorMessage);
            }
            else
            {
                var communicationDefinition = recipient.Fields;


                XmlDocument parametersDoc = new XmlDocument();
                // Parsing happens before the try block, so a non-XML content, a missing DataFields
                // element or child, or a non-numeric id leaves SendItem as an exception instead of
                // producing an error report.
                parametersDoc.LoadXml(item.ContentData);

                long appId = Int64.Parse(parametersDoc["DataFields"]["appId"].InnerXml);
                // InnerXml keeps markup, so an escaped value such as a&amp;b arrives as that text,
                // not as a&b.
                string fileId = parametersDoc["DataFields"]["fileIds"].InnerXml;
                string companyCode = parametersDoc["DataFields"]["companycode"].InnerXml;
                string userCode = parametersDoc["DataFields"]["usercode"].InnerXml;
                string contactName = parametersDoc["DataFields"]["contactName"].InnerXml;
                string contactPhone = parametersDoc["DataFields"]["contactPhone"].InnerXml;
                string contactEmail = parametersDoc["DataFields"]["contactEmail"].InnerXml;
                string entityType = parametersDoc["DataFields"]["entitytype"].InnerXml;
                long asyncRequestId = Int64.Parse(parametersDoc["DataFields"]["asyncRequestId"].InnerXml);

                string PpiVFS = parametersDoc["DataFields"]["PPI"].InnerXml;
                string CultureCode = parametersDoc["DataFields"]["CultureCode"].InnerXml;
                string CategorizationMainIdentifier = parametersDoc["DataFields"]["CategorizationMainIdentifier"].InnerXml;


                ImportAnnualPurchasingPlanNABusinessTransaction st = null;

                ApplicationInfo ai = new ApplicationInfo
                {
                    ClientApplicationName = CommonSettings.ApplicationName,
                    ClientApplicationDateTime = DateTime.UtcNow
                };

                SessionInfo si = new SessionInfo
                {
                    ResponsibleUser = userCode,
                    LoggedCompanyCode = companyCode
                };

                // maxRetryRecorded is the flag read by the catch filter below. It starts false so
                // that exceptions from the import itself are reported.
                st = new ImportAnnualPurchasingPlanNABusinessTransaction(ai, si, new ProcessInfo());
                bool maxRetryRecorded = false;

                try
                {

                    st.Input = new ImportAnnualPurchasingPlanNABusinessTransactionInput()
                    {
                        FileIDs = fileId,
                        AppId = appId,
                        CompanyCode = companyCode,
                        ContactEmail = contactEmail,
                        ContactName = contactName,
                        ContactPhone = contactPhone,
                        EntityType = entityType,
                        UserCode = userCode,
                        PPI = PpiVFS,
                        CultureCode = CultureCode,
                        CategorizationMainIdentifier = CategorizationMainIdentifier,
                        AsyncRequestId = asyncRequestId
                    };

                    st.Execute();
                    // Execute fills Output, and FinishedSuccessfully alone chooses the branch. An
                    // error message on a successful run does not make it a failure.
                    if (!st.Output.FinishedSuccessfully)
                    {
                        if (!String.IsNullOrEmpty(st.Output.ErrorMessage))
                        {
                            // For appId 42 and the error "Bad row", the report text is "Error
                            // Importing Excel from App 42 with error: Bad row".
                            AddErrorsToDeliveryReportList(lstDeliveryReport, recipient, string.Format("Error Importing Excel from App {0} with error: {1}", appId.ToString(), st.Output.ErrorMessage));
                        }
                        else
                        {
                            AddErrorsToDeliveryReportList(lstDeliveryReport, recipient, string.Format("Error Importing Excel from App {0}", appId.ToString()));
                        }



                        // Below the limit, only the error report is returned, and the async
                        // request and plan are left untouched. With a limit of 3, a counter of 3
                        // or more takes this path.
                        if (item.RetryCounter >= MaxNumberOfRetries)
                        {
                            UpdateAsyncRequest(st.Output.ErrorMessage, st.Output.SuccessMessage, st.Output.WarningMessage, entityType, asyncRequestId);
                            ChangeAPPState(appId);
                            InsertOutboxErrorMaxRetry(item);
                            // Set before the notification call, so an exception from that call is
                            // not caught and does not repeat the recording steps.
                            maxRetryRecorded = true;
                            SendSystemNotification(userCode, companyCode, appId.ToString(), fileId);
                        }

                    }
                    else
                    {
                        // The async request receives all three output messages, including any
                        // warning, before the success report is added.
                        UpdateAsyncRequest(st.Output.ErrorMessage, st.Output.SuccessMessage, st.Output.WarningMessage, entityType, asyncRequestId);
                        AddSuccessToDeliveryReportList(lstDeliveryReport, recipient, AcknowledgeTypeEnum.Immediate);
                    }


                }
                // Once the failure at the retry limit is recorded, an exception from the
                // notification leaves SendItem instead of recording it again.
                catch (Exception ex) when (!maxRetryRecorded)
                {
                    // ex.ToString() includes the exception type and stack trace. No separator
                    // follows "exception", so the text runs straight on.
                    AddErrorsToDeliveryReportList(lstDeliveryReport, recipient, string.Format("Error Importing Excel from App {0} with exception{1}", appId.ToString(), ex.ToString()));
                    if (item.RetryCounter >= MaxNumberOfRetries)
                    {
                        // Unlike the non-exception path, the max-retry error is inserted first.
                        // The async request gets empty error and success messages and a fixed
                        // warning, because no transaction output can be relied on here.
                        InsertOutboxErrorMaxRetry(item);
                        UpdateAsyncRequest("", "", "Internal Error Importing File", entityType, asyncRequestId);
                        ChangeAPPState(appId);
                        SendSystemNotification(userCode, companyCode, appId.ToString(), fileId);
                    }
                }
                finally
                {
                    // Runs on every exit from the try block, including exceptions that pass the
                    // catch filter.
                    st?.Dispose();
                }
            }
            return lstDeliveryReport;
        }
        /// <summary>
        /// A plan that is not found is skipped without error. Version 1 becomes "InEdition", and
        /// any other version number becomes "InEditionAfterPublish". BaseState is Editing in both
        /// cases.
        /// </summary>
        protected void ChangeAPPState(long appId)
        {
            AnnualPurchasingPlan app = AnnualPurchasingPlan.Repository.GetById(appId);
            if (app != null)
            {
                app.BaseState = AppStateEnum.Editing;
                if (app.APPVersionNumber == 1)
                {
                    app.State = "InEdition";
                }
                else
                {
                    app.State = "InEditionAfterPublish";
                }
                AnnualPurchasingPlan.Repository.Save(app);
            }
        }

        private void UpdateAsyncRequest(string errorMessage, string successMessage, string warningMessage, string entityType, long asyncRequestId)
        {
            // The result is used without a null check, so the request id must exist.
            var asyncRequest = AsyncRequest.Repository.GetById(asyncRequestId);
            // The messages are XML-escaped before they are formatted into the XML. Any earlier
            // FeedbackData is replaced.
            var newfeedbackData = string.Format("<FeedbackData><ErrorMessages>{0}</ErrorMessages><SuccessMessage>{1}</SuccessMessage><WarningMessage>{2}</WarningMessage></FeedbackData>",
                SecurityElement.Escape(errorMessage), SecurityElement.Escape(successMessage), SecurityElement.Escape(warningMessage));
            // ContentData is overwritten with only the entity type, for example entityType "X"
            // gives <ContentData><EntityType>X</EntityType></ContentData>. The entity type is
            // inserted without escaping.
            string contentData = string.Format("<ContentData><EntityType>{0}</EntityType></ContentData>", entityType);
          
            asyncRequest.FeedbackData = newfeedbackData;
            asyncRequest.ContentData = contentData;
            // Completed is set for both success and failure. The outcome is carried only by
            // FeedbackData.
            asyncRequest.State = AsyncRequestStateEnum.Completed;
            AsyncRequest.Repository.Save(asyncRequest);
        }

        private void SendSystemNotification(string userCode, string companyCode, string appId, string fileId)
        {
            // A missing setting disables notifications. A value that is not "true" or "false" (in
            // any case) makes Convert.ToBoolean throw.
            if (ConfigurationManager.AppSettings.Get("SystemNotificationEnabled") != null && Convert.ToBoolean(ConfigurationManager.AppSettings.Get("SystemNotificationEnabled")))
            {
                // The request is made as the system company and system user from CommonSettings.
                // The importing user's codes appear only in the body.
                var systemNotificationRequestMessage = new NextWay.Services.Community.Contracts.Administration.SendSystemNotificationRequestMessage(new RequestMessageInfo()
                {
                    ApplicationName = CommonSettings.ApplicationName,
                    CompanyCode = CommonSettings.SystemCompanyCode,
                    UserCode = CommonSettings.SystemUserCode
                });

                // The body is HTML joined with <br/> line breaks, and each input value is added
                // without encoding.
                var emailBodyMessage = "The maximum number of retries were reached when trying to Import Excel from Annual Purchasing Plan.<br/><br/>### IMPUT DATA ###<br/><br/>";
                emailBodyMessage += string.Format("Creator user: {0}<br/>", userCode);
                emailBodyMessage += string.Format("Creator company code: {0}<br/>", companyCode);
                emailBodyMessage += string.Format("Annual Purchasing Plan: {0}<br/>", appId);
                emailBodyMessage += string.Format("Archive FileId: {0}<br/>", fileId);

                systemNotificationRequestMessage.MessageSubject = "[Nextway - Warning] - An outboxitem is in failed state!";
                systemNotificationRequestMessage.MessageBody = emailBodyMessage;

                // The client is disposed as soon as the single call returns or throws.
                using (var administrationServiceClient = new NextWay.Services.Community.Contracts.Administration.AdministrationServiceClient())
                {
                    administrationServiceClient.SendSystemNotification(systemNotificationRequestMessage);
                }
            }
        }

    }
}
