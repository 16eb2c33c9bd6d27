/*
 * Wraps a web API client for the store's entitlements, products, wallet, checkout, spend and
 * redeem calls, and passes most of them straight through. For ProSync, it builds an activation
 * plan from a deposition's case and transcript data and sends it by spending credits or redeeming
 * an entitlement. It then stores the returned JWT on the deposition's attributes and saves the
 * deposition through the case repository. Later checks validate that stored token against a fixed
 * ECDSA public key and compare its subject, line count and duration claims with the current
 * deposition. Each method that reads case data first holds the case with TryHold, releases it by
 * disposing the hold, and throws CaseNotAvailableException when the case can't be held.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Models;
using OblaRo.Transcripts;
using OblaRo.Utils;
using OblaRo.Web;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    /// <summary>
    /// Registered as a single instance under both interfaces, so the whole app shares one
    /// HttpClient, one signing key and one set of validation parameters.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFeatureActivationService), typeof(IStoreClient))]
    public class StoreClient : ServiceBase, IStoreClient, IFeatureActivationService
    {
        /// <summary>
        /// Built once in the constructor and reused by ValidateProSyncActivationToken for every
        /// check.
        /// </summary>
        private readonly TokenValidationParameters _validationParameters;
        private readonly IWebApiClient _api;

        /// <summary>
        /// ECDSA public key in PEM form, imported in the constructor as the only key accepted for
        /// signatures on activation tokens.
        /// </summary>
        private readonly string _publicKeyPem = @"-----BEGIN PUBLIC KEY----- MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4o1cDziLDfwYiXYVPyaB7PdRaH8w
P0x9tk030cOn3gzGAswc60JwxjEnn+sU2CF37ywTQkvljwobp7W7uDS/cQ== -----END PUBLIC KEY-----";

        /// <summary>
        /// The same claim keys are written into the plan's Params and read back from the token's
        /// claims, so changing either key breaks validation of tokens that already exist.
        /// </summary>
        private readonly string Claims_DurationKey = "duration_hours";
        private readonly string Claims_LineCountKey = "line_count";

        private readonly JsonWebTokenHandler _handler = new JsonWebTokenHandler();

        public StoreClient(
            Func<HttpClient, IWebApiClient> web, 
            Lazy<IOblaRoContext> oblaRoContext
        ) : base(oblaRoContext)
        {
            // The web API's address comes from the licence settings.
            var webApiUrl = oblaRoContext.Value.AppSettings.Licensing.WebApiUrl;

            // The 30-second timeout applies to requests on this HttpClient, which lives as long as
            // the service does.
            _api = web(new HttpClient()
            {
                BaseAddress = new Uri(webApiUrl),
                Timeout = TimeSpan.FromSeconds(30)
            });

            var pubKey = System.Security.Cryptography.ECDsa.Create();
            pubKey.ImportFromPem(_publicKeyPem);

            var signingKey = new ECDsaSecurityKey(pubKey);

            // The issuer must equal the same URL used as the API base address. With a two-minute
            // clock skew, a token that expired one minute ago still passes the lifetime check.
            _validationParameters = new TokenValidationParameters
            {
                ValidIssuer = webApiUrl,
                ValidAudience = "app:OblaRo",
                IssuerSigningKey = signingKey,
                ValidateIssuerSigningKey = true,
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2),
            };
        }

        public Task<EntitlementsPageDto> GetEntitlements(string walletId, CancellationToken ct = default)
        {
            return _api.GetEntitlements(walletId, ct);
        }

        public Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default)
        {
            return _api.GetProductsAsync(ct);
        }

        public Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default)
        {
            return _api.GetWalletId(act, ct);
        }

        public Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default)
        {
            return _api.GetWalletBalance(walletId, ct);
        }

        public Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default)
        {
            return _api.AdjustWalletBalance(adjustment, walletId, ct);
        }

        public Task<IntentDto> BeginCheckout(ProductDto product, ProductPriceDto price, decimal subtotal, int quantity, FulfillmentPlanDto fulfillment, CancellationToken ct = default)
        {
            return _api.BeginCheckout(product, price, subtotal, quantity, fulfillment, ct);
        }

        public async Task<(FulfillmentOutcomeDto Result, decimal WalletBalance)> GetCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default)
        {
            var result = await _api.GetCheckoutResult(intentId, timeout, ct);

            var fulfillment = result.Fulfillment;
            // Only feature-activation and wallet-deposit outcomes carry a balance. Any other
            // outcome is returned with 0m, which does not mean the wallet is empty.
            return fulfillment switch
            {
                FeatureActivationOutcomeDto fa => (fa, fa.WalletBalanceAfter),
                WalletDepositOutcomeDto wd => (wd, wd.WalletBalanceAfter),
                _ => (fulfillment, 0m)
            };
        }

        /// <summary>
        /// The subject id is the Base64 form of a SHA-256 hash of "{caseId}_{AutoId}". For case
        /// "C1" and AutoId 7, the text "C1_7" is hashed, and the 32-byte hash becomes a
        /// 44-character string. The same deposition in the same case always yields the same id, and
        /// that id must match the token's sub claim.
        /// </summary>
        public string GetFeatureActivationSubjectId(Deposition depo)
        {
            if (!OblaRoContext.Case.TryHold(out var ctx))
            {
                throw new CaseNotAvailableException();
            }
            using (ctx)
            {
                var num = depo.AutoId;
                var caseId = ctx.CaseProperties.Id;
                var bytes = CryptoHelper.Hash_SHA256($"{caseId}_{num}");
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// Throws ArgumentException when the deposition has no transcript or its lines can't be
        /// loaded. The line count is recorded here so validation can later compare it against the
        /// transcript within a tolerance.
        /// </summary>
        public FeatureActivationPlanDto GetProSyncFeatureActivationPlan(Deposition depo, bool isOnDemand, TimeSpan duration, decimal credits, string walletId)
        {
            if (!OblaRoContext.Case.TryHold(out var ctx))
            {
                throw new CaseNotAvailableException();
            }
            using (ctx)
            {
                var transcript = depo.Transcript;
                if (transcript == null)
                {
                    throw new ArgumentException("Deposition is missing transcript.", nameof(depo));
                }

                if (!TranscriptExtensions.TryGetTranscriptLines(depo, out var lines))
                {
                    throw new ArgumentException("Failed to load transcript lines.", nameof(depo));
                }

                var name = TranscriptToolkit.SplitToFirstLastName(transcript.Deponent, true);
                var date = transcript.Date;
                var id = depo.Id;

                // Duration is written as hours with at most three decimals, so 90 minutes becomes
                // "1.5". Empty name parts are dropped and each remaining part is masked at its end
                // with '•'. The date is masked after being formatted as yyyy-MM-dd, and is empty
                // when the transcript has no date. GetEntitlement carries isOnDemand.
                var dto = new FeatureActivationPlanDto(
                    WalletId: walletId,
                    Credits: credits,
                    Feature: FeatureKindDto.ProSync,
                    SubjectId: GetFeatureActivationSubjectId(depo),
                    Params: new Dictionary<string, string>()
                    {
                        { Claims_DurationKey, duration.TotalHours.ToString("0.###") },
                        { Claims_LineCountKey, lines.Count.ToString() },

                        { "case_id", ctx.CaseProperties.Id },
                        { "depo_database_id", depo.AutoId.ToString() },

                        { "depo_name_masked", name.Where((s) => s.Length > 0).Select((s) => s.Mask(2, StringMaskPosition.End, '•')).Join(" ") },
                        { "depo_date_masked", date.HasValue ? date.Value.ToString("yyyy-MM-dd").Mask(8, StringMaskPosition.End, '•') ?? string.Empty : string.Empty },
                    },
                    GetEntitlement: isOnDemand,
                    ExpectedMinVersion: 1
                );

                return dto;
            }
        }

        /// <summary>
        /// Spends credits: builds the plan with GetEntitlement false, requires a
        /// FeatureActivationOutcomeDto back and throws on any other result, stores the token, then
        /// returns the wallet balance after the spend.
        /// </summary>
        public async Task<decimal> ActivateProSync(Deposition depo, TimeSpan duration, decimal credits, string walletId, CancellationToken ct = default)
        {
            if (!OblaRoContext.Case.TryHold(out var ctx))
            {
                throw new CaseNotAvailableException();
            }
            using (ctx)
            {
                var dto = GetProSyncFeatureActivationPlan(depo, false, duration, credits, walletId);

                var dispenseResult = await _api.Spend(dto, ct);

                if (dispenseResult is not FeatureActivationOutcomeDto fao)
                {
                    throw new Exception("Invalid result.");
                }

                await ActivateProSync(depo, fao, ct);

                return fao.WalletBalanceAfter;
            }
        }

        /// <summary>
        /// Redeem path: builds the plan with GetEntitlement true and redeems it against the given
        /// entitlement policy, quantity and value. It stores the token the same way as the spend
        /// path but returns no balance.
        /// </summary>
        public async Task ActivateProSync(Deposition depo,
            TimeSpan duration, decimal credits, string walletId,
            string entitlementPolicyId,
            decimal quantity, decimal value,
            CancellationToken ct = default)
        {
            if (!OblaRoContext.Case.TryHold(out var ctx))
            {
                throw new CaseNotAvailableException();
            }
            using (ctx)
            {
                var dto = GetProSyncFeatureActivationPlan(depo, true, duration, credits, walletId);

                var result = await _api.Redeem(entitlementPolicyId, quantity, value, dto, ct);
                if (result is not FeatureActivationOutcomeDto result_)
                {
                    throw new Exception("Invalid result.");
                }

                await ActivateProSync(depo, result_, ct);
            }
        }

        /// <summary>
        /// Shared final step of both activation paths. The token is set on the deposition's
        /// attributes before the write, so the save inside Repository.Write persists it.
        /// </summary>
        public async Task ActivateProSync(Deposition depo, FeatureActivationOutcomeDto outcome, CancellationToken ct = default)
        {
            if (!OblaRoContext.Case.TryHold(out var ctx))
            {
                throw new CaseNotAvailableException();
            }
            using (ctx)
            {
                var jwt = outcome.Jwt;

                // save the JWT to the case
                depo.GetAttributes().ProSyncActivationToken = jwt;
                await ctx.Repository.Write(async (r) =>
                {
                    // No other modifications should have occured, so we don't need to re-fetch and can just save
                    await r.Save(depo);
                }, ct);
            }
        }

        /// <summary>
        /// Reports activated only when the token validates and no claim check fails. Passing
        /// duration makes the duration claim mandatory here.
        /// </summary>
        public async Task<FeatureActivationValidationResult> IsProSyncActivated(Deposition depo, TimeSpan duration, CancellationToken ct = default)
        {
            var (result, error) = await ValidateProSyncActivationToken(depo, duration);
            return result is { IsValid: true } && error == FeatureActivationValidationError.None
                ? new FeatureActivationValidationResult(true, FeatureActivationValidationError.None)
                : new FeatureActivationValidationResult(false, error);
        }

        /// <summary>
        /// Reports pending only when the stored token does not validate and both an intent id and a
        /// checkout URL are stored. The intent is rebuilt from those stored values with Pending
        /// status, without calling the API.
        /// </summary>
        public async Task<(bool Pending, IntentDto? Intent)> IsProSyncActivationPending(Deposition depo)
        {
            var (result, error) = await ValidateProSyncActivationToken(depo);
            if (result.IsValid)
            {
                return (false, null);
            }

            var id = depo.Attributes?.ProSyncActivationIntentId;
            var url = depo.Attributes?.ProSyncActivationIntentCheckoutUrl;
            if (id == null || url == null)
            {
                return (false, null);
            }

            return (true, new IntentDto(
                Id: id,
                CheckoutUrl: url,
                Status: IntentStatusDto.Pending
            ));
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. A missing token gives TokenNotFound.
        /// A failed signature, issuer, audience or lifetime check gives TokenInvalid, as does a
        /// missing or non-string sub claim. A sub that differs gives SubjectMismatch, and then the
        /// line count and duration claims are checked.
        /// </summary>
        private async Task<(TokenValidationResult Result, FeatureActivationValidationError Error)> ValidateProSyncActivationToken(Deposition depo, TimeSpan? durationToValidate = null)
        {
            var token = depo.Attributes?.ProSyncActivationToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                return (new TokenValidationResult { IsValid = false }, FeatureActivationValidationError.TokenNotFound);
            }

            var result = await _handler.ValidateTokenAsync(token, _validationParameters);
            if (!result.IsValid)
            {
                return (result, FeatureActivationValidationError.TokenInvalid);
            }

            if (!result.Claims.TryGetValue("sub", out var value) || value is not string validationSubjectId)
            {
                return (result, FeatureActivationValidationError.TokenInvalid);
            }
            var actualSubjectId = GetFeatureActivationSubjectId(depo);
            if (validationSubjectId != actualSubjectId)
            {
                return (result, FeatureActivationValidationError.SubjectMismatch);
            }

            if (!TranscriptExtensions.TryGetTranscriptLines(depo, out var lines))
            {
                throw new ArgumentException("Failed to load transcript lines.", nameof(depo));
            }

            // The line count claim is optional, and the check is skipped when it is absent. With
            // the 250-line tolerance, a 1000-line transcript accepts claims from 750 to 1250
            // inclusive.
            if (result.Claims.TryGetValue(Claims_LineCountKey, out var value3))
            {
                if (!int.TryParse(value3?.ToString(), out var cnt))
                {
                    return (result, FeatureActivationValidationError.TokenInvalid);
                }
                var lineTolerance = 250;
                var upperBound = lines.Count + lineTolerance;
                var lowerBound = lines.Count - lineTolerance;
                if (cnt < lowerBound || cnt > upperBound)
                {
                    return (result, FeatureActivationValidationError.ClaimMismatch);
                }
            }

            // The duration claim is required only when the caller passes a duration. The tolerance
            // is 10 minutes, about 0.1667 hours, so a 2-hour duration accepts claims from about
            // 1.833 to 2.167 hours.
            if (durationToValidate != null)
            {
                if (!result.Claims.TryGetValue(Claims_DurationKey, out var value2) ||
                    !decimal.TryParse(value2?.ToString(), out var hrs))
                {
                    return (result, FeatureActivationValidationError.TokenInvalid);
                }
                var durationTolerance = (decimal)TimeSpan.FromMinutes(10).TotalHours;
                var upperHours = (decimal)durationToValidate.Value.TotalHours + durationTolerance;
                var lowerHours = (decimal)durationToValidate.Value.TotalHours - durationTolerance;
                if (hrs < lowerHours || hrs > upperHours)
                {
                    return (result, FeatureActivationValidationError.ClaimMismatch);
                }
            }

            // Every check passed, so the token is returned together with no error.
            return (result, FeatureActivationValidationError.None);
        }

    }

}
