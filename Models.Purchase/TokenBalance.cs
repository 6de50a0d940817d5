/*
 * Maps a user's balance count to the TokenBalance table; TokenBalanceDTO mirrors it without User.
 */
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Models.Purchase
{
    [Table("TokenBalance")]
    public class TokenBalance
    {
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// Unlike Invoice.User, this is not marked [Required].
        /// </summary>
        public IdentityUser User { get; set; }
        public int Balance { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
