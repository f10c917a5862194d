// Stand-in for the outbox dispatcher's agent base class (the host's side): it collects delivery
// reports, reads the retry limit from the settings and records failed items in the entity store.
using System;
using System.Collections.Generic;
using System.Configuration;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.Communication.Library.DispatcherAgent
{
    public abstract class DispatcherAgentBase
    {
        private static readonly Repository<OutboxItem> FailedItems = new Repository<OutboxItem>(item => item.Id);

        public abstract IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall);

        protected int MaxNumberOfRetries => Convert.ToInt32(ConfigurationManager.AppSettings["MaxNumberOfRetries"]);

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> deliveryReports, CommunicationAddress recipient, string message)
        {
            deliveryReports.Add(new DeliveryReport { Recipient = recipient, Success = false, Message = message });
        }

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> deliveryReports, CommunicationAddress recipient, AcknowledgeTypeEnum acknowledgeType)
        {
            deliveryReports.Add(new DeliveryReport { Recipient = recipient, Success = true, AcknowledgeType = acknowledgeType });
        }

        protected void InsertOutboxErrorMaxRetry(OutboxItem item)
        {
            FailedItems.Save(item);
        }
    }
}
