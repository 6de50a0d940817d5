/*
 * Carries a balance count with its ID and update time, leaving out the owning user.
 */
using Microsoft.AspNet.Identity.EntityFramework;
using System;


namespace Models.Purchase.DTO
{
    public class TokenBalanceDTO
    {
        public int ID { get; set; }
        public int Balance { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
