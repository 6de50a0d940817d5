// Stored as ints by the raw SQL: values must stay stable. Aliases name one value two ways.
namespace Models.System.Enumerations
{
    /// <summary>
    /// Values are persisted as ints, so ProviderType must not be renumbered; default(ProviderType)
    /// is None.
    /// </summary>
    public enum ProviderType
    {
        None = 0,
        /// <summary>
        /// An alias equals its target, so a switch over this enum cannot carry case labels for both
        /// names.
        /// </summary>
        NonProvider = None,
        JalleMex = 1,
        ACE_CRM = 2,
        ACE = ACE_CRM,
        VALVIVELNorthWest = 3,
        VALVIVEL = VALVIVELNorthWest,
        SolriDor = 4,
        Local = 5,
        Miles = 6,
        Velocity_RCI = 7,
        NRMA = 8,
        RedPlanet = 9
    }

    public enum ActiveProviderAddress
    {
        Primary = 0,
        PRIMARY = Primary,
        Secondary = 1
    }

    /// <summary>
    /// Numbering starts at 1, so an unassigned PromotionItemType field holds 0, which has no name.
    /// </summary>
    public enum PromotionItemType
    {
        Vouchers = 1,
        Voucher = Vouchers,
        Event = 2,
        ManualDraw = 3,
        MDraw = ManualDraw,
        ElectronicDraw = 4,
        EDraw = ElectronicDraw,
        Incentivisor = 5,
        PickABox = 6,
        PAB = PickABox,
        PopUp = 7
    }

    public enum PromotionStatus
    {
        /// <summary>
        /// Active is the only named status; any other stored int still casts to this enum without
        /// error.
        /// </summary>
        Active = 1
    }

    public enum PromotionItemStatus
    {
        Active = 1
    }

    /// <summary>
    /// Tier passes Free, Points, Visits, PointsCost, PointsBonus and Injection to choose which
    /// issued entries are totalled.
    /// </summary>
    public enum EntryDetailType
    {
        Free = 1,
        Points = 2,
        Visits = 3,
        Visit = Visits,
        Purchase = 4,
        PointsCost = 5,
        PointsBonus = 6,
        Scheduled = 7,
        Contribution = 8,
        Contributing = Contribution,
        SpecialDay = 9,
        Injection = 10,
        Incentivisor = 11
    }

    public enum SpecialDayType
    {
        Day = 1,
        Weekly = 2,
        Monthly = 3
    }

    public enum ContributingCriteriaType
    {
        Scheduled = 1,
        PointsEarning = 2,
        Visit = 3,
        Purchase = 4,
        Free = 5
    }

    public enum ContributingEntryType
    {
        None = 0,
        AllEntries = 1
    }

    public enum StandaloneItemType
    {
        RacedayCars = 1
    }
}

namespace Models.System.Enumerations.Payments
{
    public enum PaymentStatus
    {
        Pending = 1,
        Processing = 2,
        Failed = 3
    }

    /// <summary>
    /// With no members, only 0 or an explicit cast can be passed where this type is required, as in
    /// ProcessPayment.
    /// </summary>
    public enum PaymentDistributionType
    {
    }

    public enum PaymentTypes
    {
    }
}

namespace Models.System.Enumerations.Modules
{
    public enum ModuleTypes
    {
        Bonusing = 1
    }
}
