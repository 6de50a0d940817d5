/*
 * Holds only an integer role ID, unlike the string RoleID that Permission uses.
 */
namespace Models.BasicPermission.DTO
{
    public class RoleDTO
    {
        public int ID { get; set; }
    }
}
