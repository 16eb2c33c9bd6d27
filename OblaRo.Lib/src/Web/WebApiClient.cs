/*
 * Client for a web API's wallet, entitlement, checkout and catalog endpoints, sending JSON bodies
 * over one shared HttpClient. Every public call goes through CallApi, which first opens a session
 * unless the call allows anonymous access. StartSessionAsync signs a server nonce with a
 * persistent P-256 key and exchanges the license and install identities for a bearer token, which
 * it stores as the client's default Authorization header. A 401 or 403 clears that token and
 * repeats the call once with a fresh session. GetCheckoutResult polls until the intent result is
 * ready, the timeout passes or the plan fails.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.Web.Contracts;
using OblaRo.Web.Contracts.Auth;
using OblaRo.Web.Contracts.V1;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.Web
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IWebApiClient))]
    public sealed class WebApiClient : ServiceBase, IWebApiClient
    {
        // ===== Solo-mode constants =====
        private static readonly string _soloProviderCode = "solo";

        // ===== Services =====
        private readonly HttpClient _http;
        private readonly JsonSerializerOptions _json;
        private readonly ILicenseService LicenseService;
        private readonly ISecureStorageService SecureStorage;

        // ===== DPoP =====
        private ECDsa _key;

        // ===== Session/Auth =====
        private string _accessToken;
        /// <summary>
        /// Bit flags that CallApi tests with HasFlag, so they combine; DoNotReauth is added only
        /// inside CallApi, to stop a second reauthentication.
        /// </summary>
        [Flags]
        private enum ApiCallOptions
        {
            None = 0,
            AllowAnonymous = 1 << 0,
            DoNotReauth = 1 << 1,
            Idempotent = 1 << 2
        }

        // ===== Endpoint paths =====
        private readonly string _authEndpoints = "/auth";
        /// <summary>
        /// Paths are relative, so the injected HttpClient needs a BaseAddress for SendAsync to
        /// resolve them; action suffixes are appended directly, giving for example
        /// '/v1/wallets:spend'.
        /// </summary>
        private readonly string _catalogEndpoints = "/v1/catalog";
        private readonly string _commerceEndpoints = "/v1/commerce";
        private readonly string _entitlementEndpoints = "/v1/entitlements";
        private readonly string _walletEndpoints = "/v1/wallets";

        public WebApiClient(
            HttpClient http,
            ILicenseService licenseService,
            ISecureStorageService secureStorage,
            Lazy<IOblaRoContext> oblaRoContext
        ) : base(oblaRoContext)
        {
            _http = http;
            // One options instance serves both request bodies and response parsing: names are
            // camelCase, property matching ignores case, and numbers may arrive as JSON strings.
            _json = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,

            };
            // Enums travel as lower snake_case strings, so a member named PendingReview becomes
            // pending_review; the true argument also lets integer values be read.
            _json.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, true));

            LicenseService = licenseService;
            SecureStorage = secureStorage;
        }

        /// <summary>
        /// Spend wallet balance on a fulfillment.
        /// </summary>
        public async Task<FulfillmentOutcomeDto> Spend(FulfillmentPlanDto fulfillment, CancellationToken ct = default)
        {
            // Marked Idempotent, so CallApi attaches an Idempotency-Key header to the request.
            var res = await PostApi<SpendWalletResponse>(
                _walletEndpoints + ":spend",
                new SpendWalletRequest(fulfillment),
                ApiCallOptions.Idempotent,
                ct
            );

            return res.Fulfillment;
        }
        /// <summary>
        /// Redeem an entitlement for a fulfillment.
        /// </summary>
        public async Task<FulfillmentOutcomeDto> Redeem(string entitlementPolicyId, decimal quantity, decimal value, FulfillmentPlanDto fulfillment, CancellationToken ct = default)
        {
            var res = await PostApi<SpendWalletResponse>(
                _entitlementEndpoints + ":redeem",
                new RedeemEntitlementRequest(entitlementPolicyId, quantity, value, fulfillment),
                ApiCallOptions.Idempotent,
                ct
            );

            return res.Fulfillment;
        }

        /// <summary>
        /// Create a backend product and initiate checkout.
        /// </summary>
        public async Task<IntentDto> BeginCheckout(ProductDto product, ProductPriceDto price, decimal subtotal, int quantity, FulfillmentPlanDto fulfillment, CancellationToken ct = default)
        {
            // Only the product and price ids are sent, along with the caller's quantity, subtotal
            // and fulfillment plan.
            var res = await PostApi<IntentDto>(
                _commerceEndpoints + "/intents",
                new CreateIntentRequest(product.Id, price.Id, quantity, subtotal, fulfillment),
                ApiCallOptions.Idempotent,
                ct
            );
            return res;
        }
        /// <summary>
        /// Poll for the result of a checkout session.
        /// Throws TimeoutException if complete is not in time.
        /// </summary>
        public async Task<IntentResultDto> GetCheckoutResult(
            string intentId,
            TimeSpan? timeout = null,
            CancellationToken ct = default
        )
        {
            // Prepare (fixed) wait period and timeout for polling.
            static TimeSpan? GetRetryAfter(HttpRequestException ex)
            {
                // Reads a Retry-After value in whole seconds from the exception's data; a missing
                // or non-numeric value yields null, so the fixed wait applies.
                if (ex.Data["Retry-After"] is string v &&
                    int.TryParse(v, out var s))
                    return TimeSpan.FromSeconds(s);
                return null;
            }
            // Default timing is 5 s between polls and 15 min overall unless the caller passes a
            // timeout; up to 225 ms of random jitter is added to not-found waits.
            var wait = TimeSpan.FromSeconds(5);
            var to = timeout ?? TimeSpan.FromMinutes(15);
            var sw = Stopwatch.StartNew();
            var jitter = TimeSpan.FromMilliseconds(225);
            var rnd = new Random();
            while (true)
            {
                // Check if we should timeout.
                ct.ThrowIfCancellationRequested();
                // The deadline is checked only before each request, so a request or delay already
                // under way can run past it.
                if (sw.Elapsed > to)
                    throw new TimeoutException();

                // Request result.
                try
                {
                    // Returning from inside the loop ends polling on the first successful
                    // response; each poll is a separate idempotent POST.
                    return await PostApi<IntentResultDto>(
                        _commerceEndpoints + ":getIntentResult",
                        new GetIntentResultRequest(intentId),
                        ApiCallOptions.Idempotent,
                        ct
                    );
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) // Expected error (plan not ready). Pause and retry.  
                {
                    // Example: a Retry-After of '10' gives 10 s plus jitter. Without it the delay
                    // is 5 s plus jitter in [0, 225 ms), so between 5.000 and 5.225 s; a
                    // NextDouble of 0.5 adds 112.5 ms. Task.Delay honours ct, so cancellation ends
                    // the wait early with an exception.
                    var d = GetRetryAfter(ex) ?? wait;
                    await Task.Delay(d + rnd.NextTimeSpan(TimeSpan.Zero, jitter), ct);
                    continue;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.RequestTimeout)
                {
                    // A 408 retries after the fixed 5 s, with no jitter and no Retry-After.
                    await Task.Delay(wait, ct);
                    continue;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict) // Plan failed. 
                {
                    // A 409 becomes PlanFailedException, with the default provider's license file
                    // name in its message; any other failure escapes the loop unchanged.
                    throw new PlanFailedException(string.Format(OblaRo.Properties.Resources.Licensing_PlanFailedException, LicenseService.DefaultProvider.LicenseFileName), ex); 
                }
            }
        }

        /// <summary>
        /// Retrieve entitlements for wallet.
        /// </summary>
        public async Task<EntitlementsPageDto> GetEntitlements(string walletId, CancellationToken ct = default)
        {
            return await PostApi<EntitlementsPageDto>(
                _entitlementEndpoints ?? "",
                new RetrieveEntitlementsRequest(walletId),
                ApiCallOptions.None,
                ct
            );
        }
        /// <summary>
        /// Lookup wallet id based on license.
        /// </summary>
        public async Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default)
        {
            // The wallet is looked up by the same composite license key that StartSessionAsync
            // sends; the other two request fields are left null.
            var res = await PostApi<WalletDto>(
                _walletEndpoints + ":lookup",
                new LookupWalletRequest(GetLicenseKey(act), null, null),
                ApiCallOptions.None,
                ct
            );

            return res.WalletId;
        }
        /// <summary>
        /// Gets the current balance for the given wallet
        /// </summary>
        public async Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default)
        {
            var res = await PostApi<WalletBalanceDto>(
                _walletEndpoints + ":balance",
                new RetrieveWalletBalanceRequest(walletId),
                ApiCallOptions.None,
                ct
            );

            return res.Balance;
        }
        /// <summary>
        /// Adjusts the wallet balance by the given amount (either positive or negative)
        /// </summary>
        public async Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default)
        {
            // Idempotent like the other balance-changing calls; the note sent with it is fixed,
            // and the result is the server's BalanceAfter.
            var res = await PostApi<WalletBalanceAdjustmentDto>(
                _walletEndpoints + ":adjust",
                new AdjustWalletBalanceRequest(walletId, adjustment, "Adjusted from app."),
                ApiCallOptions.Idempotent,
                ct
            );
            return res.BalanceAfter;
        }
        /// <summary>
        /// Get the list of available products.
        /// </summary>
        public Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default)
        {
            // This is the only GET; with no body, CallApi attaches no content.
            return GetApi<ProductsPageDto>(_catalogEndpoints + "/products", ApiCallOptions.None, ct);
        }

        // ===== Auth flow: Challenge/Token =====
        private async Task StartSessionAsync(CancellationToken ct = default)
        {
            // The key is fetched first, so a newly created key is already persisted before its
            // public half is sent.
            var key = GetDpopKey();

            // Without activation parameters no license key can be built, so the session fails with
            // status 0 before any request is made.
            if (!LicenseService.DefaultProvider.TryGetActivationParameters(out var act))
                throw new WebApiAuthException("No license activation available.", 0);

            var version = OblaRoContext.Version.ToString();
            var installKey = GetInstallKey(LicenseService.Status.InstallationId);
            var licenseKey = GetLicenseKey(act);

            // 1) challenge
            var ch = await PostApi<ChallengeResponse>(
                _authEndpoints + "/challenge",
                new CreateAuthChallenge(licenseKey),
                ApiCallOptions.AllowAnonymous,
                ct
            );

            // sign nonce with ES256 (IEEE-P1363)
            var nonceBytes = Encoding.ASCII.GetBytes(ch.Nonce);
            // The ASCII bytes of the nonce are hashed with SHA-256 and signed, and the signature
            // is base64url encoded. The token request carries both the nonce and this signature,
            // alongside the public JWK that can verify it.
            var sigRs = Base64Url(key.SignData(nonceBytes, HashAlgorithmName.SHA256));

            // 2) token exchange (+ DPoP Client Attestation)
            var jwk = ExportP256PublicJwk(key);

            // Both auth calls are AllowAnonymous, which keeps CallApi from recursing back into
            // StartSessionAsync while no token exists; the two trailing arguments are passed as
            // null.
            var tokenReq = new ExchangeToken(licenseKey, installKey, version, jwk, new ChallengeProof(ch.Nonce, sigRs), null, null);

            var tok = await PostApi<TokenResponse>(
                _authEndpoints + "/token",
                tokenReq,
                ApiCallOptions.AllowAnonymous,
                ct
            );

            _accessToken = tok.AccessToken;
            // Setting the default header on the shared HttpClient makes every later request carry
            // the token. On a 401 or 403 CallApi clears only _accessToken, and the next session
            // overwrites this header.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }
        /// <summary>
        /// Key and password are joined with a hyphen, so key K1 and password P1 become 'K1-P1',
        /// tagged with the solo provider code.
        /// </summary>
        private static LicenseKeyDto GetLicenseKey(LicenseActivationParameters act) => new LicenseKeyDto($"{act.LicenseKey}-{act.Password}", _soloProviderCode);
        private static InstallKeyDto GetInstallKey(string soloInstallId) => new InstallKeyDto(soloInstallId, _soloProviderCode);
        private Task<TOut> GetApi<TOut>(string path, ApiCallOptions options, System.Threading.CancellationToken ct) => CallApi<TOut>(HttpMethod.Get, path, null, options, ct);
        private Task<TOut> PostApi<TOut>(string path, object body, ApiCallOptions options, System.Threading.CancellationToken ct) => CallApi<TOut>(HttpMethod.Post, path, body, options, ct);
        private async Task<TOut> CallApi<TOut>(HttpMethod method, string path, object body, ApiCallOptions options, System.Threading.CancellationToken ct)
        {
            // Anonymous calls skip the session check, and because requireAuth is also in the catch
            // filter, they skip the reauth retry too.
            var requireAuth = !options.HasFlag(ApiCallOptions.AllowAnonymous);
            var requireIdem = options.HasFlag(ApiCallOptions.Idempotent);
            var canReauth = !options.HasFlag(ApiCallOptions.DoNotReauth);

            // Ensure auth session.
            if (requireAuth && string.IsNullOrEmpty(_accessToken))
                await StartSessionAsync(ct);

            // Declared outside the try so that finally can dispose the serialized body even when
            // sending or parsing throws.
            HttpContent content = null;

            try
            {
                using var req = new HttpRequestMessage(method, path);
                if (body != null)
                {
                    // Serialize with the same options the client uses
                    content = JsonContent.Create(body, mediaType: null, options: _json);
                    req.Content = content;
                    // IMPORTANT: do not set req.Headers.ContentType manually.
                    // JsonContent already sets "application/json; charset=utf-8".
                }
                if (requireIdem)
                {
                    // A new GUID for each CallApi invocation; the 'N' format gives 32 hex digits
                    // without hyphens.
                    var key = Guid.NewGuid().ToString("N");
                    req.Headers.TryAddWithoutValidation("Idempotency-Key", key);
                }

                using var res = await _http.SendAsync(req, ct);
                // Non-success throws HttpRequestException carrying StatusCode, which the reauth
                // filter and the polling loop both test.
                // (netstandard2.0's EnsureSuccessStatusCode carries no status, so it is put in the
                // exception's data, where StatusCode below reads it.)
                if (!res.IsSuccessStatusCode)
                    throw new HttpRequestException($"Response status code does not indicate success: {(int)res.StatusCode} ({res.ReasonPhrase}).")
                    {
                        Data = { ["StatusCode"] = res.StatusCode }
                    };

                // A JSON null body deserializes to null and is reported as WebApiException with
                // status 0; malformed JSON throws from the deserializer instead.
                var payload = await res.Content.ReadFromJsonAsync<TOut>(_json, ct);
                if (payload is null)
                    throw new WebApiException("Empty response.", 0);
                return payload;
            }
            catch (HttpRequestException ex) when (requireAuth && canReauth && ex.StatusCode.EqualsAny(HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden))
            {
                // Dropping the token makes the recursive call start a new session. The added
                // DoNotReauth flag lets a second 401 or 403 propagate instead of looping. The body
                // is serialized again for the retry, and this attempt's content is disposed by
                // finally once the retry returns.
                _accessToken = null;
                // Try once (start session and after once try without retrying for start session (DoNotReauth=2)).
                options |= ApiCallOptions.DoNotReauth;
                return await CallApi<TOut>(method, path, body, options, ct);
            }
            finally
            {
                content?.Dispose();
            }
        }
        /// <summary>
        /// Returns one P-256 key per client, persisted in secure storage as base64 so it outlives
        /// the process. The cached field is checked without the lock, then again under it. A new
        /// key is created and stored only under the lock. An already stored key is read and
        /// imported after the lock is released, and it replaces _key only if nothing was cached in
        /// the meantime.
        /// </summary>
        private ECDsa GetDpopKey()
        {
            var key = _key;
            if (key != null)
                return key;

            var secureStorageKey = "webapi-dpop-key";
            using (var s = TimedLocker.Lock(SyncLock))
            {
                key = _key;
                if (key != null)
                    return key;
                if (!SecureStorage.Exists(secureStorageKey))
                {
                    var newKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    // Stored as base64 of the 96-byte D, X, Y layout from ExportP256PrivateKey,
                    // which is 128 characters.
                    var derSecret = Convert.ToBase64String(ExportP256PrivateKey(newKey));
                    SecureStorage.Set(secureStorageKey, derSecret);
                    _key = newKey;
                    return newKey;
                }
            }
            var bytes = Convert.FromBase64String(SecureStorage.Get(secureStorageKey));
            var k = ImportP256PrivateKey(bytes);
            if (_key == null)
                _key = k;
            return _key;
        }
        /// <summary>
        /// The P-256 private key as D, X and Y (32 bytes each); netstandard2.0 has no PKCS#8 export.
        /// </summary>
        private static byte[] ExportP256PrivateKey(ECDsa key)
        {
            var p = key.ExportParameters(true);
            // ImportP256PrivateKey slices at offsets 32 and 64, so this layout relies on each part
            // being exactly 32 bytes.
            return p.D!.Concat(p.Q.X!).Concat(p.Q.Y!).ToArray();
        }
        /// <summary>
        /// Inverse of ExportP256PrivateKey: bytes 0-31 are D, 32-63 are X and 64-95 are Y.
        /// </summary>
        private static ECDsa ImportP256PrivateKey(byte[] bytes) => ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = bytes.Take(32).ToArray(),
            Q = new ECPoint { X = bytes.Skip(32).Take(32).ToArray(), Y = bytes.Skip(64).Take(32).ToArray() },
        });
        /// <summary>
        /// Only the public point is exported, as a JWK with kty EC, crv P-256, and base64url X and
        /// Y.
        /// </summary>
        private static ClientJwk ExportP256PublicJwk(ECDsa key)
        {
            var p = key.ExportParameters(false);
            return new ClientJwk(
                "EC", "P-256",
                Base64Url(p.Q.X!),
                Base64Url(p.Q.Y!)
            );
        }
        /// <summary>
        /// Base64url without padding: '=' is trimmed, and '+' and '/' become '-' and '_', so
        /// 'ab+/cd==' becomes 'ab-_cd'.
        /// </summary>
        static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public void Dispose()
        {
            // Also disposes the injected HttpClient, so that instance cannot be used by anything
            // else afterwards.
            _http.Dispose();
            _key?.Dispose();
        }

        /// <summary>
        /// Adds discriminator-based polymorphism for TBaseType only. Each listed derived type is
        /// written with its discriminator string under the given property name, and a runtime type
        /// that is not listed makes serialization fail. Polymorphism options the type already has
        /// are kept and extended.
        /// </summary>
        private class PolymorphicJsonTypeInfoResolver<TBaseType> : DefaultJsonTypeInfoResolver
        {
            private readonly string TypeDescriminatorPropertyName;
            private readonly List<(Type, string)> DerivedTypes = new List<(Type, string)>();

            public PolymorphicJsonTypeInfoResolver(string typeDescriminatorPropertyName, params (Type, string)[] derived)
            {
                DerivedTypes.AddRange(derived);
                TypeDescriminatorPropertyName = typeDescriminatorPropertyName;
            }

            public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
            {
                var info = base.GetTypeInfo(type, options);
                if (type == typeof(TBaseType))
                {
                    var poly = info.PolymorphismOptions ?? new JsonPolymorphismOptions();
                    poly.TypeDiscriminatorPropertyName = TypeDescriminatorPropertyName;
                    poly.UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization;
                    foreach (var (derivedType, discriminator) in DerivedTypes)
                        poly.DerivedTypes.Add(new JsonDerivedType(derivedType, discriminator));
                    info.PolymorphismOptions = poly;
                }
                return info;
            }
        }
    }

    public class WebApiAuthException : WebApiException
    {
        public WebApiAuthException(string message, int statusCode) : base(message, statusCode)
        {
        }
    }

    /// <summary>
    /// StatusCode is an int; the shown code uses 0 for failures that have no HTTP status, such as
    /// an empty response or missing activation parameters.
    /// </summary>
    public class WebApiException : Exception
    {
        public WebApiException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
        public int StatusCode { get; }
    }

    /// <summary>
    /// What netstandard2.0 lacks of newer runtimes: an HTTP failure's status, and a random time span.
    /// </summary>
    internal static class WebApiClientExtensions
    {
        extension(HttpRequestException ex)
        {
            // Reads the status that CallApi stores in Data; an exception without that entry gives
            // null, which matches none of the status filters.
            public HttpStatusCode? StatusCode => ex.Data["StatusCode"] as HttpStatusCode?;
        }

        /// <summary>
        /// A time span from <paramref name="min"/> (inclusive) to <paramref name="max"/> (exclusive).
        /// </summary>
        public static TimeSpan NextTimeSpan(this Random random, TimeSpan min, TimeSpan max)
            => min + TimeSpan.FromTicks((long)(random.NextDouble() * (max - min).Ticks));
    }
}
