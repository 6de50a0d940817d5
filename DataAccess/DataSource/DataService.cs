/*
 * Gives per-table GenericRepository access over one DbContext supplied by the caller. Every
 * property read builds a new repository, but all of them share the same context. Entities loaded
 * through one repository are therefore tracked together with those of another. A save through any
 * repository commits the pending changes from all of them.
 */
using System;
using DataAccess.Context;
using DataAccess.Repository;
using Models.System;
using Models.System.ReportAnalytics;

namespace DataAccess.DataSource
{
    /// <summary>
    /// One repository per table its callers use, all on one DbContext.
    /// </summary>
    public class DataService : IDisposable
    {
        /// <summary>
        /// Owned from construction: Dispose disposes it, so neither the caller nor any repository
        /// handed out earlier can use the context afterwards.
        /// </summary>
        readonly DbContext context;

        public DataService(DbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Cheap to repeat, because a repository holds only the context and its DbSet. Calling the
        /// same property twice gives two objects that act on the same tracked set.
        /// </summary>
        GenericRepository<T> Repo<T>() where T : class
        {
            return new GenericRepository<T>(context);
        }

        public GenericRepository<Area> Area => Repo<Area>();
        public GenericRepository<Bonus_PaymentTx> BonusPaymentTx => Repo<Bonus_PaymentTx>();
        public GenericRepository<ElectronicDrawTicket> ElectronicDrawTicket => Repo<ElectronicDrawTicket>();
        public GenericRepository<ElectronicDrawTicketHeader> ElectronicDrawTicketHeader => Repo<ElectronicDrawTicketHeader>();
        public GenericRepository<EntryHeaderTx> EntryHeaderTx => Repo<EntryHeaderTx>();
        public GenericRepository<EntryInjection> EntryInjection => Repo<EntryInjection>();
        public GenericRepository<Group> Group => Repo<Group>();
        public GenericRepository<GroupMember> GroupMember => Repo<GroupMember>();
        public GenericRepository<IncentivisorTicket> IncentivisorTicket => Repo<IncentivisorTicket>();
        public GenericRepository<LastAnalysisCheck> LastCheckDate => Repo<LastAnalysisCheck>();
        public GenericRepository<ManualDrawTicket> ManualDrawTicket => Repo<ManualDrawTicket>();
        public GenericRepository<ManualDrawTicketHeader> ManualDrawTicketHeader => Repo<ManualDrawTicketHeader>();
        public GenericRepository<PointsType> PointsType => Repo<PointsType>();
        public GenericRepository<Promotion> Promotion => Repo<Promotion>();
        public GenericRepository<PromotionItem> PromotionItem => Repo<PromotionItem>();
        public GenericRepository<PromotionItemPrize> PromotionItemPrize => Repo<PromotionItemPrize>();
        public GenericRepository<ServiceTiming> ServiceTiming => Repo<ServiceTiming>();
        public GenericRepository<Site> Site => Repo<Site>();
        public GenericRepository<SpecialDay> SpecialDay => Repo<SpecialDay>();
        public GenericRepository<Tier> Tier => Repo<Tier>();
        public GenericRepository<VoucherTicket> VoucherTicket => Repo<VoucherTicket>();

        /// <summary>
        /// Ends the shared context, which invalidates every repository this service has returned.
        /// </summary>
        public void Dispose()
        {
            context.Dispose();
        }
    }
}
