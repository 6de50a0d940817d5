/*
 * Entity mapped to the FolderFile table for one folder or file entry, holding integer and Guid
 * references to a system folder and to a parent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Models.MMS.Enumerations;

namespace Models.MMS
{
    [Table("FolderFile")]
    public class FolderFile
    {
        [Key]
        public int ID { get; set; }
        public Guid UID { get; set; }

        public int SystemFolderID { get; set; }
        public Guid SystemFolderUID { get; set; }

        public int ParentID { get; set; }
        public Guid ParentUID { get; set; }

        public FolderFileType FolderFileType { get; set; }

        public string Name { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// The constructor gives each new instance a fresh random UID, so callers need not set one.
        /// </summary>
        public FolderFile()
        {
            UID = Guid.NewGuid();
        }
    }
}
