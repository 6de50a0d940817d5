/*
 * Carries one role's access flags for one feature, with the same fields as Permission plus
 * readable role and feature names.
 */
namespace Models.BasicPermission.DTO
{
    public class PermissionDTO
    {
        public int ID { get; set; }
        /// <summary>
        /// RoleID is text, as in Permission, unlike the int IDs here.
        /// </summary>
        public string RoleID { get; set; }
        public string RoleName { get; set; }
        public int FeatureID { get; set; }
        public string FeatureName { get; set; }
        public bool CanView{ get; set; }
        public bool CanModify { get; set; }
        public bool CanAuthorise { get; set; }
        public bool CanReport { get; set; }
        public bool CanEvent { get; set; }
        public bool CanRedeem { get; set; }
    }
}
