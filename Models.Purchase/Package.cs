using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Models.Purchase
{
    /// <summary>
    /// A package represents something the user can
    /// buy, such as tokens
    /// </summary>
    [Table("Package")]
    public class Package
    {
        [Key]
        public int ID { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public int Qty { get; set; }

        /// <summary>
        /// The cost can be in cents 
        /// so 1 US Dollar = 100 and 
        /// ZAR is 1 Rand = 100
        /// </summary>
        [Required]
        public int Cost { get; set; }

        /// <summary>
        /// CurrencyType is stored as its enum number, 1 for USD or 2 for ZAR.
        /// </summary>
        [Required]
        public Enumerations.Currency CurrencyType { get; set; }

        [Required]
        public string CurrencySymbol { get; set; }

        /// <summary>
        /// USD, ZAR etc
        /// </summary>
        [NotMapped]
        public string CurrencyCode { get; set; }

    }
}
