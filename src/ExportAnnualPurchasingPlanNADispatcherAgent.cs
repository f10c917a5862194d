/*
 * Runs the Annual Purchasing Plan Excel export for one queued outbox item and reports the outcome
 * both to the dispatcher and to a stored async request. SendItem takes the first recipient, reads
 * its parameters from the item's DataFields XML, loads the AsyncRequest by id, runs the export
 * business transaction, writes the file id, file name and error text into that request and saves
 * it, then adds a delivery report. On a failed run at the retry limit it records the outbox error
 * and calls SendSystemNotification, which sends a warning through the administration service when
 * an app setting allows it.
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
using NextWay.Entities.Marketplace.App.BusinessTransactions;
using Fenlalio.Communication.Library.DispatcherAgent;
using System.Configuration;
using NextWay.Services.Community.Contracts.Administration;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Entities.Email;

namespace Fenlalio.Communication.Library.ImportExportAnnualPurchasingPlanNADispatcherAgent
{
    public class ExportAnnualPurchasingPlanNADispatcherAgent : DispatcherAgentBase
    {
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, Boolean isAsyncCall)
        {
            List<DeliveryReport> deliveryReportList = new List<DeliveryReport>();

            //It can send only one message each time
            CommunicationAddress communicationAddress = targetRecipients.FirstOrDefault();
            // With no recipient there is nowhere to report to, so a single error report is added
            // with a null address and nothing else runs: the XML is not parsed and no async
            // request is loaded or changed.
            if (communicationAddress == null)
            {
                string message = "No recipient specified.";
                AddErrorsToDeliveryReportList(deliveryReportList, communicationAddress, message);
                return deliveryReportList;
            }
            #region Get parameters
            string channel = communicationAddress.Fields.Channel;

            XmlDocument xmlContent = new XmlDocument();
            // Parsing and the field reads below sit outside the try block, so malformed XML, a
            // missing DataFields child (the XmlNode indexer returns null, giving a
            // NullReferenceException) or a non-numeric appId or asyncRequestId leaves SendItem as
            // an exception, with no report added and the request untouched.
            xmlContent.LoadXml(item.ContentData);

            // Each value is read as InnerXml, so escaped characters stay escaped, e.g. "A&amp;B"
            // is passed on as is rather than as "A&B".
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


            // Here the language code reaches the transaction only through its Input; the session
            // carries just the user and company read from the item.
            var sessionInfo = new SessionInfo()
            {
                ResponsibleUser = usercode,
                LoggedCompanyCode = companycode
            };

            // The transaction is disposed when this block ends, including when an exception
            // escapes because the catch filter below declines it.
            using (var exportBusinessTransaction = new ExportAnnualPurchasingPlanNABusinessTransaction(applicationInfo, sessionInfo, new ProcessInfo()))
            {
                // Stays false unless the retry-limit failure has been recorded in the try block;
                // the catch filter reads it to decide whether an exception is handled here.
                bool maxRetryRecorded = false;
                try
                {
                    exportBusinessTransaction.Input = new ExportAnnualPurchasingPlanNABusinessTransactionInput()
                    {
                        EntityType = entitytype,
                        AppId = appId,
                        UserCode = usercode,
                        CompanyCode = companycode,
                        PPI = ppi,
                        LanguageCode = languageCode
                    };
                    // Output is read only after Execute returns; if Execute throws, the catch
                    // below records the failure instead.
                    exportBusinessTransaction.Execute();

                    // The file name and error message are XML-escaped, so a "<" or "&" in them
                    // still yields content that parses as XML later.
                    string content = string.Format("<ContentData><ExportedFileId>{0}</ExportedFileId><ExportedFileName>{1}</ExportedFileName></ContentData>", exportBusinessTransaction.Output.ExportedFileId, System.Security.SecurityElement.Escape(exportBusinessTransaction.Output.ExportedFileName));
                    // SecurityElement.Escape returns null for a null ErrorMessage and
                    // string.Format writes null as empty text, so in that case an empty
                    // ErrorMessages element is stored.
                    string feedback = string.Format("<FeedbackData><ErrorMessages>{0}</ErrorMessages></FeedbackData>", System.Security.SecurityElement.Escape(exportBusinessTransaction.Output.ErrorMessage));

                    #region Copy paths to AsyncRequest
                    // The request is marked Executed whether or not the export succeeded; a failed
                    // run shows up in FeedbackData rather than in State. If GetById returned null,
                    // this line throws a NullReferenceException that the catch handles.
                    asyncRequest.ContentData = content;
                    asyncRequest.FeedbackData = feedback;
                    asyncRequest.State = AsyncRequestStateEnum.Executed;
                    #endregion

                    // Saving happens before the outcome is judged, so the request holds the export
                    // result even when the item will be retried or has hit the limit.
                    AsyncRequestGenerated.Repository.Save(asyncRequest);

                    if (!exportBusinessTransaction.Output.FinishedSuccessfully)
                    {
                        // appId is appended without a space, so appId 42 gives "Error Exporting
                        // Excel from App42".
                        string error = string.Format("Error Exporting Excel from App{0}", appId.ToString());
                        AddErrorsToDeliveryReportList(deliveryReportList, communicationAddress, error);

                        #region Check if it has been retried the maximum number of times
                        // The limit test uses >=, so with MaxNumberOfRetries 3 an item whose
                        // RetryCounter is 3 or more is recorded and notified, while one at 2 only
                        // gets the error report.
                        if (item.RetryCounter >= MaxNumberOfRetries)
                        {
                            InsertOutboxErrorMaxRetry(item);
                            // Set between the insert and the notification, so from here on the
                            // catch filter is false for any exception.
                            maxRetryRecorded = true;
                            SendSystemNotification(usercode, companycode, appId.ToString());
                        }
                        #endregion
                    }
                    else
                    {
                        // Only a run whose Output reports FinishedSuccessfully is acknowledged as
                        // Delivered.
                        AddSuccessToDeliveryReportList(deliveryReportList, communicationAddress, AcknowledgeTypeEnum.Delivered);
                    }
                }
                // Once the failure at the retry limit is recorded, an exception from the
                // notification leaves SendItem instead of recording it again. Any other exception
                // is written to the request too, so the request does not stay pending.
                catch (Exception) when (!maxRetryRecorded)
                {
                    // The exception itself is not captured; the report and the feedback carry only
                    // this fixed text with the appId.
                    string error = string.Format("Error Exporting Excel from App{0}", appId.ToString());
                    AddErrorsToDeliveryReportList(deliveryReportList, communicationAddress, error);
                    // asyncRequest is null when GetById found no request; the
                    // NullReferenceException from the assignments in the try lands here and this
                    // save is skipped.
                    if (asyncRequest != null)
                    {
                        // Unlike the try path this text is not escaped; it holds only literal
                        // words and the digits of a long, so it stays well-formed. ContentData is
                        // not reassigned here.
                        asyncRequest.FeedbackData = string.Format("<FeedbackData><ErrorMessages>{0}</ErrorMessages></FeedbackData>", error);
                        asyncRequest.State = AsyncRequestStateEnum.Executed;
                        AsyncRequestGenerated.Repository.Save(asyncRequest);
                    }

                    #region Check if it has been retried the maximum number of times
                    // Same >= limit test as the try path; no flag is needed because an exception
                    // thrown here is outside any handler in this method.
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
        /// Does nothing when the SystemNotificationEnabled app setting is absent; Convert.ToBoolean
        /// accepts "true" or "false" in any letter case, so "True" sends, while a value such as
        /// "yes" throws FormatException, which leaves SendItem from either call site.
        /// </summary>
        private void SendSystemNotification(string userCode, string companyCode, string appId)
        {
            if (System.Configuration.ConfigurationManager.AppSettings["SystemNotificationEnabled"] != null && System.Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["SystemNotificationEnabled"]))
            {
                #region Build Message
                // The message is sent under the system company and user from CommonSettings, not
                // the creator's codes, which appear only in the body.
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

                // The body is HTML built with <br/> breaks; the user, company and appId are
                // appended as given.
                sendSystemNotificationRequestMessage.MessageBody += string.Format("Creator user: {0}<br/>", userCode);
                sendSystemNotificationRequestMessage.MessageBody += string.Format("Creator company code: {0}<br/>", companyCode);
                sendSystemNotificationRequestMessage.MessageBody += string.Format("Annual Purchasing Plan: {0}<br/>", appId);
                #endregion

                #region Send Notification
                // The service client is disposed right after the single call; an exception from
                // the call propagates to SendItem.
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
