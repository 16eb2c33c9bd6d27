/*
 * Declares the asynchronous calls to the web service, grouped as commerce, catalog, in-app wallet
 * and entitlements. Every call takes an optional cancellation token. The wallet balance, wallet
 * adjustment and entitlements calls each take a wallet id as a string, which GetWalletId returns
 * for a set of license activation parameters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Licensing;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Web;

/// <summary>
/// Client-agnostic contract for talking to OblaRo Web endpoints.
/// </summary>
public interface IWebApiClient
{
/* Commerce */
    Task<IntentDto> BeginCheckout
        (ProductDto product, ProductPriceDto price, decimal subtotal, int quantity, FulfillmentPlanDto fulfillment, CancellationToken ct = default);

    Task<IntentResultDto> GetCheckoutResult
        (string intentId, TimeSpan? timeout = null, CancellationToken ct = default);

    Task<FulfillmentOutcomeDto> Spend(FulfillmentPlanDto fulfillment, CancellationToken ct = default);
    /// <summary>
    /// Unlike Spend, Redeem also names an entitlement policy with a quantity and a value alongside
    /// the fulfillment plan.
    /// </summary>
    Task<FulfillmentOutcomeDto> Redeem(string entitlementPolicyId, decimal quantity, decimal value, FulfillmentPlanDto fulfillment, CancellationToken ct = default);

/* Catalog */
    Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default);

/* In-App Wallet */
    Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default);
    Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default);
    Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default);

/* Entitlements */
    Task<EntitlementsPageDto> GetEntitlements(string walletId, CancellationToken ct = default);
}
