/*
 * Holds the data for a registration confirmation email; EmailRequest has no members.
 */
namespace EmailLayer
{
    public class EmailRequest
    {
    }

    public class RegistrationConfirmation
    {
        public string UserFullName { get; set; }
        public string ConfirmationLink { get; set; }
        public string EmailAddress { get; set; }
    }
}
