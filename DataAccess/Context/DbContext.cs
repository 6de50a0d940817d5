/*
 * Entity Framework 6 context bound to the DefaultConnection connection string, exposing one DbSet
 * per table the service layer reads or writes. DataService builds all its repositories on a single
 * instance of this class.
 */
using System.Data.Entity;
using Models.System;
using Models.System.ReportAnalytics;

namespace DataAccess.Context
{
    /// <summary>
    /// EF6 context on connection string "DefaultConnection"; the schema comes from Schema.sql, never from EF.
    /// </summary>
    public class DbContext : System.Data.Entity.DbContext
    {
        static DbContext()
        {
            // A null initializer turns off EF's database creation and model checks, so the
            // database must already match the entity classes. A mismatch only shows up when a
            // query or save fails.
            Database.SetInitializer<DbContext>(null);
        }

        /// <summary>
        /// The name= form makes EF require a connection string of that name in config instead of
        /// treating the text as a database name.
        /// </summary>
        public DbContext() : base("name=DefaultConnection")
        {
        }

        public DbSet<Area> Area { get; set; }
        public DbSet<Bonus_PaymentTx> BonusPaymentTx { get; set; }
        public DbSet<ElectronicDrawTicket> ElectronicDrawTicket { get; set; }
        public DbSet<ElectronicDrawTicketHeader> ElectronicDrawTicketHeader { get; set; }
        public DbSet<EntryHeaderTx> EntryHeaderTx { get; set; }
        public DbSet<EntryInjection> EntryInjection { get; set; }
        public DbSet<Group> Group { get; set; }
        public DbSet<GroupMember> GroupMember { get; set; }
        public DbSet<IncentivisorTicket> IncentivisorTicket { get; set; }
        /// <summary>
        /// The property is named LastCheckDate although the entity type is LastAnalysisCheck;
        /// DataService uses the same property name.
        /// </summary>
        public DbSet<LastAnalysisCheck> LastCheckDate { get; set; }
        public DbSet<ManualDrawTicket> ManualDrawTicket { get; set; }
        public DbSet<ManualDrawTicketHeader> ManualDrawTicketHeader { get; set; }
        public DbSet<PointsType> PointsType { get; set; }
        public DbSet<Promotion> Promotion { get; set; }
        public DbSet<PromotionItem> PromotionItem { get; set; }
        public DbSet<PromotionItemPrize> PromotionItemPrize { get; set; }
        public DbSet<ServiceTiming> ServiceTiming { get; set; }
        public DbSet<Site> Site { get; set; }
        public DbSet<SpecialDay> SpecialDay { get; set; }
        public DbSet<Tier> Tier { get; set; }
        public DbSet<VoucherTicket> VoucherTicket { get; set; }
    }
}
