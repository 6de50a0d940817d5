/*
 * Declares async sends for a general email and a registration confirmation.
 */
using System.Threading.Tasks;

namespace EmailLayer
{
    public interface IEmail
    {
        Task<EmailResponse> SendEmail(EmailRequest request);
        Task<EmailResponse> TokenEmail(RegistrationConfirmation request);
    }
}
