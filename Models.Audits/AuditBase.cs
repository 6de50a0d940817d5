/*
 * Holds a user's identifier and email address as two settable string properties.
 */
using System.Linq.Expressions;

namespace Models.Audits
{
    public class AuditBase
    {
        public string UserID { get; set; }

        public string EmailAddress { get; set; }
    }
}
