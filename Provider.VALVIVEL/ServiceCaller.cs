/*
 * Wraps a remote player-information HTTP service whose base address is given once to the
 * constructor and kept in m_address. Each call builds a URL from that base, a fixed path and a
 * query string, passing string values through EncodeQueryValue. It sends the request on a new
 * HttpClient that asks for JSON and throws if the status is not a success code. It then turns the
 * body into a DTO with Json.NET. Some calls use GET; others use POST, with either an empty body or
 * a JSON-serialized request object. The base address is the only shared state, so the calls need
 * no particular order.
 */
using Models.System.DTO.Provider;
using Models.System.Enumerations.Payments;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Provider.VALVIVEL
{
    /// <summary>
    /// Client for the player-information service. It keeps no connection or client between calls,
    /// so one instance can serve many calls as long as the base address stays valid.
    /// </summary>
    public class ServiceCaller : IDisposable
    {
        #region Attributes

        /// <summary>
        /// Base address that every path below is appended to. Each path begins with "/", so a base
        /// that already ends in a slash would produce a doubled slash in the URL.
        /// </summary>
        private string m_address = "";

        #endregion

        #region Constructors

        public ServiceCaller(string strAddress) : base()
        {
            // The address is stored as given, with no check or trimming, so a null or malformed
            // base only surfaces when a call builds its URL.
            m_address = strAddress;
        }

        #endregion
        
        #region Public methods

        /// <summary>
        /// Does nothing because the instance holds no disposable resources: each method creates its
        /// own HttpClient and disposes it in a using block.
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Posts an empty JSON body to the account redemption path, with the PIN, terminal, account
        /// number, revenue centre and points amount in the query string. The result is the
        /// service's generic Base response.
        /// </summary>
        public async Task<Models.System.DTO.Provider.Base> DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            try
            {
                // String values are escaped and integers are inserted as-is. A PIN of "12 3"
                // becomes "12%203", and a null revenue centre becomes "strRevenueCentreID=" with
                // no value.
                string address = m_address + string.Format("/PlayerInfo/DoPointsRedemptionByAccount?strPin={0}&iTerminalID={1}&strCardNumber={2}&strRevenueCentreID={3}&pointsAmount={4}", EncodeQueryValue(strPin), iTerminalID, EncodeQueryValue(strAccountNumber), EncodeQueryValue(strRevenueCentreID), pointsAmount);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // ConfigureAwait(false) stops the code after this await from resuming on the
                    // caller's captured synchronization context.
                    HttpResponseMessage responseMessage = await client.PostAsync(address, new StringContent(string.Empty, Encoding.UTF8, "application/json")).ConfigureAwait(false);

                    // Any non-success status, for example 404 or 500, throws HttpRequestException
                    // here, before the body is read.
                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    // A body holding only the JSON null gives a null result instead of an
                    // exception, so callers should check for null.
                    return JsonConvert.DeserializeObject<Models.System.DTO.Provider.Base>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Works like the account redemption but calls the card path, and also sends the entry
        /// count and an escaped comment in the query string.
        /// </summary>
        public async Task<Models.System.DTO.Provider.Base> DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            try
            {
                string address = m_address + string.Format("/PlayerInfo/DoPointsRedemptionByCard?strPin={0}&iTerminalID={1}&strCardNumber={2}&strRevenueCentreID={3}&pointsAmount={4}&numberOfEntries={5}&strComments={6}", EncodeQueryValue(strPin), iTerminalID, EncodeQueryValue(strCardNumber), EncodeQueryValue(strRevenueCentreID), pointsAmount, numberOfEntries, EncodeQueryValue(strComments) );

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.PostAsync(address, new StringContent(string.Empty, Encoding.UTF8, "application/json")).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<Models.System.DTO.Provider.Base>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads balances for an account number with a GET request. The flag asks the service to
        /// include guest details as well.
        /// </summary>
        public async Task<GuestBalanceDTO> GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            try
            {
                // A bool is formatted by its ToString, so the query reads "bIncludeGuestInfo=True"
                // or "bIncludeGuestInfo=False".
                string address = m_address + string.Format("/PlayerInfo/GetPlayerBalancesByAccount?strAccountNumber={0}&bIncludeGuestInfo={1}", EncodeQueryValue(strAccountNumber), includeGuestInfo);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestBalanceDTO>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The card-number counterpart of the balance lookup. It builds the same kind of query,
        /// against the card path and the strCardNumber parameter.
        /// </summary>
        public async Task<GuestBalanceDTO> GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
            try
            {
                string address = m_address + string.Format("/PlayerInfo/GetPlayerBalancesByCard?strCardNumber={0}&bIncludeGuestInfo={1}", EncodeQueryValue(strCardNumber), includeGuestInfo);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestBalanceDTO>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fetches guest details by account number. The URL is built by concatenation because it
        /// has only one parameter, which is still escaped.
        /// </summary>
        public async Task<GuestInfo> GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            try
            {
                string address = m_address + "/PlayerInfo/GetPlayerInfoByAccount?strAccountNumber=" + EncodeQueryValue(strAccountNumber);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestInfo>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fetches guest details by card number. Apart from the path and parameter name, it is
        /// identical to the account lookup.
        /// </summary>
        public async Task<GuestInfo> GetGuestInfoByCardNumber(string strCardNumber)
        {
            try
            {
                string address = m_address + "/PlayerInfo/GetPlayerInfoByCard?strCardNumber=" + EncodeQueryValue(strCardNumber);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestInfo>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the query-string calls, this one sends all its criteria as the JSON body of a
        /// POST, serialized with Json.NET's default settings.
        /// </summary>
        public async Task<GuestPoints> GetGuestPlayByAccountNumber(PlayRequestDTO request)
        {
            try
            {
                string address = m_address + string.Format("/PlayerInfo/GetPlayerPlayByAccount");

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // The request object is serialized as it stands. A null request becomes the
                    // JSON text "null", which is what the service then receives.
                    HttpResponseMessage responseMessage = await client.PostAsync(address, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestPoints>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Card-number version of the play query. It posts the same PlayRequestDTO body to the card
        /// path and deserializes GuestPoints.
        /// </summary>
        public async Task<GuestPoints> GetGuestPlayByCardNumber(PlayRequestDTO request)
        {
            try
            {
                string address = m_address + string.Format("/PlayerInfo/GetPlayerPlayByCard");

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage responseMessage = await client.PostAsync(address, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestPoints>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Posts the visit criteria as JSON to the account visits path and returns the parsed
        /// GuestVisits.
        /// </summary>
        public async Task<GuestVisits> GetGuestVisitsByAccount(VisitRequestDTO request)
        {
            try
            {
                string address = m_address + string.Format("/PlayerInfo/GetPlayerVisitsByAccount");

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage responseMessage = await client.PostAsync(address, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<GuestVisits>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Makes no network call. It always returns a success result holding one fixed outlet. With
        /// no await inside, the returned task is already complete.
        /// </summary>
        public async Task<RevenueCentersDTO> GetRevenueCenters()
        {
            return new RevenueCentersDTO
            {
                Success = true,
                Outlets = new List<RevenueCenterOutletDTO>() { new RevenueCenterOutletDTO() { CMP_RevenueCentre = "INCENTI5", OutletName = "GENERAL" } }
            };
        }

        /// <summary>
        /// Reads the special dates for an account through a GET request that carries only the
        /// escaped account number.
        /// </summary>
        public async Task<SpecialDatesDTO> GetSpecialDates(string strAccountNumber)
        {
            try
            {
                string address = m_address + "/PlayerInfo/GetPlayerSpecialDates?strAccountNumber=" + EncodeQueryValue(strAccountNumber);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<SpecialDatesDTO>(respString);

                }

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a payment through a GET request with every value in the query string, and returns
        /// the service's generic Base response.
        /// </summary>
        public async Task<Models.System.DTO.Provider.Base> ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            try
            {
                // The enums are written by their names, not their numbers, because string.Format
                // calls ToString on them. The double is formatted with the invariant culture, so
                // 12.5 goes out as "12.5" whatever the machine's culture.
                string address = m_address + string.Format(CultureInfo.InvariantCulture, "/PlayerInfo/ProcessPayment?paymentTxID={0}&paymentDistributionType={1}&paymentType={2}&strPin={3}&iTerminalID={4}&strIdentifier={5}&amount={6}&strComments={7}", paymentTxID, paymentDistributionType, paymentType, EncodeQueryValue(strPin), iTerminalID, EncodeQueryValue(strIdentifier), amount, EncodeQueryValue(strComments));

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The payment goes out as a GET, so nothing but the URL carries its data, and
                    // the comment text lengthens that URL.
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    responseMessage.EnsureSuccessStatusCode();
                    string respString = await responseMessage.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<Models.System.DTO.Provider.Base>(respString);

                }

            }
            catch(Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Returns true only when the test path answers with a success status. Any failure is
        /// thrown, never returned as false, so callers must catch it.
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                string address = m_address + "/TestConnection";

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpResponseMessage responseMessage = await client.GetAsync(address).ConfigureAwait(false);

                    // The response body is never read here. Only the status code decides the
                    // outcome.
                    responseMessage.EnsureSuccessStatusCode();

                    return true;

                }

            }
            catch(Exception ex)
            {

                // Every method ends with this same rethrow, so network errors, status failures and
                // JSON parsing errors all reach the caller.
                throw ex;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shared by every call that puts strings in a query. It maps null to an empty value and
        /// percent-escapes everything outside the unreserved characters, so "a&amp;b=c" goes out as
        /// "a%26b%3Dc". This stops a value from adding or splitting parameters.
        /// </summary>
        private static string EncodeQueryValue(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        #endregion

    }
}
