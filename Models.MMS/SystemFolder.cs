/*
 * Entity mapped to the SystemFolder table, holding a path and a Version flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models.MMS
{
    [Table("SystemFolder")]
    public class SystemFolder
    {
        [Key]
        public int ID { get; set; }
        public Guid UID { get; set; }
        /// <summary>
        /// Validation rejects a null or, by default, empty Path.
        /// </summary>
        [Required]
        public string Path { get; set; }
        public bool Version { get; set; }
        
        /// <summary>
        /// The constructor gives each new instance a fresh random UID.
        /// </summary>
        public SystemFolder() 
        {
            UID = Guid.NewGuid();
        }
    }
}
