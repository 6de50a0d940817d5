/*
 * Turns each provider request into one HTTP call against the ACE player service and returns the
 * parsed JSON as a task. Guest lookups, special dates, revenue centres and payments go out as GET
 * with their arguments escaped into the query string. Play and visit requests are POSTed with JSON
 * bodies, and the two redemptions are POSTs whose data sits entirely in the query string with an
 * empty body. Every public method goes through Get or Post, and both use Send, so the Accept
 * header, the status check and the client lifetime are handled in one place.
 */
using Models.System.DTO.Provider;
using Models.System.Enumerations.Payments;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Provider.ACE
{
    /// <summary>
    /// Client for the ACE player web service. Each call builds a URL from the base address given at
    /// construction, sends one request on its own HttpClient, and deserializes the JSON body into
    /// the DTO for that call. A non-2xx answer throws HttpRequestException.
    /// </summary>
    public class ServiceCaller : IDisposable
    {
        /// <summary>
        /// Base address that every path is appended to. The paths start with a slash, so an address
        /// that already ends in one produces a double slash.
        /// </summary>
        private readonly string m_address;

        public ServiceCaller(string strAddress)
        {
            m_address = strAddress;
        }

        /// <summary>
        /// Has nothing to release, because each HttpClient lives only inside one Send call.
        /// </summary>
        public void Dispose()
        {
        }

        public async Task<bool> TestConnection()
        {
            // Send throws on any non-success status, so this method never returns false. The
            // response body is read and then ignored.
            await Send(c => c.GetAsync(m_address + "/TestConnection")).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// The bool argument is formatted as "True" or "False" in the query string.
        /// </summary>
        public Task<GuestBalanceDTO> GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber) =>
            Get<GuestBalanceDTO>("/PlayerInfo/GetPlayerBalancesByAccount?strAccountNumber=" + Encode(strAccountNumber) + "&bIncludeGuestInfo=" + includeGuestInfo);

        public Task<GuestBalanceDTO> GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber) =>
            Get<GuestBalanceDTO>("/PlayerInfo/GetPlayerBalancesByCard?strCardNumber=" + Encode(strCardNumber) + "&bIncludeGuestInfo=" + includeGuestInfo);

        public Task<GuestInfo> GetGuestInfoByAccountNumber(string strAccountNumber) =>
            Get<GuestInfo>("/PlayerInfo/GetPlayerInfoByAccount?strAccountNumber=" + Encode(strAccountNumber));

        public Task<GuestInfo> GetGuestInfoByCardNumber(string strCardNumber) =>
            Get<GuestInfo>("/PlayerInfo/GetPlayerInfoByCard?strCardNumber=" + Encode(strCardNumber));

        /// <summary>
        /// The request object becomes the JSON body, and the reply is parsed into GuestPoints.
        /// </summary>
        public Task<GuestPoints> GetGuestPlayByAccountNumber(PlayRequestDTO request) => Post<GuestPoints>("/PlayerInfo/GetPlayerPlayByAccount", request);

        public Task<GuestPoints> GetGuestPlayByCardNumber(PlayRequestDTO request) => Post<GuestPoints>("/PlayerInfo/GetPlayerPlayByCard", request);

        public Task<GuestVisits> GetGuestVisitsByAccount(VisitRequestDTO request) => Post<GuestVisits>("/PlayerInfo/GetPlayerVisitsByAccount", request);

        public Task<SpecialDatesDTO> GetSpecialDates(string strAccountNumber) =>
            Get<SpecialDatesDTO>("/PlayerInfo/GetPlayerSpecialDates?strAccountNumber=" + Encode(strAccountNumber));

        public Task<RevenueCentersDTO> GetRevenueCenters() => Get<RevenueCentersDTO>("/PlayerInfo/GetRevenueCenters");

        /// <summary>
        /// Every string argument is escaped and the integers are written as plain numbers. The body
        /// is empty, so all data travels in the URL.
        /// </summary>
        public Task<Base> DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments) =>
            Post<Base>(string.Format("/PlayerInfo/DoPointsRedemptionByCard?strPin={0}&iTerminalID={1}&strCardNumber={2}&strAccountNumber={3}&strRevenueCentreID={4}&pointsAmount={5}&numberOfEntries={6}&strComments={7}",
                Encode(strPin), iTerminalID, Encode(strCardNumber), Encode(strAccountNumber), Encode(strRevenueCentreID), pointsAmount, numberOfEntries, Encode(strComments)), null);

        public Task<Base> DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments) =>
            Post<Base>(string.Format("/PlayerInfo/DoPointsRedemptionByAccount?strPin={0}&iTerminalID={1}&strCardNumber={2}&strRevenueCentreID={3}&pointsAmount={4}&numberOfEntries={5}&strComments={6}",
                Encode(strPin), iTerminalID, Encode(strAccountNumber), Encode(strRevenueCentreID), pointsAmount, numberOfEntries, Encode(strComments)), null);

        /// <summary>
        /// Uses the invariant culture so the amount always has a dot, e.g. 12.5 stays "12.5" under
        /// a comma-decimal locale. The two enums are written through their ToString form.
        /// </summary>
        public Task<Base> ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments) =>
            Get<Base>(string.Format(CultureInfo.InvariantCulture, "/PlayerInfo/ProcessPayment?paymentTxID={0}&paymentDistributionType={1}&paymentType={2}&strPin={3}&iTerminalID={4}&strIdentifier={5}&amount={6}&strComments={7}",
                paymentTxID, paymentDistributionType, paymentType, Encode(strPin), iTerminalID, Encode(strIdentifier), amount, Encode(strComments)));

        /// <summary>
        /// Reads the whole body as text first and then deserializes it, so a body that is not valid
        /// JSON for T faults the returned task with a JsonException.
        /// </summary>
        private async Task<T> Get<T>(string path) =>
            JsonConvert.DeserializeObject<T>(await Send(c => c.GetAsync(m_address + path)).ConfigureAwait(false));

        /// <summary>
        /// A null body posts an empty JSON-typed content; otherwise the object goes as JSON.
        /// </summary>
        private async Task<T> Post<T>(string path, object body) =>
            JsonConvert.DeserializeObject<T>(await Send(c => body == null
                ? c.PostAsync(m_address + path, new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json"))
                : c.PostAsJsonAsync(m_address + path, body)).ConfigureAwait(false));

        /// <summary>
        /// Creates, uses and disposes one HttpClient per request. The body is read before the using
        /// block ends, so the returned string outlives the client.
        /// </summary>
        private static async Task<string> Send(Func<HttpClient, Task<HttpResponseMessage>> request)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpResponseMessage response = await request(client).ConfigureAwait(false);
                // Runs before the body is read, so an error page from the server never reaches the
                // deserializer.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        private static string Encode(string value)
        {
            // Null becomes an empty value rather than the text "null". For example, "a b&c" is
            // sent as "a%20b%26c", so spaces and ampersands cannot split the query.
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }
    }
}
