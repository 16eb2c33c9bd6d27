/*
 * Drives the ProSync store panel. It loads the product catalog and prices, resolves a wallet from
 * a license, and reads the wallet balance and entitlements. It then activates ProSync for the
 * selected deposition, paid by credits, by an entitlement, or by an on-demand checkout in the
 * browser. Refresh and RefreshWalletBalance pull store data into observable properties, and
 * UpdateSyncCharge turns the summed segment durations into billable hours. Checkouts start a
 * background task that waits on GetCheckoutResult and then clears the pending flags, and setters
 * raise notifications for the captions and CanActivate flags derived from them.
 */
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations
{
	/// <summary>
	/// Registered per dependency, so each resolution of IAutoSyncStoreViewModel gets its own cached
	/// wallet id, first-load flag and checkout state.
	/// </summary>
	[ServiceRegistration(
	ServiceInstanceScope.InstancePerDependency, typeof(IAutoSyncStoreViewModel))]
	public class AutoSyncStoreViewModel : ViewModelBase, IAutoSyncStoreViewModel
	{
		/// <summary>
		/// Factory for the license picker dialog used by UseWalletFromAnotherLicense, built for the
		/// current case context.
		/// </summary>
		private readonly Func<OblaRo.Services.ICaseContext, IAutoSyncCreditLicenseViewModel> _licenseModel;
		private readonly OblaRo.Services.IFeatureActivationService _featureActivationService;
		private readonly OblaRo.Services.IStoreClient _storeClient;
		/// <summary>
		/// Backs WalletLicenseIdMasked, the masked key of the wallet license.
		/// </summary>
		private string _creditLicenseIdMasked = string.Empty;
		private OblaRo.Models.Deposition? _selectedDeposition;
		private string _activeLicenseIdMasked = string.Empty;
		/// <summary>
		/// Billable hours for the current segments, rounded to two decimals by UpdateSyncCharge and
		/// set to zero once ProSync is activated.
		/// </summary>
		private decimal _proSyncHours = 0;
		private decimal _walletBalance = 0;
		/// <summary>
		/// Backs WalletLicenseParams, the license whose wallet is charged and topped up; it can
		/// differ from the active license held in _activeLicenseParams.
		/// </summary>
		private OblaRo.Licensing.LicenseActivationParameters _creditLicenseParams;
		private OblaRo.Licensing.LicenseActivationParameters _activeLicenseParams;
		private bool _hasValidSegments;
		private bool _isWebApiUnavailable;
		private string _webApiError = string.Empty;
		private bool _isPricingVisible;
		private bool _isAddToWalletVisible;
		private bool _isActivateVisible;
		/// <summary>
		/// Each purchase-pending flag stays true from the start of its checkout until the
		/// background waiter finishes or the user cancels.
		/// </summary>
		private bool _isOnDemandPurchasePending;
		private bool _isAddToWalletPurchasePending;
		/// <summary>
		/// Hourly rate of the on-demand product, read in RefreshPricing from the first price of the
		/// ProSyncSession product.
		/// </summary>
		private decimal _onDemandPricePer = 0m;
		private int _addToWalletAmount = 0;
		/// <summary>
		/// Smallest whole number of credits that covers the gap between ProSyncHours and
		/// WalletBalance, computed in UpdateSyncCharge.
		/// </summary>
		private int _addToWalletAmountMin = 0;
		/// <summary>
		/// Backs AddToWalletPricePer, taken from the credit price tier that matches
		/// AddToWalletAmount.
		/// </summary>
		private decimal _walletPurchaseRate = 0m;
		/// <summary>
		/// The two loaded flags switch the captions between placeholder dashes and real values, and
		/// they gate the CanActivate properties.
		/// </summary>
		private bool _hasLoadedWalletBalance = false;
		private bool _hasLoadedPricing = false;
		private OblaRo.Web.Contracts.V1.Commerce.IntentDto? _addToWalletCheckout;
		private OblaRo.Web.Contracts.V1.Commerce.IntentDto? _onDemandCheckout;
		private string _bannerMessage = string.Empty;
		private bool _isProSyncActivationPending;
		/// <summary>
		/// Cached result of GetWalletId. It is cleared whenever WalletLicenseParams changes, so the
		/// next call resolves the wallet of the new license.
		/// </summary>
		private string? _walletId;
		private ActivationMethod _activationType = ActivationMethod.OnDemand;
		/// <summary>
		/// Read and cleared under SyncLock in RefreshWalletBalance, so the default activation type
		/// is chosen from the balance once, even when refreshes overlap.
		/// </summary>
		private bool _isFirstLoad = true;
		private string _entitlementsCaption = string.Empty;

		/// <summary>
		/// Raised after a successful activation by credits, by an entitlement or by an on-demand
		/// checkout.
		/// </summary>
		public event EventHandler? ProSyncActivated;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S4275:Getters and setters should access the expected fields", Justification = "<Pending>")]
		public IReadOnlyList<OblaRo.Web.Contracts.V1.Catalog.ProductDto> Products { get; set; } = Array.Empty<OblaRo.Web.Contracts.V1.Catalog.ProductDto>();

		/// <summary>
		/// Credit price tiers ordered by minimum quantity, refilled by RefreshPricing.
		/// </summary>
		public ObservableList<PriceTierViewModel> CreditTiers { get; } = new();

		/// <summary>
		/// Holds at most the single ProSync entitlement found by RefreshWalletBalance;
		/// HasEntitlements and entitlement activation need it to be non-empty.
		/// </summary>
		public ObservableList<OblaRo.Web.Contracts.V1.Commerce.EntitlementDto> Entitlements { get; set; } = new();

		public AutoSyncStoreViewModel(OblaRo.Services.ICaseContext caseContext,
			IAutoSyncViewModel autoSyncModel,
			OblaRo.Licensing.ILicenseService licenseService,
			Func<OblaRo.Services.ICaseContext, IAutoSyncCreditLicenseViewModel> licenseModel,
			OblaRo.Services.IFeatureActivationService featureActivationService,
			OblaRo.Services.IStoreClient storeClient,
			OblaRo.Transcripts.ITranscriptToolkit transcriptToolkit,
			IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			DisplayName = "ProSync";
			AutoSyncModel = autoSyncModel;
			_licenseModel = licenseModel;
			_featureActivationService = featureActivationService;
			_storeClient = storeClient;
			CaseContext = caseContext;
			LicenseService = licenseService;
			TranscriptToolkit = transcriptToolkit;
			// Turns on view synchronization for the two observable lists, which RefreshPricing and
			// RefreshWalletBalance refill after awaiting the store client.
			this.SetViewSynchronizationEnabled(CreditTiers, true);
			this.SetViewSynchronizationEnabled(Entitlements, true);
		}

		/// <summary>
		/// The Show methods work through the boolean setters, which either switch ActivationType or
		/// hide the other panels.
		/// </summary>
		public void ShowEntitlementActivation()
		{
			IsActivationTypeEntitlement = true;
		}

		public void ShowOnDemandActivation()
		{
			IsActivationTypeOnDemand = true;
		}

		public void ShowCreditsActivation()
		{
			IsActivationTypeCredits = true;
		}

		public void ShowAddToWallet()
		{
			IsAddToWalletVisible = true;
		}

		public void ShowPricing()
		{
			IsPricingVisible = true;
		}

		/// <summary>
		/// Returns to the activate panel, whose setter hides pricing and add-to-wallet. An override
		/// of true on the parent model is reset to null, and any other override value is left as it
		/// is.
		/// </summary>
		public void HidePricing()
		{
			IsActivateVisible = true;
			if (AutoSyncModel.IsProSyncStoreVisibleOverride == true)
			{
				AutoSyncModel.IsProSyncStoreVisibleOverride = null;
			}
		}

		public async Task Refresh()
		{
			// A zero here covers missing media as well as invalid durations, because
			// GetSegmentDuration reports both as zero.
			var segmentDuration = GetSegmentDuration();
			HasValidSegments = segmentDuration > TimeSpan.Zero;

			var depo = AutoSyncModel.SelectedDeposition;
			// When the parent model has moved to another deposition, checkout state from the old
			// one is dropped and SelectedDeposition is set. Its setter calls
			// OnSelectedDepositionChanged, which starts Refresh again, and that second call finds
			// the depositions equal and goes on to load the balance.
			if (depo != SelectedDeposition)
			{
				IsOnDemandPurchasePending = false;
				IsAddToWalletPurchasePending = false;
				IsProSyncActivationPending = false;
				OnDemandCheckout = null;
				AddToWalletCheckout = null;
				SelectedDeposition = depo;
				return;
			}

			// Loading the balance also loads pricing first when Products is empty, so the charge
			// computed next sees the current wallet balance.
			await RefreshWalletBalance();
			IsActivateVisible = true;
			UpdateSyncCharge();
			if (depo is not null)
			{
				// Resumes watching a checkout that the feature activation service still reports as
				// pending. OnOnDemandCheckoutBegin ignores an intent whose Id is already watched,
				// so repeated refreshes do not start a second waiter.
				var (isPending, intent) = await _featureActivationService.IsProSyncActivationPending(depo);
				if (isPending && intent is not null)
				{
					OnOnDemandCheckoutBegin(depo, intent);
				}
			}
		}

		public async Task RefreshPricing()
		{
			try
			{
				// Cleared first, so captions show placeholders and the CanActivate flags stay
				// false while pricing loads or after a failure.
				HasLoadedPricing = false;
				var productsPage = await _storeClient.GetProductsAsync(default);
				Products = productsPage.Items;
				// Takes the first price of the first credit product and orders its tiers by
				// QtyMin. A missing product or tier list gives null, which the next check turns
				// into an error, and an empty Prices list throws from the indexer into the same
				// catch.
				var credit = Products.FirstOrDefault(p => p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductKindDto.Credit)?.Prices[0]
				   ?.Tiers?.OrderBy(t => t.QtyMin)
				   .Select(t => new PriceTierViewModel(t, ViewModelContext))
				   .ToReadOnly();
				if (credit is null)
				{
					throw new Exception("No tiered credit product found.");
				}
				CreditTiers.SetItems(credit);
				// The on-demand hourly rate is the Amount of the first price of the first
				// ProSyncSession product.
				var price = Products.FirstOrDefault(p => p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductKindDto.ProSyncSession)?.Prices[0]
				   ?.Amount ??
				   throw new Exception("No on-demand product found.");
				OnDemandPricePer = price;
				HasLoadedPricing = true;
				IsWebApiUnavailable = false;
			}
			catch (Exception ex)
			{
				// Every failure, including the missing-product errors above, is reported here and
				// leaves HasLoadedPricing false.
				OnStoreException(ex);
			}
		}

		public async Task<bool> RefreshWalletBalance()
		{
			try
			{
				// Pricing is loaded on demand here because the entitlement lookup below needs the
				// product list.
				if (Products.Count == 0)
				{
					await RefreshPricing();
				}
				// Cleared before the wallet lookup, so a failure or a missing wallet leaves the
				// balance caption showing dashes.
				HasLoadedWalletBalance = false;
				var walletId = await GetWalletId();
				if (walletId is null)
				{
					// Without license activation parameters no wallet can be resolved; this
					// returns false and reports no error.
					return false;
				}
				var walletBalance = await _storeClient.GetWalletBalance(walletId);

				// Only the first successful balance read chooses the activation type. A balance of
				// 3 selects Credits and a balance of 0 selects OnDemand, and later reads keep
				// whatever the user picked.
				var isFirstLoad = false;
				using (TimedLocker.Lock(SyncLock))
				{
					if (_isFirstLoad)
					{
						isFirstLoad = true;
						_isFirstLoad = false;
					}
				}

				if (isFirstLoad)
				{
					ActivationType = walletBalance > 0 ? ActivationMethod.Credits : ActivationMethod.OnDemand;
				}

				WalletBalance = walletBalance;
				HasLoadedWalletBalance = true;
				var entitlementsPage = await _storeClient.GetEntitlements(walletId);
				var entitlements = entitlementsPage.Items;
				// The ProSync entitlement must match both the active ProSyncSession product and
				// its active one-time price. If either is missing, the entitlement list is treated
				// as empty.
				var onDemandProduct = Products.FirstOrDefault(p => p.Active && p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductKindDto.ProSyncSession);
				var onDemandPrice = onDemandProduct?.Prices.FirstOrDefault(p => p.Active && p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductPriceKindDto.OneTime);
				if (onDemandProduct is null || onDemandPrice is null)
				{
					entitlements = Array.Empty<OblaRo.Web.Contracts.V1.Commerce.EntitlementDto>();
				}
				var proSyncEntitlement = entitlements.FirstOrDefault(e => e.ProductId == onDemandProduct?.Id && e.PriceId == onDemandPrice?.Id);
				// The caption appears only for an entitlement of one sync per monthly term; any
				// other matching entitlement can still be used but shows no caption.
				if (proSyncEntitlement is { QuantityPerTerm: 1, Term: OblaRo.Web.Contracts.V1.Commerce.EntitlementPolicyTermDto.Monthly })
				{
					EntitlementsCaption = "OblaRo Pro and Team subscribers receive one free sync every month.";
				}
				else
				{
					EntitlementsCaption = string.Empty;
				}
				if (proSyncEntitlement != null)
				{
					Entitlements.SetItems(proSyncEntitlement);
				}
				else
				{
					Entitlements.Clear();
				}
				IsWebApiUnavailable = false;
				return true;
			}
			catch (Exception ex)
			{
				OnStoreException(ex);
				EntitlementsCaption = string.Empty;
				Entitlements.Clear();
				return false;
			}
			finally
			{
				// Entitlements changes through the list rather than a property setter, so the
				// properties derived from it are raised here on every exit path, including
				// failures and the early return with no wallet.
				OnPropertyChanged(nameof(HasEntitlements));
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
			}
		}

		/// <summary>
		/// Logs the exception, then sets WebApiError and IsWebApiUnavailable. A web API auth
		/// failure gets its own message, and every other exception gets the connectivity message.
		/// </summary>
		private void OnStoreException(Exception ex)
		{
			Log.Warning("Exception calling web api."
			, LogAspect.Transcript_Synching, ex.ToString());
			var message = "Unable to reach checkout services. Check your internet connection.";
			if (ex is OblaRo.Web.WebApiAuthException)
			{
				message = "ProSync checkout is not available with Emergency Activation.";
			}
			WebApiError = message;
			IsWebApiUnavailable = true;
		}

		/// <summary>
		/// Reopens the checkout page only while a wallet purchase is pending and its intent is
		/// still held; otherwise it does nothing.
		/// </summary>
		public async Task OpenAddToWalletCheckoutInBrowser()
		{
			if (!IsAddToWalletPurchasePending)
			{
				return;
			}
			var intent = AddToWalletCheckout;
			if (intent == null)
			{
				return;
			}
			await Commands.OpenInBrowser.Execute(intent.CheckoutUrl);
		}

		/// <summary>
		/// Same rule as the wallet version, applied to the on-demand intent.
		/// </summary>
		public async Task OpenOnDemandCheckoutInBrowser()
		{
			if (!IsOnDemandPurchasePending)
			{
				return;
			}
			var intent = OnDemandCheckout;
			if (intent == null)
			{
				return;
			}
			await Commands.OpenInBrowser.Execute(intent.CheckoutUrl);
		}

		/// <summary>
		/// Only a Yes answer clears the local pending state and intent. No store call is made, so
		/// the message asks the user to close the checkout page.
		/// </summary>
		public async Task CancelAddToWalletCheckout()
		{
			var confirm = await NavigationService
			   .ShowMessageDialog(
					MessageBox.QuestionWithCancel(
						"Are you sure you want to cancel the purchase?" + Str.Nl2
					   + "Once you cancel, close the checkout page that opened in your web brower." + Str.Nl2
					   + "If you choose continue with payment after you cancel, the purchase will go through but you will need to refresh your credit balance to see the additional credits."
					  , "Cancel ProSync Credits Purchase"
					  , "Yes, Cancel Purchase"
					  , "No, Go Back"
					  , MessageBoxButtonOrder.CancelNoYes
					 )
				 );
			if (confirm != DialogResult.Yes)
			{
				return;
			}
			IsAddToWalletPurchasePending = false;
			AddToWalletCheckout = null;
		}

		public async Task CancelOnDemandCheckout()
		{
			var confirm = await NavigationService
			   .ShowMessageDialog(
					MessageBox.QuestionWithCancel(
						"Are you sure you want to cancel the purchase?" + Str.Nl2
					   + "Once you cancel, close the checkout page that opened in your web brower." + Str.Nl2
					   + "If you choose continue with payment after you cancel, the purchase will go through but you will need to refresh in order to see the ProSync activation."
					  , "Cancel ProSync On-Demand Purchase"
					  , "Yes, Cancel Purchase"
					  , "No, Go Back"
					  , MessageBoxButtonOrder.CancelNoYes
					 )
				 );
			if (confirm != DialogResult.Yes)
			{
				return;
			}
			// The intent id and checkout URL that BeginOnDemandCheckout stored on the deposition
			// are cleared and saved again, but only when a checkout is held and either value is
			// set.
			if (OnDemandCheckout is not null)
			{
				var depo = SelectedDeposition;
				if (depo is not null)
				{
					var attributes = depo.GetAttributes();
					if (attributes.ProSyncActivationIntentId is not null
					 || attributes.ProSyncActivationIntentCheckoutUrl is not null)
					{
						depo.GetAttributes().ProSyncActivationIntentId = null;
						depo.GetAttributes().ProSyncActivationIntentCheckoutUrl = null;
						await CaseContext.Repository.Write(w => w.Save(depo));
					}
				}
			}
			IsOnDemandPurchasePending = false;
			OnDemandCheckout = null;
		}

		public async Task BeginAddToWalletCheckout()
		{
			// AddToWalletAmount is an int, so this check rejects zero or negative amounts.
			if (AddToWalletAmount < 0.01m)
			{
				await NavigationService
				   .ShowWarningDialog("Please enter the number of credits you want to purchase."
				  , "Error");
				return;
			}
			// First throws if no credit product is loaded. The subtotal uses the tier price chosen
			// by the AddToWalletAmount setter, so 25 credits at a tier price of 8 gives 200.
			var product = Products.First(p => p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductKindDto.Credit);
			var price = product.Prices[0];
			var subtotal = AddToWalletAmount * AddToWalletPricePer;
			var quantity = AddToWalletAmount;
			var walletId = await GetWalletId();
			if (walletId is null)
			{
				return;
			}
			// The deposit plan names the wallet and the chosen credit quantity, and the checkout
			// carries the same quantity.
			var plan = new OblaRo.Web.Contracts.V1.Commerce.WalletDepositPlanDto(walletId, quantity, 1);
			var intent = await _storeClient.BeginCheckout(product, price, subtotal, quantity, plan);
			AddToWalletCheckout = intent;
			IsAddToWalletPurchasePending = true;
			await OpenAddToWalletCheckoutInBrowser();
			// Not awaited. The task waits for the checkout result, stores the returned balance,
			// selects credits and returns to the activate panel; HandleFaulted is given a log
			// aspect for faults that escape the task.
			Task.Run(async () =>
			{
				try
				{
					var (outcome, balance) = await _storeClient.GetCheckoutResult(intent.Id);
					WalletBalance = balance;
					IsWebApiUnavailable = false;
					IsActivationTypeCredits = true;
					HidePricing();
				}
				catch (TimeoutException)
				{
				}
				catch (Exception ex)
				{
					OnStoreException(ex);
					IsWebApiUnavailable = true;
				}
				finally
				{
					// Runs on every outcome, including a timeout, which is caught silently above.
					// A purchase that completes after the wait ends only shows up after a refresh.
					AddToWalletCheckout = null;
					IsAddToWalletPurchasePending = false;
				}
			}).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		public async Task BeginOnDemandCheckout()
		{
			var depo = SelectedDeposition;
			if (depo is null)
			{
				return;
			}
			// Hours below 0.01 mean there is no usable segment duration or ProSync is already
			// activated, since UpdateSyncCharge sets zero in both cases.
			if (ProSyncHours < 0.01m)
			{
				await NavigationService
				   .ShowWarningDialog("Cannot purchase because video runtime is too short."
				  , "Error");
				return;
			}
			var product = Products.First(p => p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductKindDto.ProSyncSession);
			var price = product.Prices[0];
			// The subtotal is rate times hours, so 20 × 1.5 = 30. OnDemandPricePer came from the
			// same first price of the same product, so while both come from one RefreshPricing
			// call, credits equals ProSyncHours: 30 / 20 = 1.5.
			var subtotal = OnDemandPricePer * ProSyncHours;
			var credits = subtotal / price.Amount;
			var duration = TimeSpan.FromHours((double) ProSyncHours);
			var walletId = await GetWalletId();
			if (walletId is null)
			{
				return;
			}
			// A missing syncher model stops the purchase silently; otherwise the transcript is
			// saved before the checkout begins.
			var atsViewModel = AutoSyncModel?.SyncherModel;
			if (atsViewModel is null)
			{
				return;
			}
			await atsViewModel.SaveTranscript();
			var plan = _featureActivationService.GetProSyncFeatureActivationPlan(depo, true, duration, credits, walletId);
			var intent = await _storeClient.BeginCheckout(product, price, subtotal, 1, plan);
			// The intent id and checkout URL are stored on the deposition and saved before
			// watching starts, which ties the pending checkout to this deposition.
			depo.GetAttributes().ProSyncActivationIntentId = intent.Id;
			depo.GetAttributes().ProSyncActivationIntentCheckoutUrl = intent.CheckoutUrl;
			await CaseContext.Repository.Write(w => w.Save(depo));
			OnOnDemandCheckoutBegin(depo, intent);
			await OpenOnDemandCheckoutInBrowser();
		}

		/// <summary>
		/// Watches one on-demand intent at a time. It returns at once for an intent already
		/// watched; otherwise it marks the purchase pending and waits in the background for a
		/// feature activation outcome, which ActivateProSyncOnDemand then applies. A timeout is
		/// silent, and finally clears the checkout and the pending flag either way.
		/// </summary>
		private void OnOnDemandCheckoutBegin(OblaRo.Models.Deposition depo, OblaRo.Web.Contracts.V1.Commerce.IntentDto intent)
		{
			if (OnDemandCheckout?.Id == intent.Id)
			{
				return;
			}
			OnDemandCheckout = intent;
			IsOnDemandPurchasePending = true;
			Task.Run(async () =>
			{
				try
				{
					var (outcome, balance) = await _storeClient.GetCheckoutResult(intent.Id);
					if (outcome is not OblaRo.Web.Contracts.V1.Commerce.FeatureActivationOutcomeDto featureActivation)
					{
						throw new Exception("Invalid result.");
					}
					await ActivateProSyncOnDemand(depo, featureActivation);
				}
				catch (TimeoutException)
				{
				}
				catch (Exception ex)
				{
					OnStoreException(ex);
				}
				finally
				{
					OnDemandCheckout = null;
					IsOnDemandPurchasePending = false;
				}
			}).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Adds 10 to the wallet through the store client and shows the balance it returns.
		/// </summary>
		public async Task GetFreeCredits()
		{
			try
			{
				var walletId = await GetWalletId();
				if (walletId is null)
				{
					return;
				}
				var walletBalance = await _storeClient.AdjustWalletBalance(10m, walletId);
				WalletBalance = walletBalance;
				IsWebApiUnavailable = false;
			}
			catch (Exception ex)
			{
				OnStoreException(ex);
			}
		}

		/// <summary>
		/// Only a Yes result from the license picker continues. A Method of None counts as picking
		/// the active license, which also clears the saved wallet key.
		/// </summary>
		public async Task UseWalletFromAnotherLicense()
		{
			var vm = _licenseModel(CaseContext);
			if (await vm.ShowDialog() != DialogResult.Yes)
			{
				return;
			}
			var p = vm.LicenseActivationParams;
			var isActiveLicense = p.Method == OblaRo.Licensing.LicenseActivationMethod.None;
			if (isActiveLicense)
			{
				WalletLicenseParams = ActiveLicenseParams;
				AppSettings.ProSync.WalletLicenseKey = null;
			}
			else
			{
				WalletLicenseParams = p;
			}
			// The other license's key and password are saved only after its wallet balance loads,
			// in the form key-password that OnViewAppeared parses back; key 12345 with password
			// abc is saved as "12345-abc".
			if (await RefreshWalletBalance() && !isActiveLicense)
			{
				// Good
				if (p.LicenseKey is string a
				 && p.Password is string b)
				{
					AppSettings.ProSync.WalletLicenseKey = $"{a}-{b}";
				}
			}
		}

		public async Task UseWalletFromActiveLicense()
		{
			WalletLicenseParams = ActiveLicenseParams;
			_ = await RefreshWalletBalance();
		}

		/// <summary>
		/// Returns the cached id when there is one. Otherwise a wallet license with no key is
		/// replaced by the active license's parameters, or the result is null if there are none.
		/// The store client maps the parameters to a wallet id, which is cached after the setters
		/// have cleared the old value.
		/// </summary>
		private async Task<string?> GetWalletId()
		{
			if (_walletId is not null)
			{
				return _walletId;
			}
			var p = WalletLicenseParams;
			if (p.LicenseKey is null)
			{
				if (!LicenseService.Status.Provider.TryGetActivationParameters(out p))
				{
					return null;
				}
				ActiveLicenseParams = p;
				WalletLicenseParams = p;
			}
			var walletId = await _storeClient.GetWalletId(p);
			_walletId = walletId;
			return walletId;
		}

		/// <summary>
		/// Applies an activation already paid through checkout. The balance from the outcome is
		/// shown at once and then replaced by a fresh read; failures go to Log.Handle rather than
		/// WebApiError, and finally always clears the pending flag.
		/// </summary>
		public async Task ActivateProSyncOnDemand(OblaRo.Models.Deposition depo, OblaRo.Web.Contracts.V1.Commerce.FeatureActivationOutcomeDto outcome)
		{
			IsProSyncActivationPending = true;
			try
			{
				await _featureActivationService.ActivateProSync(depo, outcome);
				WalletBalance = outcome.WalletBalanceAfter;
				await RefreshWalletBalance();
				ViewModelContext.AppMessenger.Notify($"ProSync activated for '{depo.GetLabel()}'");
				ProSyncActivated?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Log.Handle(ex, LogAspect.Transcript_Synching, false);
			}
			finally
			{
				IsProSyncActivationPending = false;
			}
		}

		/// <summary>
		/// Pays from the wallet directly. The transcript is saved first, then the pending flag
		/// blocks other activations until finally clears it.
		/// </summary>
		public async Task ActivateProSyncUsingCredits()
		{
			var depo = SelectedDeposition;
			if (depo == null)
			{
				return;
			}
			var atsViewModel = AutoSyncModel?.SyncherModel;
			if (atsViewModel is null)
			{
				return;
			}
			await atsViewModel.SaveTranscript();
			IsProSyncActivationPending = true;
			try
			{
				var duration = GetSegmentDuration();
				if (duration == TimeSpan.Zero)
				{
					throw new Exception("Cannot activate ProSync. Segment duration is zero.");
				}
				var walletId = await GetWalletId() ?? throw new Exception("Cannot activate ProSync. No wallet found.");
				// The charge is at least 0.01 hours, matching UpdateSyncCharge's minimum. The
				// local balance drops at once, for example 2.00 − 1.50 = 0.50, until
				// RefreshWalletBalance replaces it with the store's value.
				var charge = Math.Max(ProSyncHours, 0.01M);
				await _featureActivationService.ActivateProSync(depo, duration, charge, walletId);
				WalletBalance -= charge;
				await RefreshWalletBalance();
				ViewModelContext.AppMessenger.Notify($"ProSync activated for '{depo.GetLabel()}'");
				ProSyncActivated?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				OnStoreException(ex);
				IsWebApiUnavailable = true;
			}
			finally
			{
				IsProSyncActivationPending = false;
			}
		}

		/// <summary>
		/// Uses the first entitlement and finds its product and price by the entitlement's ids, so
		/// pricing must be loaded. The policy id goes with the activation, along with a subtotal
		/// quantity of 1 and a subtotal caption of price times hours, for example 20 × 1.5 = 30.
		/// </summary>
		public async Task ActivateProSyncUsingEntitlement()
		{
			var depo = SelectedDeposition;
			if (depo == null)
			{
				return;
			}
			var atsViewModel = AutoSyncModel?.SyncherModel;
			if (atsViewModel is null)
			{
				return;
			}
			await atsViewModel.SaveTranscript();
			IsProSyncActivationPending = true;
			try
			{
				var duration = GetSegmentDuration();
				if (duration == TimeSpan.Zero)
				{
					throw new Exception("Cannot activate ProSync. Segment duration is zero.");
				}
				var walletId = await GetWalletId() ?? throw new Exception("Cannot activate ProSync. No wallet found.");
				var entitlement = Entitlements.FirstOrDefault() ?? throw new Exception("Cannot activate ProSync. No entitlement found.");
				var product = Products.FirstOrDefault(p => p.Id == entitlement.ProductId) ?? throw new Exception("Cannot activate ProSync. No product found.");
				var price = product.Prices.FirstOrDefault(p => p.Id == entitlement.PriceId) ?? throw new Exception("Cannot activate ProSync. No price found.");
				var charge = ProSyncHours;
				var subtotalCaption = price.Amount * ProSyncHours;
				var subtotalQuantity = 1m;
				await _featureActivationService.ActivateProSync(depo, duration, charge, walletId, entitlement.PolicyId, subtotalQuantity, subtotalCaption);
				await RefreshWalletBalance();
				// After the entitlement is spent, the activation type is reset from the new
				// balance: Credits when credits remain, otherwise OnDemand.
				ActivationType = WalletBalance > 0 ? ActivationMethod.Credits : ActivationMethod.OnDemand;
				ViewModelContext.AppMessenger.Notify($"ProSync activated for '{depo.GetLabel()}'");
				ProSyncActivated?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				OnStoreException(ex);
				IsWebApiUnavailable = true;
			}
			finally
			{
				IsProSyncActivationPending = false;
			}
		}

		/// <summary>
		/// Restores a wallet license saved by UseWalletFromAnotherLicense. The value must split on
		/// '-' into exactly two parts with a numeric first part, so "12345-abc" loads, while a
		/// second dash or a non-numeric key means it is ignored. The key is rebuilt from the parsed
		/// number, so "007-abc" gives key "7".
		/// </summary>
		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			if (AppSettings.ProSync.WalletLicenseKey is string key
			 && key.Split('-') is string[] parts
			 && parts.Length == 2
			 && int.TryParse(parts[0], out var num)
			 && !string.IsNullOrWhiteSpace(parts[1]))
			{
				WalletLicenseParams = new(OblaRo.Licensing.LicenseActivationMethod.SoloOnline, string.Empty, num.ToString(), parts[1], null, null, string.Empty);
			}
		}

		protected override void OnViewDetached()
		{
			base.OnViewDetached();
		}

		private OblaRo.Licensing.ILicenseService LicenseService { get; }

		/// <summary>
		/// A new wallet license clears the cached wallet id and updates the masked key and
		/// IsDifferentWalletLicense; a value that IsChanging does not treat as new is ignored.
		/// </summary>
		private OblaRo.Licensing.LicenseActivationParameters WalletLicenseParams
		{
			get => _creditLicenseParams;
			set
			{
				if (_creditLicenseParams.IsChanging(value))
				{
					_walletId = null;
					_creditLicenseParams = value;
					var key = value.LicenseKey ?? String.Empty;
					WalletLicenseIdMasked = LicenseService.Status.Provider.MaskLicenseKey(key);
					OnPropertyChanged(nameof(IsDifferentWalletLicense));
				}
			}
		}

		private OblaRo.Licensing.LicenseActivationParameters ActiveLicenseParams
		{
			get => _activeLicenseParams;
			set
			{
				if (_activeLicenseParams.IsChanging(value))
				{
					_activeLicenseParams = value;
					var key = value.LicenseKey ?? String.Empty;
					ActiveLicenseIdMasked = LicenseService.Status.Provider.MaskLicenseKey(key);
				}
			}
		}

		/// <summary>
		/// Returns zero when any segment's media file cannot be found or any duration is invalid,
		/// so one bad segment blocks the whole charge. With no segments the sum is also zero.
		/// </summary>
		private TimeSpan GetSegmentDuration()
		{
			var segments = AutoSyncModel.SyncherModel?.Segments ?? OblaRo.Collections.ReadOnlyArray<ITranscriptSegmentViewModel>.Empty;
			if (segments.Any(s => !s.Item.TryFindExistingMediaPath(out _)))
			{
				return TimeSpan.Zero;
			}
			if (segments.Any(s => !s.IsDurationValid))
			{ // do not use throw as the library context does not have a way to handle errors
				return TimeSpan.Zero;
			}
			return segments.Select(s => s.Duration).DefaultIfEmpty().Sum();
		}

		/// <summary>
		/// Switching deposition returns to the activate panel, recomputes the charge and refreshes
		/// in the background.
		/// </summary>
		private void OnSelectedDepositionChanged()
		{
			IsActivateVisible = true;
			UpdateSyncCharge();
			Refresh().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Once ProSync is activated the charge is zero and a top-up defaults to one credit.
		/// </summary>
		private void UpdateSyncCharge()
		{
			if (AutoSyncModel.Status == AutoSyncStatus.Activated)
			{
				ProSyncHours = 0.00m;
				AddToWalletAmountMin = 1;
				AddToWalletAmount = 1;
				return;
			}
			var duration = GetSegmentDuration(); // never negative
			// Hours are rounded to two decimals with Math.Round's default round-half-to-even rule.
			// 1h30m gives 1.50, while 10 seconds gives about 0.0028, rounds to 0.00 and is raised
			// to the 0.01 minimum.
			var roundedHours = Math.Round((decimal) duration.TotalHours, 2);
			if (duration > TimeSpan.Zero && roundedHours == 0)
			{
				// Minimum charge of 0.01 hours if duration > 0
				roundedHours = 0.01m;
			}
			ProSyncHours = roundedHours;
			// The minimum top-up covers the shortfall in whole credits. With 1.50 hours and a
			// balance of 0.25 it is the ceiling of 1.25, which is 2; a balance that already covers
			// the hours gives 0.
			AddToWalletAmountMin = Math.Max(0, (int) Math.Ceiling(ProSyncHours - WalletBalance));
			AddToWalletAmount = AddToWalletAmountMin;
		}

		public OblaRo.Transcripts.ITranscriptToolkit TranscriptToolkit { get; }

		public OblaRo.Services.ICaseContext CaseContext { get; }

		public IAutoSyncViewModel AutoSyncModel { get; }

		public string EntitlementsCaption
		{
			get => _entitlementsCaption;
			set => Notifier.SetProperty(ref _entitlementsCaption, value, nameof(EntitlementsCaption));
		}

		public bool HasLoadedPricing
		{
			get => _hasLoadedPricing;
			set
			{
				// The dependent captions and CanActivate flags are raised only when SetProperty
				// reports a change.
				if (!Notifier.SetProperty(ref _hasLoadedPricing, value, out _, true, nameof(HasLoadedPricing)))
				{
					return;
				}
				OnPropertyChanged(nameof(AddToWalletPricePerCaption));
				OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
				OnPropertyChanged(nameof(OnDemandPricePerCaption));
				OnPropertyChanged(nameof(OnDemandSubtotalCaption));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(HasLoadedPricing));
			}
		}

		public bool HasLoadedWalletBalance
		{
			get => _hasLoadedWalletBalance;
			set
			{
				if (!Notifier.SetProperty(ref _hasLoadedWalletBalance, value, out _, true, nameof(HasLoadedWalletBalance)))
				{
					return;
				}
				OnPropertyChanged(nameof(WalletBalanceCaption));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(HasLoadedWalletBalance));
			}
		}

		/// <summary>
		/// Compares license keys only, so the same key with a different password counts as the same
		/// license.
		/// </summary>
		public bool IsDifferentWalletLicense => WalletLicenseParams.LicenseKey != ActiveLicenseParams.LicenseKey;

		public string ActiveLicenseIdMasked
		{
			get => _activeLicenseIdMasked;
			set => Notifier.SetProperty(ref _activeLicenseIdMasked, value, nameof(ActiveLicenseIdMasked));
		}

		public string WalletLicenseIdMasked
		{
			get => _creditLicenseIdMasked;
			set => Notifier.SetProperty(ref _creditLicenseIdMasked, value, nameof(WalletLicenseIdMasked));
		}

		public decimal WalletBalance
		{
			get => _walletBalance;
			set
			{
				if (!Notifier.SetProperty(ref _walletBalance, value, out _, true, nameof(WalletBalance)))
				{
					return;
				}
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(WalletBalanceAfterDeduct));
				OnPropertyChanged(nameof(IsWalletBalanceInsufficient));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(WalletBalanceCaption));
				OnPropertyChanged(nameof(WalletBalance));
			}
		}

		/// <summary>
		/// Shows dashes until a balance read succeeds.
		/// </summary>
		public string WalletBalanceCaption => !HasLoadedWalletBalance ? "––.––" : $"{WalletBalance:N2}";

		public int AddToWalletAmount
		{
			get => _addToWalletAmount;
			set
			{
				// The amount passes through Constrain with bounds 1 and 1000 before it is stored
				// and priced.
				value = value.Constrain(1, 1000);
				if (!Notifier.SetProperty(ref _addToWalletAmount, value, out _, true, nameof(AddToWalletAmount)))
				{
					return;
				}
				// Picks the credit tier whose range holds the amount, where an empty QtyMax means
				// no upper bound. With tiers 1–9 and 10 upward, an amount of 25 uses the second
				// tier; if no tier matches, the price falls back to 10.
				var tier = Products.FirstOrDefault(p => p.Kind == OblaRo.Web.Contracts.V1.Catalog.ProductKindDto.Credit)?.Prices[0]
				   ?.Tiers?.FirstOrDefault(t => t.QtyMin <= value && (!t.QtyMax.HasValue || t.QtyMax >= value));
				AddToWalletPricePer = tier?.Amount ?? 10m;
				OnPropertyChanged(nameof(IsAddToWalletInsufficient));
				OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
				OnPropertyChanged(nameof(WalletBalanceAfterAdd));
				OnPropertyChanged(nameof(AddToWalletAmount));
			}
		}

		public int AddToWalletAmountMin
		{
			get => _addToWalletAmountMin;
			set
			{
				if (!Notifier.SetProperty(ref _addToWalletAmountMin, value, out _, true, nameof(AddToWalletAmountMin)))
				{
					return;
				}
				OnPropertyChanged(nameof(AddToWalletAmountMin));
			}
		}

		public string AddToWalletSubtotalCaption => !HasLoadedPricing ? "$––.––" : $"${AddToWalletPricePer * AddToWalletAmount:N2}";

		public decimal AddToWalletPricePer
		{
			get => _walletPurchaseRate;
			set
			{
				if (!Notifier.SetProperty(ref _walletPurchaseRate, value, out _, true, nameof(AddToWalletPricePer)))
				{
					return;
				}
				OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
				OnPropertyChanged(nameof(AddToWalletPricePerCaption));
				OnPropertyChanged(nameof(AddToWalletPricePer));
			}
		}

		public string AddToWalletPricePerCaption
		{
			get
			{
				if (!HasLoadedPricing)
				{
					return "––.––";
				}
				// Whole prices show without decimals: 12.50 shows "$12.50" and 15.00 shows "$15".
				// A price of 15.004 also shows "$15" because its fraction is below 0.01.
				if (AddToWalletPricePer - (int) AddToWalletPricePer >= 0.01m)
				{
					return $"${AddToWalletPricePer:N2}";
				}
				return $"${AddToWalletPricePer:N0}";
			}
		}

		public TimeSpan ProSyncDuration => TimeSpan.FromHours((double) ProSyncHours);

		public decimal ProSyncHours
		{
			get => _proSyncHours;
			set
			{
				if (!Notifier.SetProperty(ref _proSyncHours, value, out _, true, nameof(ProSyncHours)))
				{
					return;
				}
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(IsProSyncHoursValid));
				OnPropertyChanged(nameof(IsAddToWalletInsufficient));
				OnPropertyChanged(nameof(WalletBalanceAfterAdd));
				OnPropertyChanged(nameof(OnDemandSubtotalCaption));
				OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
				OnPropertyChanged(nameof(WalletBalanceAfterDeduct));
				OnPropertyChanged(nameof(IsWalletBalanceInsufficient));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(ProSyncDuration));
				OnPropertyChanged(nameof(ProSyncHoursCaption));
				OnPropertyChanged(nameof(ProSyncHours));
			}
		}

		public string ProSyncHoursCaption
		{
			get
			{
				if (!IsProSyncHoursValid)
				{
					return "––.––";
				}
				// The same rule applies to hours: 1.50 shows "1.50" and 2.00 shows "2".
				if (ProSyncHours - (int) ProSyncHours >= 0.01m)
				{
					return $"{ProSyncHours:N2}";
				}
				return $"{ProSyncHours:N0}";
			}
		}

		/// <summary>
		/// Every activation and on-demand purchase needs at least 0.01 hours.
		/// </summary>
		public bool IsProSyncHoursValid => ProSyncHours >= 0.01m;

		public string OnDemandSubtotalCaption => !HasLoadedPricing ? "$––.––" : $"${OnDemandPricePer * ProSyncHours:N2}";

		public decimal OnDemandPricePer
		{
			get => _onDemandPricePer;
			set
			{
				if (!Notifier.SetProperty(ref _onDemandPricePer, value, out _, true, nameof(OnDemandPricePer)))
				{
					return;
				}
				OnPropertyChanged(nameof(OnDemandSubtotalCaption));
				OnPropertyChanged(nameof(OnDemandPricePerCaption));
				OnPropertyChanged(nameof(OnDemandPricePer));
			}
		}

		public string OnDemandPricePerCaption
		{
			get
			{
				if (!HasLoadedPricing)
				{
					return "––.––";
				}
				if (OnDemandPricePer - (int) OnDemandPricePer >= 0.01m)
				{
					return $"${OnDemandPricePer:N2}";
				}
				return $"${OnDemandPricePer:N0}";
			}
		}

		public decimal WalletBalanceAfterAdd => WalletBalance + AddToWalletAmount;

		/// <summary>
		/// Takes the absolute difference, so a balance of 1.00 against 1.50 hours shows 0.50, the
		/// same as 2.00 against 1.50. IsWalletBalanceInsufficient tells the two cases apart.
		/// </summary>
		public decimal WalletBalanceAfterDeduct => Math.Abs(WalletBalance - ProSyncHours);

		public bool IsWalletBalanceInsufficient => WalletBalance < ProSyncHours;

		/// <summary>
		/// True when even topping up by AddToWalletAmount leaves less than the hours needed.
		/// </summary>
		public bool IsAddToWalletInsufficient => WalletBalanceAfterAdd < ProSyncHours;

		/// <summary>
		/// Paying by credits needs enough balance, a valid charge, loaded pricing and balance, and
		/// no activation in progress.
		/// </summary>
		public bool CanActivateUsingWallet => !IsProSyncActivationPending && !IsWalletBalanceInsufficient && IsProSyncHoursValid && HasLoadedPricing && HasLoadedWalletBalance;

		/// <summary>
		/// Entitlement use needs no loaded balance, only an entitlement, loaded pricing, a valid
		/// charge and no activation in progress.
		/// </summary>
		public bool CanActivateUsingEntitlement => !IsProSyncActivationPending && IsProSyncHoursValid && HasEntitlements && HasLoadedPricing;

		/// <summary>
		/// On-demand is also blocked while another on-demand checkout is pending.
		/// </summary>
		public bool CanActivateOnDemand => !IsProSyncActivationPending && !IsOnDemandPurchasePending && IsProSyncHoursValid && HasLoadedPricing;

		public bool HasEntitlements => !Entitlements.IsEmpty;

		public bool HasValidSegments
		{
			get => _hasValidSegments;
			set
			{
				if (!Notifier.SetProperty(ref _hasValidSegments, value, out _, true, nameof(HasValidSegments)))
				{
					return;
				}
				OnPropertyChanged(nameof(HasValidSegments));
			}
		}

		public bool IsProSyncActivationPending
		{
			get => _isProSyncActivationPending;
			set
			{
				if (!Notifier.SetProperty(ref _isProSyncActivationPending, value, out _, true, nameof(IsProSyncActivationPending)))
				{
					return;
				}
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(IsProSyncActivationPending));
			}
		}

		public bool IsWebApiUnavailable
		{
			get => _isWebApiUnavailable;
			set => Notifier.SetProperty(ref _isWebApiUnavailable, value, nameof(IsWebApiUnavailable));
		}

		public string WebApiError
		{
			get => _webApiError;
			set => Notifier.SetProperty(ref _webApiError, value, nameof(WebApiError));
		}

		public bool IsOnDemandPurchasePending
		{
			get => _isOnDemandPurchasePending;
			set
			{
				if (!Notifier.SetProperty(ref _isOnDemandPurchasePending, value, out _, true, nameof(IsOnDemandPurchasePending)))
				{
					return;
				}
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(IsPurchasePending));
				OnPropertyChanged(nameof(IsOnDemandPurchasePending));
			}
		}

		public bool IsAddToWalletPurchasePending
		{
			get => _isAddToWalletPurchasePending;
			set
			{
				if (!Notifier.SetProperty(ref _isAddToWalletPurchasePending, value, out _, true, nameof(IsAddToWalletPurchasePending)))
				{
					return;
				}
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(IsPurchasePending));
				OnPropertyChanged(nameof(IsAddToWalletPurchasePending));
			}
		}

		public OblaRo.Web.Contracts.V1.Commerce.IntentDto? OnDemandCheckout
		{
			get => _onDemandCheckout;
			set => Notifier.SetProperty(ref _onDemandCheckout, value, nameof(OnDemandCheckout));
		}

		public OblaRo.Web.Contracts.V1.Commerce.IntentDto? AddToWalletCheckout
		{
			get => _addToWalletCheckout;
			set => Notifier.SetProperty(ref _addToWalletCheckout, value, nameof(AddToWalletCheckout));
		}

		public bool IsPurchasePending => IsOnDemandPurchasePending || IsAddToWalletPurchasePending;

		public ActivationMethod ActivationType
		{
			get => _activationType;
			set
			{
				if (!Notifier.SetProperty(ref _activationType, value, out _, true, nameof(ActivationType)))
				{
					return;
				}
				OnPropertyChanged(nameof(IsActivationTypeCredits));
				OnPropertyChanged(nameof(IsActivationTypeOnDemand));
				OnPropertyChanged(nameof(IsActivationTypeEntitlement));
				OnPropertyChanged(nameof(ActivationType));
			}
		}

		/// <summary>
		/// The three type flags act as radio buttons. Setting one true switches ActivationType,
		/// while setting it false changes nothing but still raises the notification, so the bound
		/// control shows the current value again.
		/// </summary>
		public bool IsActivationTypeOnDemand
		{
			get => ActivationType == ActivationMethod.OnDemand;
			set
			{
				if (value)
				{
					ActivationType = ActivationMethod.OnDemand;
				}
				OnPropertyChanged(nameof(IsActivationTypeOnDemand));
			}
		}

		public bool IsActivationTypeCredits
		{
			get => ActivationType == ActivationMethod.Credits;
			set
			{
				if (value)
				{
					ActivationType = ActivationMethod.Credits;
				}
				OnPropertyChanged(nameof(IsActivationTypeCredits));
			}
		}

		public bool IsActivationTypeEntitlement
		{
			get => ActivationType == ActivationMethod.Entitlement;
			set
			{
				if (value)
				{
					ActivationType = ActivationMethod.Entitlement;
				}
				OnPropertyChanged(nameof(IsActivationTypeEntitlement));
			}
		}

		/// <summary>
		/// The three panel flags are exclusive when one turns true, because the others are set
		/// false. Setting a flag false does not cascade, so the nested setter calls stop after one
		/// level.
		/// </summary>
		public bool IsAddToWalletVisible
		{
			get => _isAddToWalletVisible;
			set
			{
				if (!Notifier.SetProperty(ref _isAddToWalletVisible, value, out _, true, nameof(IsAddToWalletVisible)))
				{
					return;
				}
				if (value)
				{
					IsActivateVisible = false;
					IsPricingVisible = false;
				}
				OnPropertyChanged(nameof(IsAddToWalletVisible));
			}
		}

		public bool IsActivateVisible
		{
			get => _isActivateVisible;
			set
			{
				if (!Notifier.SetProperty(ref _isActivateVisible, value, out _, true, nameof(IsActivateVisible)))
				{
					return;
				}
				if (value)
				{
					IsPricingVisible = false;
					IsAddToWalletVisible = false;
				}
				OnPropertyChanged(nameof(IsActivateVisible));
			}
		}

		public bool IsPricingVisible
		{
			get => _isPricingVisible;
			set
			{
				if (!Notifier.SetProperty(ref _isPricingVisible, value, out _, true, nameof(IsPricingVisible)))
				{
					return;
				}
				if (value)
				{
					IsActivateVisible = false;
					IsAddToWalletVisible = false;
				}
				OnPropertyChanged(nameof(IsPricingVisible));
			}
		}

		public string BannerMessage
		{
			get => _bannerMessage;
			set
			{
				if (!Notifier.SetProperty(ref _bannerMessage, value, out _, true, nameof(BannerMessage)))
				{
					return;
				}
				OnPropertyChanged(nameof(HasBannerMessage));
				OnPropertyChanged(nameof(BannerMessage));
			}
		}

		public bool HasBannerMessage => !string.IsNullOrWhiteSpace(BannerMessage);

		/// <summary>
		/// A new deposition runs OnSelectedDepositionChanged before its own notification, which
		/// recomputes the charge and starts Refresh.
		/// </summary>
		public OblaRo.Models.Deposition? SelectedDeposition
		{
			get => _selectedDeposition;
			set
			{
				if (!Notifier.SetProperty(ref _selectedDeposition, value, out _, true, nameof(SelectedDeposition)))
				{
					return;
				}
				OnSelectedDepositionChanged();
				OnPropertyChanged(nameof(SelectedDeposition));
			}
		}

		/// <summary>
		/// Values for ActivationType; OnDemand stays in effect until the first balance read picks a
		/// type.
		/// </summary>
		public enum ActivationMethod
		{
			OnDemand = 0,
			Credits = 1,
			Entitlement = 2,
		}
	}
}
