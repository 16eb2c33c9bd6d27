/*
 * Immutable snapshot of one license check: the provider that produced it, its LicenseState flags,
 * and optional details such as the masked key, expiry, ids, customer, SKU and diagnostics. The
 * three shorter constructors chain to the full one and fill the omitted details with null. The
 * full constructor guards that the provider is not null.
 */
using OblaRo.Models;

using System;


namespace OblaRo.Licensing;

/// <summary>
/// Because this is a readonly struct it cannot change in place. The service therefore assigns the
/// values returned by SetState, AddStateFlag and SetEulaAccepted.
/// </summary>
public readonly struct LicenseStatus
{
    /// <summary>
    /// The state starts as Unknown, which LicenseService reports as Flag_IsNotFound when nothing
    /// better is found.
    /// </summary>
    public LicenseStatus(
        ILicenseProviderInfo provider, 
        string? diagnosticCode = null, string? diagnosticMessage = null)
        : this(provider, 
              state:             LicenseState.Unknown,
              licenseKeyMasked:  null,
              licenseType:       null,
              expirationDate:   null, 
              installationId:    null, 
              hardwareId:        null, 
              onlineValidationRequiredBefore: null, 
              customer:          null, 
              sku:               null, 
              diagnosticCode, 
              diagnosticMessage)
    { }
    public LicenseStatus(
        ILicenseProviderInfo provider, 
        LicenseState state,
        string? diagnosticCode = null, string? diagnosticMessage = null)
        : this(provider,
              state             : state,
              licenseKeyMasked  : null,
              licenseType       : null,
              expirationDate    : null,
              installationId    : null,
              hardwareId        : null,
              onlineValidationRequiredBefore: null,
              customer          : null,
              sku               : null,
              diagnosticCode,
              diagnosticMessage)
    { }
    /// <summary>
    /// Takes a non-nullable expiry and stores it as nullable, so HasExpiration decides whether the
    /// value counts as a real expiry.
    /// </summary>
    public LicenseStatus(
        ILicenseProviderInfo provider, 
        LicenseState state, 
        string? licenseKeyMasked, 
        string? licenseType, 
        DateTime expirationDate)
        : this(provider, 
              state: state, 
              licenseKeyMasked: licenseKeyMasked, 
              licenseType: licenseType, 
              expirationDate: expirationDate, 
              installationId: null, 
              hardwareId: null, 
              onlineValidationRequiredBefore: null, 
              customer: null, 
              sku: null, 
              diagnosticCode: null, 
              diagnosticMessage: null)
    { }
    public LicenseStatus(
        ILicenseProviderInfo provider,
        LicenseState state,
        string? licenseKeyMasked,
        string? licenseType,
        DateTime? expirationDate,
        string? installationId,
        string? hardwareId,
        DateTime? onlineValidationRequiredBefore,
        OblaRo.Models.ICustomerInfo? customer,
        Sku? sku,
        string? diagnosticCode, string? diagnosticMessage)
    {
        Guard.IsNotNull(provider);
       
        State = state;
        Provider = provider;
        ExpirationDate = expirationDate;
        OnlineValidationRequiredBefore = onlineValidationRequiredBefore;
        HardwareId = hardwareId;
        InstallationId = installationId;
        LicenseKeyMasked = licenseKeyMasked;
        LicenseType = licenseType;
        DiagnosticCode = diagnosticCode;
        DiagnosticMessage = diagnosticMessage;
        Customer = customer;
        Sku = sku;
    }


    public LicenseState State { get; }
    public ILicenseProviderInfo Provider { get; }
    public string? LicenseType { get; }
    public string? LicenseKeyMasked { get; }
    public DateTime? ExpirationDate { get; }
    public DateTime? OnlineValidationRequiredBefore { get; }
    public string? HardwareId { get; }
    public string? InstallationId { get; }
    public ICustomerInfo? Customer { get; }
    public Sku? Sku { get; }

    /// <summary>
    /// DateTime.MinValue and DateTime.MaxValue count as no expiry. Example: an expiry of
    /// DateTime.MaxValue gives false, while any date strictly between the two gives true.
    /// </summary>
    public bool HasExpiration => ExpirationDate is DateTime e && e > DateTime.MinValue && e < DateTime.MaxValue;
    /// <summary>
    /// A null, empty or whitespace-only id counts as absent.
    /// </summary>
    public bool HasInstallationId => !string.IsNullOrWhiteSpace(InstallationId);

    public string? DiagnosticCode { get; }
    public string? DiagnosticMessage { get; }
}
