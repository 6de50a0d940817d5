using CachingLayer.ConfigSection;
using System;
using System.Threading.Tasks;

namespace CachingLayer.Interfaces
{
    /// <summary>
    /// Interface to the caching provider
    /// </summary>
    public interface IProviderCache
    {
        /// <summary>
        /// Cache configuration data
        /// </summary>
        CachingConfigurationInstanceCollection CacheConfigInstances { get; set; }

        /// <summary>
        /// Instance of the cache object
        /// </summary>
        ICacheLayer CacheInstance { get; set; }

        //----------------------------------------------------------------------------------//
        // Checker methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Check if the cache is connected
        /// </summary>
        Task<Boolean> IsConnected();

        //----------------------------------------------------------------------------------//
        // PointsBalance caching methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously cache the points balance data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="data">PointsBalanceData</param>
        /// <returns>Task</returns>
        Task CachePointsBalanceAsync<T>(string accountNumber, T data);

        /// <summary>
        /// Synchronously cache the points balance data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="data">PointsBalanceData</param>
        /// <returns>void</returns>
        void CachePointsBalance<T>(string accountNumber, T data);

        /// <summary>
        /// Asynchronously get a cached points balance for the given dates
        /// </summary>
        /// <param name="accountNumber">The account id we want the points balance for</param>
        /// <returns>PointsBalanceData data type object</returns>
        Task<T> GetCachedPointsBalanceAsync<T>(string accountNumber);

        /// <summary>
        /// Synchronously get a cached points balance for the given dates
        /// </summary>
        /// <param name="accountNumber">The account id we want the points balance for</param>
        /// <returns>PointsBalanceData data type object</returns>
        T GetCachedPointsBalance<T>(string accountNumber);


        /// <summary>
        /// Asynchronously remove a points balance record by account umber
        /// </summary>
        /// <param name="accountNumber">The account number of the record to remove</param>
        /// <returns>Task</returns>
        Task RemovePointsBalanceAsync(string accountNumber);

        /// <summary>
        /// Synchronously remove a points balance record by account umber
        /// </summary>
        /// <param name="accountNumber">The account number of the record to remove</param>
        /// <returns>void</returns>
        void RemovePointsBalance(string accountNumber);

        //----------------------------------------------------------------------------------//
        // PointsEarned caching methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously cache the earn history data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="earnStartDate">Start date of the data dump</param>
        /// <param name="earnEndDate">End date of the data dump</param>
        /// <param name="data">PointsEarnedData</param>
        /// <returns>Task</returns>
        Task CachePointsEarnedAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data);

