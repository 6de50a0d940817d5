using Microsoft.AspNet.Identity.EntityFramework;
using Models.System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models.BasicPermission
{
    /// <summary>
    /// Each role is added a permission that has their access level
    /// for the all of the avaliable system features
    /// </summary>
    [Table("Permission")]
    public class Permission
    {
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// Stored as a string because it refers to an IdentityRole, whose key is a string, unlike
        /// the int keys used here.
        /// </summary>
        [Required]
        public string RoleID { get; set; }
        /// <summary>
        /// Together with RoleID this names one role-feature pair; nothing shown stops two rows for
        /// the same pair.
        /// </summary>
        [Required]
        public int FeatureID { get; set; }
        [Required]
        public bool CanView { get; set; }
        [Required]
        public bool CanModify { get; set; }
        [Required]
        public bool CanAuthorise { get; set; }
        [Required]
        public bool CanReport { get; set; }
        [Required]
        public bool CanRedeem { get; set; }
        [Required]
        public bool CanEvent { get; set; }

        /// <summary>
        /// Virtual so Entity Framework can lazy-load the role and feature behind RoleID and
        /// FeatureID.
        /// </summary>
        public virtual IdentityRole Role { get; set; }
        public virtual Feature Feature { get; set; }
    }
}
