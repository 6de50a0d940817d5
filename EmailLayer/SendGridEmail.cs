/*
 * Sends registration confirmation emails through SendGrid using a stored template. TokenEmail
 * creates a client from the constant key and an optional configured host. It addresses the message
 * from a fixed sender to the request's address and passes the whole RegistrationConfirmation as
 * template data. Any exception in these steps is logged to both the email and verbose loggers and
 * swallowed, so callers get the same empty EmailResponse whether or not the send worked.
 */
using log4net;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace EmailLayer
{
    public class SendGridEmail : IEmail
    {
        private const string KEY = "YOUR_SENDGRID_API_KEY";
        EmailTemplateHelper eth = new EmailTemplateHelper();

        private static readonly ILog eLog = LogManager.GetLogger("email");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");

        public Task<EmailResponse> SendEmail(EmailRequest request)
        {
            return null;
        }

        public async Task<EmailResponse> TokenEmail(RegistrationConfirmation request)
        {
            vLog.Debug("[EMAIL] Send Confirmation Email");

            EmailResponse retval = new EmailResponse();

            try {
                // SendGridHost points the client at another mail API host; unset means SendGrid's own.
                var client = new SendGridClient(KEY, ConfigurationManager.AppSettings["SendGridHost"]);
                var from = new EmailAddress("accounts@mailer.example");
                var to = new EmailAddress(request.EmailAddress);
                // SendGrid serializes the request object as dynamic template data, so its property
                // names become the template's variables.
                var msg = MailHelper.CreateSingleTemplateEmail(from, to, eth.ConfirmEmail, request);
                var response = await client.SendEmailAsync(msg);
            } catch (Exception ex) {
                eLog.Error("[SENDGRID-EMAIL] Failed to send email", ex);
                vLog.Error("[SENDGRID-EMAIL] Failed to send email", ex);
            }

            return retval;
        }
    }

    public class EmailTemplateHelper
    {
        public EmailTemplateHelper()
        {
            ConfirmEmail = "YOUR_CONFIRMATION_TEMPLATE_ID";
        }
        public string ConfirmEmail { get; set; }
    }
}
