/*
 * Entity Framework entities for two tables: each ticket row holds a user key and a ticket type key
 * beside its title and message, with navigation properties to the records those keys name.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Models.Ticketing
{
    [Table("TicketTX")]
    public class TicketTX
    {
        [Key]
        public int ID { get; set; }
        public string UserID { get; set; }
        /// <summary>
        /// By Entity Framework naming convention, UserID and TicketTypeID serve as foreign keys for
        /// the User and TicketType properties.
        /// </summary>
        public int TicketTypeID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public IdentityUser User { get; set; }
        public Ticketing.TicketType TicketType { get; set; }
    }

    [Table("TicketType")]
    public class TicketType
    {
        [Key]
        public int ID { get; set; }
        public string Name { get; set; }
        public bool ForwardToEmail { get; set; }
        public string EmailAddress { get; set; }
    }
}
