using System.Threading.Tasks;
using OblaRo.Licensing;

namespace OblaRo.Services;

/// <summary>
/// Maintains a record of all licensed users within OblaRo (for some definition).
/// </summary>
public interface ICreditLedger {
	/// <summary>
	/// Gets the number of credits available (recorded) for the given user.
	/// </summary>
	Task<decimal> GetCreditBalance(LicenseActivationParameters param);
	
	/// <summary>
	/// Adds the given amount of credits to the user.
	/// </summary>
	/// <returns>The new amount recorded for the user.</returns>
	Task<decimal> AddCredits(LicenseActivationParameters param, decimal amount);
	
	/// <summary>
	/// Deducts the given amount of credits to the user.
	/// </summary>
	/// <returns>The new amount recorded for the user.</returns>
	Task<decimal> DeductCredits(LicenseActivationParameters param, decimal amount);
}
