// Stand-in for the platform's mail sending: writes an HTML mail as an .eml file into a pickup
// folder, as there is no mail server here.
using System.IO;
using System.Net.Mail;

namespace Fenlalio.CommonLibrary.Entities.Email
{
    public static class PickupFolderMail
    {
        public static void Send(string folder, string from, string to, string subject, string htmlBody)
        {
            string fullFolder = Directory.CreateDirectory(folder).FullName;
            using (var smtpClient = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = fullFolder })
            using (var mailMessage = new MailMessage(from, to, subject, htmlBody) { IsBodyHtml = true })
            {
                smtpClient.Send(mailMessage);
            }
        }
    }
}
