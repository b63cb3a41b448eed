/*
 * Contract for sending one message with a subject to one address.
 */
using System.Threading.Tasks;

namespace Elratra.Services
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}
