// The host's part, as the outbox dispatcher plays it: creates the named agent from the agents'
// assembly and sends it one queued item with one recipient.
// Usage: dotnet run --project example -- <agent class name> <content xml file> [retry counter]
using System;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.Communication.Library.ImportExportAnnualPurchasingPlanNADispatcherAgent;

var agentType = typeof(ExportAnnualPurchasingPlanNADispatcherAgent).Assembly.GetTypes().Single(type => type.Name == args[0]);
var agent = (DispatcherAgentBase)Activator.CreateInstance(agentType);
var item = new OutboxItem
{
    ContentData = File.ReadAllText(args[1]),
    RetryCounter = args.Length > 2 ? int.Parse(args[2]) : 0
};
var recipients = new[] { new CommunicationAddress { Fields = new CommunicationDefinition { Channel = "Outbox" } } };

foreach (DeliveryReport report in agent.SendItem(item, recipients, false))
{
    Console.WriteLine(report.Success
        ? string.Format("Success: {0}", report.AcknowledgeType)
        : string.Format("Error: {0}", report.Message));
}
