/*
 * Client for the store. It lists products, resolves a wallet id from license activation
 * parameters, and reads or adjusts that wallet's balance. It starts a checkout that returns an
 * intent, fetches that intent's result, and lists the wallet's entitlements.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Licensing;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Services
{
    public interface IStoreClient
    {
        Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default);
        Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default);
        Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default);
        Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default);
        Task<IntentDto> BeginCheckout(ProductDto product, ProductPriceDto price, decimal subtotal, int quantity, FulfillmentPlanDto fulfillment, CancellationToken ct = default);
        /// <summary>
        /// The timeout is optional and nullable, and the tuple pairs the fulfillment outcome with
        /// the wallet balance.
        /// </summary>
        Task<(FulfillmentOutcomeDto Result, decimal WalletBalance)> GetCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default);
        Task<EntitlementsPageDto> GetEntitlements(string walletId, CancellationToken ct = default);
    }
}
