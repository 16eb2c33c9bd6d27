namespace OblaRo.Web.Contracts.Auth;

// Sign-in to the web API: a challenge signed with the client's key, exchanged for a token bound
// to that key.

/// <summary>
/// A license key and the license provider that issued it.
/// </summary>
public record LicenseKeyDto(string Key, string Provider);

/// <summary>
/// An installation's id with the license provider that knows it.
/// </summary>
public record InstallKeyDto(string Key, string Provider);

/// <summary>
/// The client's public key as a JSON Web Key (kty, crv and the point's coordinates, base64url).
/// </summary>
public record ClientJwk(string Kty, string Crv, string X, string Y);

public record CreateAuthChallenge(LicenseKeyDto LicenseKey);

public record ChallengeResponse(string Nonce);

/// <summary>
/// The challenge's nonce and its signature (ES256, base64url).
/// </summary>
public record ChallengeProof(string Nonce, string Signature);

public record ExchangeToken(LicenseKeyDto LicenseKey, InstallKeyDto InstallKey, string AppVersion, ClientJwk Jwk,
    ChallengeProof Proof, string? ClientAttestation, string? ClientAttestationPop);

public record TokenResponse(string AccessToken);
