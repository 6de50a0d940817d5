/*
 * Extends the Z.EntityFramework.Plus AuditEntry type with an extra UserID string property.
 */
using System.Data.Entity;
using System.Linq.Expressions;
using Z.EntityFramework.Plus;

namespace Models.Audits
{
    public class CustomAuditEntry : AuditEntry
    {
        public string UserID { get; set; }
    }
}
