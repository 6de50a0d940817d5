// Stand-in for Z.EntityFramework.Plus.EF6 (not served here): only the audit entry type the models derive from.
namespace Z.EntityFramework.Plus
{
    public class AuditEntry
    {
        public int AuditEntryID { get; set; }
    }
}
