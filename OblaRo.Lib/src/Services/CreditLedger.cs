/*
 * Reads, adds and deducts a licence's credit balance through an HTTP credits API. Each public
 * method first builds a key from the licence parameters with TryGetLicenseKey and throws
 * UnauthorizedAccessException if that fails. It then sends a request whose Authorization header
 * carries a token signed by GenerateAuthToken. AddCredits and DeductCredits post a JSON body and
 * then call GetCreditBalance, so they return the balance read back after the change.
 */
using OblaRo.Licensing;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, new Type[] { typeof(ICreditLedger) })]
    public class CreditLedger : ICreditLedger
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly string _hmacSecret;

        // The lazy context is resolved right here, so the URL is fixed for this instance's
        // lifetime.
        public CreditLedger(Lazy<IOblaRoContext> oblaRoContext)
        {
            _http = new HttpClient();
            // The credits API's address comes from the licence settings.
            _baseUrl = oblaRoContext.Value.AppSettings.Licensing.CreditsApiUrl;
            // Every token this instance sends is signed with this string through ComputeHmac.
            _hmacSecret = "YOUR_HMAC_SECRET";
        }

        public async Task<decimal> GetCreditBalance(LicenseActivationParameters param)
        {
            if (!TryGetLicenseKey(param, out var keyValue))
            {
                throw new UnauthorizedAccessException();
            }

            // The key holds password text, so it is escaped: "42-a/b" becomes "42-a%2Fb".
            var requestUrl = $"{_baseUrl}/api/credits/{Uri.EscapeDataString(keyValue)}";

            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            // A balance read moves no credits, so the token signs an amount of zero.
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "HMACv2",
                    GenerateAuthToken(keyValue, decimal.Zero));
            var response = await _http.SendAsync(request);
            // A non-success status throws here, before the body is parsed.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // The body must be a bare number in the current culture's format, or this throws
            // FormatException.
            return decimal.Parse(content);
        }

        public async Task<decimal> AddCredits(LicenseActivationParameters param, decimal amount)
        {
            if (!TryGetLicenseKey(param, out var keyValue))
            {
                throw new UnauthorizedAccessException();
            }

            // The amount is sent as given, with no sign or range check.
            var json = JsonSerializer.Serialize(new { Amount = amount, Reason = "Manual Add" });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + $"/api/credits/{Uri.EscapeDataString(keyValue)}/add")
            {
                Content = content
            };
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "HMACv2",
                    GenerateAuthToken(keyValue, amount));
            var add = await _http.SendAsync(request);
            add.EnsureSuccessStatusCode();

            // A second request returns the balance after the add, not a value taken from the add
            // response.
            return await GetCreditBalance(param);
        }

        public async Task<decimal> DeductCredits(LicenseActivationParameters param, decimal amount)
        {
            if (!TryGetLicenseKey(param, out var keyValue))
            {
                throw new UnauthorizedAccessException();
            }

            var json = JsonSerializer.Serialize(new { Amount = amount, Reason = "Manual Deduct" });

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + $"/api/credits/{Uri.EscapeDataString(keyValue)}/deduct")
            {
                Content = content
            };
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "HMACv2",
                    GenerateAuthToken(keyValue, amount));
            var deduct = await _http.SendAsync(request);
            deduct.EnsureSuccessStatusCode();

            // As in AddCredits, the result is a fresh balance read.
            return await GetCreditBalance(param);
        }

        private static bool TryGetLicenseKey(
        LicenseActivationParameters param,
        out string key)
        {
            key = string.Empty;

            // Zero, null and non-numeric keys fail. The parsed number is written back, so "007"
            // becomes "7".
            if (!int.TryParse(param.LicenseKey, out var userId) || userId == 0)
                return false;

            var password = param.Password;
            // Null, empty or whitespace-only passwords are rejected.
            if (string.IsNullOrWhiteSpace(password))
                return false;

            // For example, LicenseKey "42" and Password "pw" give "42-pw".
            key = $"{userId}-{password}";
            return true;
        }

        private string GenerateAuthToken(
            string licenseKey,
            decimal amount)
        {
            var payloadObj = new
            {
                LicenseKey = licenseKey,
                Amount = amount,
                Timestamp = DateTime.UtcNow.ToString("o")
            };

            string payloadJson = JsonSerializer.Serialize(payloadObj);
            string payload = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(payloadJson));

            // The signature covers the Base64 text, not the raw JSON.
            string sig = ComputeHmac(_hmacSecret, payload);

            // Base64 never contains '.', so the first dot cleanly separates payload from
            // signature.
            return $"{payload}.{sig}";
        }

        private static string ComputeHmac(string key, string message)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var msgBytes = Encoding.UTF8.GetBytes(message);
            using var hmac = new HMACSHA256(keyBytes);
            var hash = hmac.ComputeHash(msgBytes);
            // BitConverter yields "AB-CD-…". Removing dashes and lowering the case gives 64 hex
            // characters for the 32-byte hash.
            return BitConverter.ToString(hash)
                .Replace("-", "")
                .ToLowerInvariant();
        }
    }
}
