// Stand-in for the outbox entities that the dispatcher hands to its agents.
namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public class OutboxItem
    {
        public long Id { get; set; }
        public string ContentData { get; set; }
        public int RetryCounter { get; set; }
    }

    public class CommunicationDefinition
    {
        public string Channel { get; set; }
    }

    public class CommunicationAddress
    {
        public CommunicationDefinition Fields { get; set; }
    }

    public enum AcknowledgeTypeEnum
    {
        Delivered,
        Immediate
    }

    public class DeliveryReport
    {
        public CommunicationAddress Recipient { get; set; }
        public bool Success { get; set; }
        public AcknowledgeTypeEnum? AcknowledgeType { get; set; }
        public string Message { get; set; }
    }
}
