/*
 * Adds one Validate call, with an extended-validation switch, to the file license contract.
 */
namespace OblaRo.Licensing.SoftwareKey;

public interface ISoloLicense : IFileLicense
{
    bool Validate(bool extendedValidation);
}
