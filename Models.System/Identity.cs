/*
 * Declares an empty Identity user type, a DTO holding only a user Id, and two empty licensing
 * option classes.
 */
using Microsoft.AspNet.Identity.EntityFramework;

// Used only by DataMapping.MapData.
namespace Models.Identity
{
    public class ApplicationUser : IdentityUser
    {
    }
}

namespace Models.Identity.DTO
{
    public class ApplicationUserDTO
    {
        public string Id { get; set; }
    }
}

namespace Licensing.EncryptionManager.LicensingDDF
{
    public class LicenseOptions
    {
    }

    public class LicenseOptionsDisplay
    {
    }
}
