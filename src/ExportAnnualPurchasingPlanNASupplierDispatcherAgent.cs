/*
 * Runs the supplier variant of the Annual Purchasing Plan Excel export for one queued outbox item,
 * recording the result in an async request and in a delivery report for the dispatcher. SendItem
 * reads its parameters from the item's DataFields XML, loads the AsyncRequest by id, executes
 * ExportAnnualPurchasingPlanNASupplierBusinessTransaction with the language code passed both in
 * the session and in the input, then stores the file id, name and error text on the request before
 * reporting. A failed run at the retry limit is recorded as an outbox error and may trigger
 * SendSystemNotification, whose sending depends on an app setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.BusinessTransactions;
using NextWay.Entities.Community.App.BusinessTransactions;
using Fenlalio.Communication.Library.DispatcherAgent;
using System.Configuration;
using NextWay.Services.Community.Contracts.Administration;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Entities.Email;


namespace Fenlalio.Communication.Library.ImportExportAnnualPurchasingPlanNADispatcherAgent
{
    public class ExportAnnualPurchasingPlanNASupplierDispatcherAgent : DispatcherAgentBase
    {
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, Boolean isAsyncCall)
        {
            List<DeliveryReport> deliveryReportList = new List<DeliveryReport>();

            //It can send only one message each time
            CommunicationAddress communicationAddress = targetRecipients.FirstOrDefault();
            // An empty recipient list yields one error report with a null address and an immediate
            // return; no XML is read and no async request is loaded or saved.
            if (communicationAddress == null)
            {
                string message = "No recipient specified.";
                AddErrorsToDeliveryReportList(deliveryReportList, communicationAddress, message);
                return deliveryReportList;
            }
            #region Get parameters
            string channel = communicationAddress.Fields.Channel;

            XmlDocument xmlContent = new XmlDocument();
            // These reads happen before the try block, so invalid XML, an absent DataFields child
            // (the indexer yields null, then a NullReferenceException) or an appId or
            // asyncRequestId that is not a whole number throws straight out of SendItem without
            // any report or request update.
            xmlContent.LoadXml(item.ContentData);

            // InnerXml keeps entity escapes, so "A&amp;B" arrives unchanged instead of as "A&B".
            long appId = long.Parse(xmlContent["DataFields"]["appId"].InnerXml);
            string companycode = xmlContent["DataFields"]["companycode"].InnerXml;
            string usercode = xmlContent["DataFields"]["usercode"].InnerXml;
            string entitytype = xmlContent["DataFields"]["entitytype"].InnerXml;
            long asyncRequestId = long.Parse(xmlContent["DataFields"]["asyncRequestId"].InnerXml);
            string ppi = xmlContent["DataFields"]["PPI"].InnerXml;
            string languageCode = xmlContent["DataFields"]["LanguageCode"].InnerXml;

            // Getting Async Request
            AsyncRequest asyncRequest = AsyncRequestGenerated.Repository.GetById(asyncRequestId);
            #endregion

            #region Execute business transaction
            var applicationInfo = new ApplicationInfo()
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow,
            };


            // The user and company read from the item become the session identity under which the
            // transaction runs.
            var sessionInfo = new SessionInfo()
            {
                ResponsibleUser = usercode,
                LoggedCompanyCode = companycode,
                LanguageCode = languageCode // Ignore current localization configuration and get the strings in the received language code
            };

            // Disposal happens at the end of this block, also when an exception passes the catch
            // filter untouched.
            using (var exportBusinessTransaction = new ExportAnnualPurchasingPlanNASupplierBusinessTransaction(applicationInfo, sessionInfo, new ProcessInfo()))
            {
                // Becomes true only once the retry-limit failure is recorded in the try block;
                // after that the catch filter lets exceptions through.
                bool maxRetryRecorded = false;
                try
                {
                    exportBusinessTransaction.Input = new ExportAnnualPurchasingPlanNASupplierBusinessTransactionInput()
                    {
                        EntityType = entitytype,
                        AppId = appId,
                        UserCode = usercode,
                        CompanyCode = companycode,
                        PPI = ppi,
                        LanguageCode = languageCode
                    };
                    // If Execute throws, Output is never read and the catch records a generic
                    // failure instead.
                    exportBusinessTransaction.Execute();

                    // Output text is XML-escaped before it is written, so a file name with "<" or
                    // "&" keeps the stored content well-formed.
                    string content = string.Format("<ContentData><ExportedFileId>{0}</ExportedFileId><ExportedFileName>{1}</ExportedFileName></ContentData>", exportBusinessTransaction.Output.ExportedFileId, System.Security.SecurityElement.Escape(exportBusinessTransaction.Output.ExportedFileName));
                    // A null ErrorMessage escapes to null and formats as empty text, leaving an
                    // empty ErrorMessages element.
                    string feedback = string.Format("<FeedbackData><ErrorMessages>{0}</ErrorMessages></FeedbackData>", System.Security.SecurityElement.Escape(exportBusinessTransaction.Output.ErrorMessage));

                    #region Copy paths to AsyncRequest
                    // State becomes Executed on success and on failure alike, with FeedbackData
                    // carrying any error text. A null asyncRequest from GetById makes this line
                    // throw, and the catch takes over.
                    asyncRequest.ContentData = content;
                    asyncRequest.FeedbackData = feedback;
                    asyncRequest.State = AsyncRequestStateEnum.Executed;
                    #endregion

                    // The request is persisted before success is checked, so the export result is
                    // stored regardless of retry handling.
                    AsyncRequestGenerated.Repository.Save(asyncRequest);

                    if (!exportBusinessTransaction.Output.FinishedSuccessfully)
                    {
                        // With appId 7 this reads "Error Exporting Excel from App7", since no
                        // space separates the text and the number.
                        string error = string.Format("Error Exporting Excel from App{0}", appId.ToString());
                        AddErrorsToDeliveryReportList(deliveryReportList, communicationAddress, error);

                        #region Check if it has been retried the maximum number of times
                        // Because the test is >=, a RetryCounter of 5 against a MaxNumberOfRetries
                        // of 5 records the error and notifies, whereas 4 only adds the error
                        // report.
                        if (item.RetryCounter >= MaxNumberOfRetries)
                        {
                            InsertOutboxErrorMaxRetry(item);
                            // Raised after the outbox error is inserted and before the
                            // notification, so an exception from SendSystemNotification is not
                            // handled by the catch below.
                            maxRetryRecorded = true;
                            SendSystemNotification(usercode, companycode, appId.ToString());
                        }
                        #endregion
                    }
                    else
                    {
                        // The Delivered acknowledgement is given only when
                        // Output.FinishedSuccessfully is true.
                        AddSuccessToDeliveryReportList(deliveryReportList, communicationAddress, AcknowledgeTypeEnum.Delivered);
                    }
                }
                // Once the failure at the retry limit is recorded, an exception from the
                // notification leaves SendItem instead of recording it again. Any other exception
                // is written to the request too, so the request does not stay pending.
                catch (Exception) when (!maxRetryRecorded)
                {
                    // The caught exception is not kept; only this fixed message with the appId is
                    // reported and stored.
                    string error = string.Format("Error Exporting Excel from App{0}", appId.ToString());
                    AddErrorsToDeliveryReportList(deliveryReportList, communicationAddress, error);
                    // A request id that GetById could not resolve leaves asyncRequest null, so
                    // nothing is saved for it.
                    if (asyncRequest != null)
                    {
                        // This text is not escaped; it contains literal words and a long's digits
                        // only, so the XML stays well-formed. ContentData is not changed here.
                        asyncRequest.FeedbackData = string.Format("<FeedbackData><ErrorMessages>{0}</ErrorMessages></FeedbackData>", error);
                        asyncRequest.State = AsyncRequestStateEnum.Executed;
                        AsyncRequestGenerated.Repository.Save(asyncRequest);
                    }

                    #region Check if it has been retried the maximum number of times
                    // The same >= limit test as in the try block; an exception thrown here leaves
                    // SendItem since no handler encloses the catch.
                    if (item.RetryCounter >= MaxNumberOfRetries)
                    {
                        InsertOutboxErrorMaxRetry(item);
                        SendSystemNotification(usercode, companycode, appId.ToString());
                    }
                    #endregion
                }
            }
            #endregion

            return deliveryReportList;
        }

        #region SendSystemNotification
        /// <summary>
        /// Sends only when SystemNotificationEnabled exists and converts to true; Convert.ToBoolean
        /// takes "true" or "false" ignoring case, so "TRUE" sends and "1" throws FormatException
        /// out of SendItem.
        /// </summary>
        private void SendSystemNotification(string userCode, string companyCode, string appId)
        {
            if (System.Configuration.ConfigurationManager.AppSettings["SystemNotificationEnabled"] != null && System.Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["SystemNotificationEnabled"]))
            {
                #region Build Message
                // The sender is the system company and user from CommonSettings; the creator's
                // codes go only into the body.
                var requestMessageInfo = new RequestMessageInfo()
                {
                    ApplicationName = CommonSettings.ApplicationName,
                    CompanyCode = CommonSettings.SystemCompanyCode,
                    UserCode = CommonSettings.SystemUserCode,
                };
                var sendSystemNotificationRequestMessage = new SendSystemNotificationRequestMessage(requestMessageInfo)
                {
                    MessageSubject = "[Nextway - Warning] - An outboxitem is in failed state!",
                    MessageBody = "The maximum number of retries were reached when trying to Export Excel from Annual Purchasing Plan.<br/><br/>" +
                        "### IMPUT DATA ###<br/><br/>"
                };

                // The HTML body gets one <br/>-terminated line each for user, company and appId,
                // inserted as given.
                sendSystemNotificationRequestMessage.MessageBody += string.Format("Creator user: {0}<br/>", userCode);
                sendSystemNotificationRequestMessage.MessageBody += string.Format("Creator company code: {0}<br/>", companyCode);
                sendSystemNotificationRequestMessage.MessageBody += string.Format("Annual Purchasing Plan: {0}<br/>", appId);
                #endregion

                #region Send Notification
                // One call is made and the client is disposed afterwards; any exception from it
                // reaches SendItem.
                using (var administrationServiceClient = new AdministrationServiceClient())
                {
                    administrationServiceClient.SendSystemNotification(sendSystemNotificationRequestMessage);
                }
                #endregion
            }
        }
        #endregion
    }
}
