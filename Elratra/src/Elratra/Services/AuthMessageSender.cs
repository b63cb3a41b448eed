using System.Net.Mail;
using System.Threading.Tasks;
using DorleNix;

namespace Elratra.Services
{
    /// <summary>
    /// Sends mail through the SMTP server that the App settings SmtpServer, SmtpPort and
    /// SmtpSender name.
    /// </summary>
    public class AuthMessageSender : IEmailSender, ISmsSender
    {
        private AppSettings _settings;

        public AuthMessageSender(AppSettings settings)
        {
            _settings = settings;
        }

        public async Task SendEmailAsync(string email, string subject, string message)
        {
            using (var client = new SmtpClient(_settings.SmtpServer, _settings.SmtpPort))
            using (var mail = new MailMessage(_settings.SmtpSender, email, subject, message))
            {
                await client.SendMailAsync(mail);
            }
        }
    }
}
