/*
 * Reasons a feature activation token fails validation; None is 0, meaning no error.
 */
namespace OblaRo.Services;

public enum FeatureActivationValidationError
{
    None,
    TokenNotFound,
    TokenInvalid,
    SubjectMismatch,
    ClaimMismatch,
}
