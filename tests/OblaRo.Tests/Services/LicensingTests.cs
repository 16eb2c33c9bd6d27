using System.Security.Cryptography;
using System.Text;
using OblaRo.IO;
using OblaRo.Licensing;
using Xunit;

namespace OblaRo.Tests.Services;

/// <summary>
/// The licence file provider accepts only a file signed with the key the program holds.
/// </summary>
public class LicensingTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblaro-licence-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    private OcLicFileLicenseProvider CreateProvider()
        => new(null!, new Paths(null!, null!) { MachineStorageFolder = _folder }, null!);

    [Fact]
    public void Missing_licence_file_is_not_found()
    {
        var status = CreateProvider().ValidateLicense();

        Assert.False(status.IsActive());
        Assert.Equal(LicenseState.Flag_IsNotFound, status.State);
    }

    [Theory]
    [InlineData("not a licence")]
    [InlineData("signedByOtherKey")]
    [InlineData("payloadChanged")]
    public void Tampered_licence_file_is_refused(string kind)
    {
        // A well-formed licence signed with a key made here, which the program does not hold.
        var payload = Encoding.UTF8.GetBytes(
            "{\"Version\":1,\"Name\":\"A\",\"Email\":\"a@example.com\",\"Organization\":\"O\",\"SkuName\":\"X\",\"SkuCode\":1," +
            "\"IssuedOn\":\"2020-01-01T00:00:00\"}");
        using var rsa = RSA.Create(2048);
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (kind == "payloadChanged")
            payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("\"A\"", "\"B\""));
        var text = kind == "not a licence"
            ? kind
            : Convert.ToBase64String(payload) + "\n" + Convert.ToBase64String(signature);
        var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".oclic");
        File.WriteAllText(source, text);
        try
        {
            var provider = CreateProvider();
            var param = new LicenseActivationParameters(LicenseActivationMethod.OcLicFile, null!, null!, null!, null, null, source);

            var status = provider.Activate(param);

            Assert.False(status.IsActive());
            Assert.Equal(LicenseState.Flag_IsLicenseFileInvalid, status.State);
            Assert.False(provider.ValidateLicense().IsActive());
        }
        finally
        {
            File.Delete(source);
        }
    }

    public static TheoryData<LicenseProvider> UnavailableProviders => new()
    {
        new Oc30NameKeyLicenseProvider(null!, null!, null!),
        new Oc30EmailKeyLicenseProvider(null!, null!, null!),
        new OverrideLicenseProvider(null!, null!, null!),
    };

    [Theory]
    [MemberData(nameof(UnavailableProviders))]
    public void Provider_without_a_licence_scheme_refuses(LicenseProvider provider)
    {
        Assert.False(provider.ValidateLicense().IsActive());
        Assert.False(provider.Activate(LicenseActivationParameters.Emergency()).IsActive());
    }

    private SoloOnlineLicenseProvider CreateSoloProvider()
        => new(null!, new Paths(null!, null!) { UserStorageFolder = _folder, MachineStorageFolder = _folder }, null!);

    [Theory]
    [InlineData("not a number", "password", LicenseState.Inactive_KeyOrPasswordInvalid)]
    [InlineData("12345", " ", LicenseState.Inactive_KeyOrPasswordInvalid)]
    [InlineData("12345", "password", LicenseState.Inactive_ServerInaccessible)]
    public void Online_activation_needs_the_licence_server(string licenseId, string password, LicenseState expected)
    {
        var provider = CreateSoloProvider();
        var param = new LicenseActivationParameters(LicenseActivationMethod.SoloOnline, null!, licenseId, password, null, null, null!);

        var status = provider.Activate(param);

        Assert.Equal(expected, status.State);
        Assert.Equal(LicenseState.Inactive_NoLicense, provider.ValidateLicense().State);
    }
}
