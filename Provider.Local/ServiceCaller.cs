/*
 * Wraps an HTTP JSON service at a base address given to the constructor. It exposes guest balance,
 * info, play, visit and special-date lookups, plus points redemption and payment calls, as async
 * methods. Each method builds a URL by appending a fixed route to the base address and creates and
 * disposes its own HttpClient that asks for JSON. It sends a GET or POST, throws on a non-success
 * status and, except for the connection test, deserializes the body with Newtonsoft.Json into the
 * return type. The base address is the only shared state and is set once in the constructor, so
 * calls need no particular order.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using Models.System.Enumerations.Payments;
using Newtonsoft.Json;


namespace Provider.Local
{
    public class ServiceCaller : IDisposable
    {
        /// <summary>
        /// Base address prefixed to every route by plain string concatenation, so it should carry
        /// no trailing slash: a base ending in "/api" plus "/TestConnection" gives
        /// "/api/TestConnection", while a base ending in "/api/" gives a doubled slash.
        /// </summary>
        string m_address = "";
        /// <summary>
        /// Stores the address unchanged with no validation, so a malformed or null address only
        /// surfaces as an exception from the first request.
        /// </summary>
        public ServiceCaller(string strAddress)
        {
            m_address = strAddress;
        }

        /// <summary>
        /// Has nothing to release because each call creates and disposes its own HttpClient.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Percent-escapes a value for a query string so characters such as &amp; or = cannot split
        /// parameters; for example "A&amp;B 1" becomes "A%26B%201". Null becomes an empty string,
        /// so the parameter is still sent but with no value.
        /// </summary>
        private static string Encode(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// GETs the balances for one account; the bool is appended in its default string form, so
        /// the query ends in "&amp;bIncludeGuestInfo=True" or "&amp;bIncludeGuestInfo=False".
        /// </summary>
        public async Task<GuestBalanceDTO> GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            // Any failure while sending, checking status or deserializing is caught and thrown
            // again as the same exception object, so callers see the types raised by the calls
            // inside.
            try
            {
                string request = m_address + @"/PlayerInfo/GetPlayerBalancesByAccount?strAccountNumber=" + Encode(strAccountNumber) + "&bIncludeGuestInfo=" + includeGuestInfo;

                using (var client = new HttpClient())
                {
                    // Clearing before adding leaves application/json as the only Accept value on
                    // this fresh client.
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // ConfigureAwait(false) lets the continuation run without returning to the
                    // caller's captured context.
                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    // Throws HttpRequestException for any non-2xx status, so an error body is
                    // never deserialized as a balance.
                    response.EnsureSuccessStatusCode();
                    string strResponse = await response.Content.ReadAsStringAsync();
                    // A JSON null body yields a null result rather than an exception.
                    return JsonConvert.DeserializeObject<GuestBalanceDTO>(strResponse);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same GET pattern as the balance lookup, keyed by account number, returning guest
        /// details.
        /// </summary>
        public async Task<GuestInfo> GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            try
            {
                string request = m_address + @"/PlayerInfo/GetPlayerInfoByAccount?strAccountNumber=" + Encode(strAccountNumber);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<GuestInfo>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Looks up guest details by card number through a separate route, otherwise matching the
        /// account lookup.
        /// </summary>
        public async Task<GuestInfo> GetGuestInfoByCardNumber(string strCardNumber)
        {
            try
            {
                string request = m_address + @"/PlayerInfo/GetPlayerInfoByCard?strCardNumber=" + Encode(strCardNumber);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    string strResult = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<GuestInfo>(strResult);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Sends the whole request object as the JSON body of a POST rather than as query
        /// parameters, then reads the points result.
        /// </summary>
        public async Task<GuestPoints> GetGuestPlayByAccountNumber(PlayRequestDTO request)
        {
            try
            {
                string requestUri = m_address + @"/PlayerInfo/GetPlayerPlayByAccount";

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));


                    // SerializeObject writes the object's public properties, and StringContent
                    // marks the body as application/json encoded in UTF-8.
                    HttpResponseMessage response = await client.PostAsync(requestUri,new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<GuestPoints>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Identical to the account variant apart from the route, so the request object supplies
        /// whatever identifies the guest.
        /// </summary>
        public async Task<GuestPoints> GetGuestPlayByCardNumber(PlayRequestDTO request)
        {
            try
            {
                string requestUri = m_address + @"/PlayerInfo/GetPlayerPlayByCard";

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.PostAsync(requestUri, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<GuestPoints>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Gets a players visit history by account or Guest Id
        /// </summary>
        public async Task<GuestVisits> GetGuestVisitsByAccount(VisitRequestDTO request)
        {
            // Posts the visit request as JSON and maps the body to GuestVisits; errors take the
            // same catch-and-rethrow path as the other calls.
            try
            {
                string requestUri = m_address + @"/PlayerInfo/GetPlayerVisitsByAccount";

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.PostAsync(requestUri, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<GuestVisits>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// GET keyed by account number; a null account number is sent as an empty value by Encode.
        /// </summary>
        public async Task<SpecialDatesDTO> GetSpecialDates(string strAccountNumber)
        {
            try
            {
                string request = m_address + @"/PlayerInfo/GetPlayerSpecialDates?strAccountNumber=" + Encode(strAccountNumber);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<SpecialDatesDTO>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Resolves to true only when the service answers the /TestConnection route with a success
        /// status. Any failure throws instead of returning false, so callers must catch the
        /// exception to detect an unreachable service.
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                string request = m_address + @"/TestConnection";

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    // The response body is never read; only the status code decides the outcome.
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Sends the redemption as a POST whose parameters travel in the query string rather than
        /// the body.
        /// </summary>
        public async Task<Models.System.DTO.Provider.Base> DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            try
            {
                string request = m_address + @"/PlayerInfo/DoPointsRedemptionByAccount?strPin=" + Encode(strPin) + "&iTerminalID=" + iTerminalID + "&strCardNumber=" + Encode(strAccountNumber) +
                    "&strRevenueCentreID=" + Encode(strRevenueCentreID) + "&pointsAmount=" + pointsAmount;

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // The body is an empty JSON-typed string because the request data is already
                    // in the URL.
                    HttpResponseMessage response = await client.PostAsync(request, new StringContent(string.Empty, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<Models.System.DTO.Provider.Base>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Performs a redemption by card with a GET whose query carries the pin, terminal, card,
        /// revenue centre, points, entry count and comments.
        /// </summary>
        public async Task<Models.System.DTO.Provider.Base> DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            try
            {
                // Integers are appended with their default string form, so 500 points and 2
                // entries give "&pointsAmount=500&numberOfEntries=2"; text values go through
                // Encode.
                string request = m_address + @"/PlayerInfo/DoPointsRedemptionByCard?strPin=" + Encode(strPin) + "&iTerminalID=" + iTerminalID + "&strCardNumber=" + Encode(strCardNumber) +
                    "&strRevenueCentreID=" + Encode(strRevenueCentreID) + "&pointsAmount=" + pointsAmount + "&numberOfEntries=" + numberOfEntries + "&strComments=" + Encode(strComments);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<Models.System.DTO.Provider.Base>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a payment as a GET whose query string carries every argument, and returns the
        /// service's Base result.
        /// </summary>
        public async Task<Base> ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            try
            {
                // Enum arguments are appended through ToString, which gives the member name, or
                // the number for an undefined value. The amount uses the invariant culture, so
                // 12.5 is sent as "12.5" even where the current culture writes "12,5".
                string request = m_address + @"/PlayerInfo/ProcessPayment?paymentTxID=" + paymentTxID + "&paymentDistributionType=" + paymentDistributionType + "&paymentType=" + paymentType + 
                                    "&strPin=" + Encode(strPin) +  "&iTerminalID=" + iTerminalID + "&strIdentifier=" + Encode(strIdentifier) +
                    "&amount=" + amount.ToString(CultureInfo.InvariantCulture) + "&strComments=" + Encode(strComments);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response = await client.GetAsync(request).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    return JsonConvert.DeserializeObject<Models.System.DTO.Provider.Base>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
