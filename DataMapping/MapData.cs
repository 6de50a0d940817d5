/*
 * Builds the process-wide AutoMapper configuration through the static Mapper API. For each entity
 * in the Models namespaces it registers a pair of maps, one each way between the entity and its
 * DTO, and it adds one one-way map from LicenseOptions to LicenseOptionsDisplay. Initialise must
 * run before any Mapper.Map call that relies on these maps, and because it resets first, each call
 * replaces the whole static configuration rather than adding to it. IsInitialised then validates
 * whatever static configuration is current and turns the result into a boolean instead of letting
 * the exception escape.
 */
using Models.Identity.DTO;
using AutoMapper;
using System;
using Models.Purchase.DTO;
using Models.System.DTO;
using Models.BasicPermission.DTO;
using Licensing.EncryptionManager.LicensingDDF;

namespace DataMapping
{
    /// <summary>
    /// Holds only static members that work on AutoMapper's shared static configuration, so there is
    /// no instance state and nothing to construct.
    /// </summary>
    public class MapData
    {
        /// <summary>
        /// Registers every map in one Initialize call. Any map registered elsewhere through the
        /// static API before this runs is lost, because of the reset below.
        /// </summary>
        public static void Initialise()
        {
            // Clears the existing static configuration first, so calling Initialise a second time
            // in the same process rebuilds the maps from nothing instead of running Initialize on
            // top of an earlier setup.
            Mapper.Reset();
            // Everything inside this lambda becomes the complete static configuration. A type pair
            // that is not registered here cannot be mapped with Mapper.Map after initialisation.
            Mapper.Initialize(x =>
            {
                // Maps not given a ForMember option rely on AutoMapper's name-based convention:
                // each destination property is filled from the source property with the matching
                // name.
                x.CreateMap<Models.Purchase.Invoice, InvoiceDTO>();
                // When a DTO is mapped back to an Invoice, User and Package are ignored, so they
                // are not set from the DTO. AssertConfigurationIsValid also skips ignored members,
                // so these two cannot make IsInitialised return false.
                x.CreateMap<InvoiceDTO, Models.Purchase.Invoice>().ForMember(d => d.User, o => o.Ignore()).ForMember(d => d.Package, o => o.Ignore());

                x.CreateMap<Models.Purchase.TokenBalance, TokenBalanceDTO>();
                // User is ignored on the way back to the entity, just as on Invoice, so a
                // TokenBalanceDTO cannot supply it.
                x.CreateMap<TokenBalanceDTO, Models.Purchase.TokenBalance>().ForMember(d => d.User, o => o.Ignore());

                // Mapped in both directions with no ignores, so every destination member on each
                // side must match a source member by name to pass validation.
                x.CreateMap<Models.Identity.ApplicationUser, ApplicationUserDTO>();
                x.CreateMap<ApplicationUserDTO, Models.Identity.ApplicationUser>();

                x.CreateMap<Models.BasicPermission.Permission, PermissionDTO>();
                // Role and Feature are left out of the reverse map, so mapping a PermissionDTO
                // onto a Permission never sets those two members.
                x.CreateMap<PermissionDTO, Models.BasicPermission.Permission>().ForMember(d => d.Role, o => o.Ignore()).ForMember(d => d.Feature, o => o.Ignore());

                // Here the ignore is on the DTO side: Value is not taken from the entity, so a new
                // PointsTypeDTO keeps the default for its type. The reverse map below has no
                // ignore.
                x.CreateMap<Models.System.PointsType, PointsTypeDTO>().ForMember(d => d.Value, o => o.Ignore());
                x.CreateMap<PointsTypeDTO, Models.System.PointsType>();

                x.CreateMap<Models.System.Tier, TierDTO>();
                x.CreateMap<TierDTO, Models.System.Tier>();

                // Group, GroupMember and GroupAudit each get a plain pair of maps with no ignored
                // members.
                x.CreateMap<Models.System.Group, GroupDTO>();
                x.CreateMap<GroupDTO, Models.System.Group>();


                x.CreateMap<Models.System.GroupMember, GroupMemberDTO>();
                x.CreateMap<GroupMemberDTO, Models.System.GroupMember>();

                x.CreateMap<Models.System.GroupAudit, GroupAuditDTO>();
                x.CreateMap<GroupAuditDTO, Models.System.GroupAudit>();

                x.CreateMap<Models.System.Site, SiteDTO>();
                x.CreateMap<SiteDTO, Models.System.Site>();

                x.CreateMap<Models.System.SpecialDay, SpecialDayDTO>();
                x.CreateMap<SpecialDayDTO, Models.System.SpecialDay>();

                // From here down to EntryInjection, most entries are plain two-way pairs. The
                // exceptions are the ignores on PromotionItem and IncentivisorPrize.
                x.CreateMap<Models.System.Area,AreaDTO>();
                x.CreateMap<AreaDTO, Models.System.Area>();

                x.CreateMap<Models.System.Kiosk, KioskDTO>();
                x.CreateMap<KioskDTO, Models.System.Kiosk>();

                x.CreateMap<Models.System.KioskGroupTier, KioskGroupTierDTO>();
                x.CreateMap<KioskGroupTierDTO, Models.System.KioskGroupTier>();

                x.CreateMap<Models.System.Game, GameDTO>();
                x.CreateMap<GameDTO, Models.System.Game>();

                x.CreateMap<Models.System.Promotion, PromotionDTO>();
                x.CreateMap<PromotionDTO, Models.System.Promotion>();

                x.CreateMap<Models.System.PromotionItem, PromotionItemDTO>();
                // SpecialDayBonusCriteriaHeaders is ignored only when a DTO is mapped onto a
                // PromotionItem. In the forward direction the entity-to-DTO map carries it by name
                // if the DTO has a matching property.
                x.CreateMap<PromotionItemDTO, Models.System.PromotionItem>().ForMember(d => d.SpecialDayBonusCriteriaHeaders, o => o.Ignore());

                // The DTO name is plural while the entity name is singular. The explicit type pair
                // is what links them, so the names do not have to match.
                x.CreateMap<Models.System.PromotionItemPrize, PromotionItemPrizesDTO>();
                x.CreateMap<PromotionItemPrizesDTO, Models.System.PromotionItemPrize>();

                x.CreateMap<Models.System.PromotionItemMedia, PromotionItemMediaDTO>();
                x.CreateMap<PromotionItemMediaDTO, Models.System.PromotionItemMedia>();

                x.CreateMap<Models.System.PromotionItemDetail, PromotionItemDetailDTO>();
                x.CreateMap<PromotionItemDetailDTO, Models.System.PromotionItemDetail>();

                x.CreateMap<Models.System.PromotionItemParticipant, PromotionItemParticipantDTO>();
                x.CreateMap<PromotionItemParticipantDTO, Models.System.PromotionItemParticipant>();

                x.CreateMap<Models.System.PromotionItemSpecialFilter, PromotionItemSpecialFilterDTO>();
                x.CreateMap<PromotionItemSpecialFilterDTO, Models.System.PromotionItemSpecialFilter>();

                x.CreateMap<Models.System.PromotionItemPeriod, PromotionItemPeriodDTO>();
                x.CreateMap<PromotionItemPeriodDTO, Models.System.PromotionItemPeriod>();

                // The criteria types come as header and detail pairs (points, visits, purchase,
                // free), and each type is registered separately.
                x.CreateMap<Models.System.PointsCriteriaHeader, PointsCriteriaHeaderDTO>();
                x.CreateMap<PointsCriteriaHeaderDTO, Models.System.PointsCriteriaHeader>();

                x.CreateMap<Models.System.PointsCriteriaDetail, PointsCriteriaDetailDTO>();
                x.CreateMap<PointsCriteriaDetailDTO, Models.System.PointsCriteriaDetail>();

                x.CreateMap<Models.System.VisitsCriteriaHeader, VisitsCriteriaHeaderDTO>();
                x.CreateMap<VisitsCriteriaHeaderDTO, Models.System.VisitsCriteriaHeader>();

                x.CreateMap<Models.System.VisitsCriteriaDetail, VisitsCriteriaDetailDTO>();
                x.CreateMap<VisitsCriteriaDetailDTO, Models.System.VisitsCriteriaDetail>();

                x.CreateMap<Models.System.PurchaseCriteriaHeader, PurchaseCriteriaHeaderDTO>();
                x.CreateMap<PurchaseCriteriaHeaderDTO, Models.System.PurchaseCriteriaHeader>();

                x.CreateMap<Models.System.PurchaseCriteriaDetail, PurchaseCriteriaDetailDTO>();
                x.CreateMap<PurchaseCriteriaDetailDTO, Models.System.PurchaseCriteriaDetail>();

                x.CreateMap<Models.System.FreeCriteriaHeader, FreeCriteriaHeaderDTO>();
                x.CreateMap<FreeCriteriaHeaderDTO, Models.System.FreeCriteriaHeader>();

                x.CreateMap<Models.System.FreeCriteriaDetail, FreeCriteriaDetailDTO>();
                x.CreateMap<FreeCriteriaDetailDTO, Models.System.FreeCriteriaDetail>();

                x.CreateMap<Models.System.StageGame, StageGameDTO>();
                x.CreateMap<StageGameDTO, Models.System.StageGame>();

                x.CreateMap<Models.System.StageGamePeriod, StageGamePeriodDTO>();
                x.CreateMap<StageGamePeriodDTO, Models.System.StageGamePeriod>();

                x.CreateMap<Models.System.StageGamePrize, StageGamePrizeDTO>();
                x.CreateMap<StageGamePrizeDTO, Models.System.StageGamePrize>();

                x.CreateMap<Models.System.KioskMoreItem, KioskMoreItemDTO>();
                x.CreateMap<KioskMoreItemDTO, Models.System.KioskMoreItem>();

                x.CreateMap<Models.System.PromotionItemArea, PromotionItemAreaDTO>();
                x.CreateMap<PromotionItemAreaDTO, Models.System.PromotionItemArea>();

                x.CreateMap<Models.System.VoucherConfig, VoucherConfigDTO>();
                x.CreateMap<VoucherConfigDTO, Models.System.VoucherConfig>();

                x.CreateMap<Models.System.VoucherTicket, VoucherTicketDTO>();
                x.CreateMap<VoucherTicketDTO, Models.System.VoucherTicket>();

                x.CreateMap<Models.System.ElectronicDrawConfig, ElectronicDrawConfigDTO>();
                x.CreateMap<ElectronicDrawConfigDTO, Models.System.ElectronicDrawConfig>();

                x.CreateMap<Models.System.ElectronicDrawGroup, ElectronicDrawGroupDTO>();
                x.CreateMap<ElectronicDrawGroupDTO, Models.System.ElectronicDrawGroup>();

                x.CreateMap<Models.System.ElectronicDrawPrize, ElectronicDrawPrizeDTO>();
                x.CreateMap<ElectronicDrawPrizeDTO, Models.System.ElectronicDrawPrize>();

                x.CreateMap<Models.System.ManualDrawConfig, ManualDrawConfigDTO>();
                x.CreateMap<ManualDrawConfigDTO, Models.System.ManualDrawConfig>();

                x.CreateMap<Models.System.ManualDrawGroup, ManualDrawGroupDTO>();
                x.CreateMap<ManualDrawGroupDTO, Models.System.ManualDrawGroup>();

                x.CreateMap<Models.System.ManualDrawPrize, ManualDrawPrizeDTO>();
                x.CreateMap<ManualDrawPrizeDTO, Models.System.ManualDrawPrize>();

                x.CreateMap<Models.System.DiceAPrizeConfig, DiceAPrizeConfigDTO>();
                x.CreateMap<DiceAPrizeConfigDTO, Models.System.DiceAPrizeConfig>();

                x.CreateMap<Models.System.DiceAPrizePrize, DiceAPrizePrizeDTO>();
                x.CreateMap<DiceAPrizePrizeDTO, Models.System.DiceAPrizePrize>();

                x.CreateMap<Models.System.DragonPickConfig, DragonPickConfigDTO>();
                x.CreateMap<DragonPickConfigDTO, Models.System.DragonPickConfig>();

                x.CreateMap<Models.System.DragonPickPrize, DragonPickPrizeDTO>();
                x.CreateMap<DragonPickPrizeDTO, Models.System.DragonPickPrize>();

                x.CreateMap<Models.System.IncentivisorConfig, IncentivisorConfigDTO>();
                x.CreateMap<IncentivisorConfigDTO, Models.System.IncentivisorConfig>();

                // PrizeDetails is ignored on the DTO side, so when an IncentivisorPrize is mapped
                // to an IncentivisorPrizeDTO that member is not filled from the entity.
                x.CreateMap<Models.System.IncentivisorPrize, IncentivisorPrizeDTO>().ForMember(d => d.PrizeDetails, o => o.Ignore());
                x.CreateMap<IncentivisorPrizeDTO, Models.System.IncentivisorPrize>();

                x.CreateMap<Models.System.IncentivisorTicket, IncentivisorTicketDTO>();
                x.CreateMap<IncentivisorTicketDTO, Models.System.IncentivisorTicket>();

                x.CreateMap<Models.System.PickABoxConfig, PickABoxConfigDTO>();
                x.CreateMap<PickABoxConfigDTO, Models.System.PickABoxConfig>();

                x.CreateMap<Models.System.PickABoxPrize, PickABoxPrizeDTO>();
                x.CreateMap<PickABoxPrizeDTO, Models.System.PickABoxPrize>();

                x.CreateMap<Models.System.PickABoxTicket, PickABoxTicketDTO>();
                x.CreateMap<PickABoxTicketDTO, Models.System.PickABoxTicket>();

                x.CreateMap<Models.System.Playlist, PlaylistDTO>();
                x.CreateMap<PlaylistDTO, Models.System.Playlist>();

                x.CreateMap<Models.System.PlayListItem, PlaylistItemDTO>();
                x.CreateMap<PlaylistItemDTO, Models.System.PlayListItem>();

                x.CreateMap<Models.System.KioskAssignedPlaylist, KioskAssignedPlaylistDTO>();
                x.CreateMap<KioskAssignedPlaylistDTO, Models.System.KioskAssignedPlaylist>();

                // The DTO type is referenced by its exact declared spelling. Renaming it requires
                // changing both lines of this pair.
                x.CreateMap<Models.System.KioskGroupAssignedPlaylist, KIoskGroupAssingedPlaylistDTO>();
                x.CreateMap<KIoskGroupAssingedPlaylistDTO, Models.System.KioskGroupAssignedPlaylist>();

                x.CreateMap<Models.System.KioskGroup, KioskGroupDTO>();
                x.CreateMap<KioskGroupDTO, Models.System.KioskGroup>();

                x.CreateMap<Models.System.KioskGroupLink, KioskGroupLinkDTO>();
                x.CreateMap<KioskGroupLinkDTO, Models.System.KioskGroupLink>();

                x.CreateMap<Models.System.KioskGroupSettings, KioskGroupSettingsDTO>();
                x.CreateMap<KioskGroupSettingsDTO, Models.System.KioskGroupSettings>();

                x.CreateMap<Models.System.PointsBonusCriteriaHeader, PointsBonusCriteriaHeaderDTO>();
                x.CreateMap<PointsBonusCriteriaHeaderDTO, Models.System.PointsBonusCriteriaHeader>();

                x.CreateMap<Models.System.PointsBonusCriteriaDetail, PointsBonusCriteriaDetailDTO>();
                x.CreateMap<PointsBonusCriteriaDetailDTO, Models.System.PointsBonusCriteriaDetail>();

                x.CreateMap<Models.System.ScheduledBonusCriteriaHeader, ScheduledBonusCriteriaHeaderDTO>();
                x.CreateMap<ScheduledBonusCriteriaHeaderDTO, Models.System.ScheduledBonusCriteriaHeader>();

                x.CreateMap<Models.System.ScheduledBonusCriteriaDetail, ScheduledBonusCriteriaDetailDTO>();
                x.CreateMap<ScheduledBonusCriteriaDetailDTO, Models.System.ScheduledBonusCriteriaDetail>();

                x.CreateMap<Models.System.ContributingBonusCriteriaHeader, ContributingBonusCriteriaHeaderDTO>();
                x.CreateMap<ContributingBonusCriteriaHeaderDTO, Models.System.ContributingBonusCriteriaHeader>();

                x.CreateMap<Models.System.EntryInjection, EntryInjectionDTO>();
                x.CreateMap<EntryInjectionDTO, Models.System.EntryInjection>();

                // Only one direction is registered, so mapping a LicenseOptionsDisplay back to
                // LicenseOptions is not configured. Every LicenseOptionsDisplay member must still
                // match a LicenseOptions member by name, or be ignored, for validation to pass.
                x.CreateMap<LicenseOptions, LicenseOptionsDisplay>();
            });
        }

        /// <summary>
        /// Returns true only when the current static configuration passes AutoMapper's own
        /// validation. It does not check whether Initialise was the code that set that
        /// configuration.
        /// </summary>
        public static Boolean IsInitialised()
        {
            // Set on both paths below, so the method always returns a definite value and never
            // throws.
            bool isValid;
            try
            {
                // Both reading Mapper.Configuration and validating it happen inside the try. A
                // missing static configuration and an unmapped destination member therefore both
                // end in the catch. For example, adding a DTO property that has no same-named
                // entity property and no Ignore makes this throw.
                Mapper.Configuration.AssertConfigurationIsValid();
                isValid = true;
            }
            catch (Exception)
            {
                // Every exception type is caught and its message is dropped, including the list of
                // unmapped members. To find which map fails, call AssertConfigurationIsValid
                // directly.
                isValid = false;
            }

            return isValid;
        }
    }
}
