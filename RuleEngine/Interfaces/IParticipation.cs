/*
 * Declares participation checks for a guest on a promotion item: an overall decision, the group
 * applied, group membership, and special filters for birthday, age, gender, anniversary and
 * signup.
 */
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO.Provider;
using System.Data.SqlClient;

namespace RuleEngine.Interfaces
{
    /// <summary>
    /// Each special filter comes as a pair. The Does...Apply check takes only the promotion item,
    /// while the Determine... call also takes the guest and a DataService.
    /// </summary>
    public interface IParticipation
    {
        // Global Participation Determination
        bool DetermineParticipation(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);

        // Members / Group Tier

        Group GetGroupApplied(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);

        // Helper
        bool FormsPartOfGroup(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);

        #region Special Filter Participation 

        // Filter Applied
        bool ApplySpecialFilterParticipation(DataService db, PromotionItem promotionItem, GuestInfo guestInfo);

        // Birthday Special Filter
        bool DoesBirthdaySpecialFilterApply(PromotionItem promotionItem);
        /// <summary>
        /// Unlike DoesBirthdaySpecialFilterApply, this takes the guest, so the guest-specific
        /// birthday result comes from here.
        /// </summary>
        bool DetermineBirthdaySpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo);

        // Age Special Filter
        bool DoesAgeSpecialFilterApply(PromotionItem promotionItem);
        bool DetermineAgeSpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo);

        // Gender Special Filter
        bool DoesGenderSpecialFilterApply(PromotionItem promotionItem);
        bool DetermineGenderSpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo);

        // Aniversary Special Filter
        bool DoesAniversarySpecialFilterApply(PromotionItem promotionItem);
        bool DetermineAniversarySpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo);

        // Signup Special Filter
        bool DoesSignupSpecialFilterApply(PromotionItem promotionItem);
        bool DetermineSignupSpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo);

        #endregion
    }
}
