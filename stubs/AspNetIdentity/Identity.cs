// Stand-in for Microsoft.AspNet.Identity.EntityFramework (not served here): only the members the models use.
using System;

namespace Microsoft.AspNet.Identity
{
    public interface IUser { string Id { get; } }
}

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser : IUser
    {
        public IdentityUser() { Id = Guid.NewGuid().ToString(); }
        public virtual string Id { get; set; }
    }

    public class IdentityRole
    {
        public IdentityRole() { Id = Guid.NewGuid().ToString(); }
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
