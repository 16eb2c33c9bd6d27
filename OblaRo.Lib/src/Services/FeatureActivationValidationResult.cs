/*
 * An immutable result of a feature activation check; Error defaults to None when only validity is
 * given.
 */
namespace OblaRo.Services;

public sealed record FeatureActivationValidationResult(bool IsValid, 
                                                       FeatureActivationValidationError Error = FeatureActivationValidationError.None);
