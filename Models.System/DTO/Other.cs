/*
 * Carries results between parts of the system: a bonus qualification result that bundles payment
 * records, a set of report totals, and a table entity recording an analytics run date.
 * BonusQualifyingHeader holds a list of BonusQItem, and each item pairs enum classifications with
 * a Bonus_PaymentTx entity, so this DTO layer depends directly on the entity model.
 */
using System;
using System.Collections.Generic;
using Models.System.Enumerations.Modules;
using Models.System.Enumerations.Payments;

namespace Models.System.DTO.Bonusing
{
    public class BonusQualifyingHeader
    {
        public bool Qualifies { get; set; }
        /// <summary>
        /// The class does not create this list, so it is null until a caller assigns one, and a
        /// Qualifies value can arrive without any items.
        /// </summary>
        public List<BonusQItem> BonusItems { get; set; }
    }

    public class BonusQItem
    {
        public ModuleTypes BonusModuleSource { get; set; }
        public PaymentDistributionType PaymentDistributionType { get; set; }
        public PaymentTypes PaymentType { get; set; }
        /// <summary>
        /// Typed as the Bonus_PaymentTx entity itself. That entity's own DistributePaymentType and
        /// PaymentType columns sit beside the two enum properties above, and nothing here keeps the
        /// two sets equal.
        /// </summary>
        public Bonus_PaymentTx PaymentRecord { get; set; }
    }
}

namespace Models.System.DTO.Reports
{
    /// <summary>Totals posted to the analytics service by ReportAnalyticsWorker.</summary>
    public class ReportAnalyticsResponseDTO
    {
        public string PropertyName { get; set; }
        public string PropertyCode { get; set; }
        public DateTime AnalysisStartDate { get; set; }
        public DateTime AnalysisEndDate { get; set; }
        public int TotalEntries { get; set; }
        public int TotalUniqueCustomers { get; set; }
        /// <summary>
        /// Cost is decimal, while every other total in this class is an int count.
        /// </summary>
        public decimal TotalRedeemedCost { get; set; }
        public int TotalPoints { get; set; }
        public int TotalVouchers { get; set; }
        public int TotalManualDraws { get; set; }
        public int TotalElectronicDraws { get; set; }
        public int TotalIncentivisors { get; set; }
    }
}

namespace Models.System.ReportAnalytics
{
    /// <summary>The one row of table LastCheckDate: when analytics were last posted.</summary>
    [global::System.ComponentModel.DataAnnotations.Schema.Table("LastCheckDate")]
    public class LastAnalysisCheck
    {
        public int ID { get; set; }
        public DateTime LastCheckDate { get; set; }
    }

    public class AnalyticsIncentivisorHeader
    {
    }
}
