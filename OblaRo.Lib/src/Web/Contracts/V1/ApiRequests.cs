using OblaRo.Web.Contracts.Auth;
using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Web.Contracts.V1;

// Request and response bodies of the web API's commerce, wallet and entitlement endpoints.

public record CreateIntentRequest(string ProductId, string PriceId, int Quantity, decimal Subtotal, FulfillmentPlanDto Fulfillment);

public record GetIntentResultRequest(string IntentId);

public record SpendWalletRequest(FulfillmentPlanDto Fulfillment);

public record SpendWalletResponse(FulfillmentOutcomeDto Fulfillment);

public record RedeemEntitlementRequest(string EntitlementPolicyId, decimal Quantity, decimal Value, FulfillmentPlanDto Fulfillment);

public record RetrieveEntitlementsRequest(string WalletId);

/// <summary>
/// Finds the wallet of a license key, an installation or a wallet id, whichever is given.
/// </summary>
public record LookupWalletRequest(LicenseKeyDto? LicenseKey, InstallKeyDto? InstallKey, string? WalletId);

public record WalletDto(string WalletId);

public record RetrieveWalletBalanceRequest(string WalletId);

public record WalletBalanceDto(string WalletId, decimal Balance);

public record AdjustWalletBalanceRequest(string WalletId, decimal Adjustment, string Reason);

public record WalletBalanceAdjustmentDto(string WalletId, decimal BalanceAfter);
