// Stand-in for the administration service: a system notification becomes an HTML mail in the
// folder of the setting SystemNotificationFolder, from and to SystemNotificationEmail.
using System;
using System.Configuration;
using Fenlalio.CommonLibrary.Entities.Email;
using Fenlalio.CommonLibrary.SOA;

namespace NextWay.Services.Community.Contracts.Administration
{
    public class SendSystemNotificationRequestMessage
    {
        // The stand-in sends every notification as the settings say, whoever asks for it.
        public SendSystemNotificationRequestMessage(RequestMessageInfo requestMessageInfo)
        {
        }

        public string MessageSubject { get; set; }
        public string MessageBody { get; set; }
    }

    public class AdministrationServiceClient : IDisposable
    {
        public void SendSystemNotification(SendSystemNotificationRequestMessage request)
        {
            string address = ConfigurationManager.AppSettings["SystemNotificationEmail"];
            PickupFolderMail.Send(ConfigurationManager.AppSettings["SystemNotificationFolder"], address, address, request.MessageSubject, request.MessageBody);
        }

        public void Dispose()
        {
        }
    }
}