        /// <summary>
        /// Synchronously cache the earn history data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="earnStartDate">Start date of the data dump</param>
        /// <param name="earnEndDate">End date of the data dump</param>
        /// <param name="data">PointsEarnedData</param>
        /// <returns>void</returns>
        void CachePointsEarned<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data);

        /// <summary>
        /// Asynchronously get a cached points earned breakdown for the given dates
        /// </summary>
        /// <param name="accountNumber">The account id we want the points earned for</param>
        /// <param name="earnStartDate">The start date of the point earned</param>
        /// <param name="earnEndDate">The end date of the points earned</param>
        /// <returns>PointsEarnedData data type object</returns>
        Task<T> GetCachedPointsEarnedAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate);

        /// <summary>
        /// Synchronously get a cached points earned breakdown for the given dates
        /// </summary>
        /// <param name="accountNumber">The account id we want the points earned for</param>
        /// <param name="earnStartDate">The start date of the point earned</param>
        /// <param name="earnEndDate">The end date of the points earned</param>
        /// <returns>PointsEarnedData data type object</returns>
        T GetCachedPointsEarned<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate);
        //----------------------------------------------------------------------------------//
        // CustomerDetails caching methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously cache the customer details data dump 
        /// </summary>
        /// <param name="accountNumber">The account id we want to cache</param>
        /// <param name="data">Customer details data in form of CustomerDetails</param>
        /// <returns>Task</returns>
        Task CacheCustomerDetailsAsync<T>(string accountNumber, T data);

        /// <summary>
        ///  Synchronously cache the customer details data dump 
        /// </summary>
        /// <param name="accountNumber">The account id we want to cache</param>
        /// <param name="data">Customer details data in form of CustomerDetails</param>
        /// <returns>void</returns>
        void CacheCustomerDetails<T>(string accountNumber, T data);

        //----------------------------------------------------------------------------------//
        // Cached customer details methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously return the customer details record (CustomerDetails) for the given account id
        /// </summary>
        /// <param name="accountNumber">The account id we want the details for</param>
        /// <returns>CustomerDetails data type object</returns>
        Task<T> GetCachedCustomerDetailsAsync<T>(string accountNumber);

        /// <summary>
        /// Synchronously return the customer details record (CustomerDetails) for the given account id
        /// </summary>
        /// <param name="accountNumber">The account id we want the details for</param>
        /// <returns>CustomerDetails data type object</returns>
        T GetCachedCustomerDetails<T>(string accountNumber);

        //----------------------------------------------------------------------------------//
        // Visit caching methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously cache a visit history data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="earnStartDate">The start date of the data dump</param>
        /// <param name="earnEndDate">The end date of the data dump</param>
        /// <param name="data">VisitData</param>
        /// <returns>Task</returns>
        Task CacheVisitAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data);

        /// <summary>
        /// Synchronously cache a visit history data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="earnStartDate">The start date of the data dump</param>
        /// <param name="earnEndDate">The end date of the data dump</param>
        /// <param name="data">VisitData</param>
        /// <returns>void</returns>
        void CacheVisit<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data);




        //----------------------------------------------------------------------------------//
        // Cached visit data methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously return the cached visit breakdown in form of VisitData 
        /// </summary>
        /// <param name="accountNumber">The account id we are requesting the balance for</param>
        /// <param name="earnStartDate">The start date of the data dump</param>
        /// <param name="earnEndDate">The end date of the data dump</param>
        /// <returns>Task<T> where is is the generit class holder of your choice</returns>
        Task<T> GetCachedVisitAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate);

        /// <summary>
        /// Synchronously the cached visit breakdown in form of VisitData 
        /// </summary>
        /// <param name="accountNumber">The account id we are requesting the balance for</param>
        /// <param name="earnStartDate">The start date of the data dump</param>
        /// <param name="earnEndDate">The end date of the data dump</param>
        /// <returns>T where is is the generit class holder of your choice</returns>
        T GetCachedVisit<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate);


        //----------------------------------------------------------------------------------//
        // Special dates caching methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously cache the special dates data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="data">SpecialDatesData</param>
        /// <returns>Task</returns>
        Task CacheSpecialDatesAsync<T>(string accountNumber, T data);

        /// <summary>
        /// Synchronously cache the special dates data dump 
        /// </summary>
        /// <param name="accountNumber">The account number we are caching</param>
        /// <param name="data">SpecialDatesData</param>
        /// <returns>void</returns>
        void CacheSpecialDates<T>(string accountNumber, T data);

        /// <summary>
        /// Asynchronously get a cached specail dates for the given dates
        /// </summary>
        /// <param name="accountNumber">The account id we want the special dates for</param>
        /// <returns>SpecialDatesData data type object</returns>
        Task<T> GetCachedSpecialDatesAsync<T>(string accountNumber);

        /// <summary>
        /// Synchronously get a cached specail dates for the given dates
        /// </summary>
        /// <param name="accountNumber">The account id we want the special dates for</param>
        /// <returns>SpecialDatesData data type object</returns>
        T GetCachedSpecialDates<T>(string accountNumber);

        //----------------------------------------------------------------------------------//
        // Revenue Centers caching methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchronously cache the revenue center data dump 
        /// </summary>
        /// <param name="data">Revenue center data</param>
        /// <returns>Task</returns>
        Task CacheRevenueCentersAsync<T>(T data);

        /// <summary>
        /// Synchronously cache the revenue center data dump 
        /// </summary>
        /// <param name="data">Revenue center data</param>
        /// <returns>void</returns>
        void CacheRevenueCenters<T>(T data);

        /// <summary>
        /// Asynchronously get the cached revenue centers
        /// </summary>
        /// <returns>Revenue center data type object</returns>
        Task<T> GetCachedRevenueCentersAsync<T>();

        /// <summary>
        /// Synchronously get the cached revenue centers
        /// </summary>
        /// <returns>Revenue center data type object</returns>
        T GetCachedRevenueCenters<T>();
    }
}
