/*
 * Sets out the ProSync activation flow for a deposition. It derives a subject id, plans an
 * activation against a wallet and a credit amount, and performs the activation through one of
 * three overloads. It then checks whether ProSync is active for a duration or still pending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Services
{
    public interface IFeatureActivationService
    {
        string GetFeatureActivationSubjectId(Deposition depo);

        FeatureActivationPlanDto GetProSyncFeatureActivationPlan(Deposition depo, bool isOnDemand, TimeSpan duration, decimal credits, string walletId);

        Task<decimal> ActivateProSync(Deposition depo, TimeSpan duration, decimal credits, string walletId, CancellationToken ct = default);

        Task ActivateProSync(Deposition depo, FeatureActivationOutcomeDto outcome, CancellationToken ct = default);

        Task ActivateProSync(
            Deposition depo,
            TimeSpan duration,
            decimal credits,
            string walletId,
            string entitlementPolicyId,
            decimal quantity,
            decimal value,
            CancellationToken ct = default
        );

        Task<FeatureActivationValidationResult> IsProSyncActivated(Deposition depo, TimeSpan duration, CancellationToken ct = default);

        /// <summary>
        /// Intent is declared nullable, so callers must handle a missing intent whatever Pending
        /// holds.
        /// </summary>
        Task<(bool Pending, IntentDto? Intent)> IsProSyncActivationPending(Deposition depo);
    }
}
