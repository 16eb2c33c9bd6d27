using System.Security.Cryptography;
using System.Text;
using Moq;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.ViewModels;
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

/// <summary>
/// The Windows program's edition as GaldaVia's <c>WindowsSkuInfo</c> (a net48 class the tests can't load)
/// lists it: the retail SKU with its online contact, help links and updates, and the licence
/// providers the program holds.
/// </summary>
internal static class WindowsEdition
{
    public static readonly Feature[] Features =
    [
        Feature.Contact_Online, Feature.HelpLinks_OnlineDynamic, Feature.HelpLinks_OnlineStatic, Feature.Updates_Online,
        Feature.Licensing_Provider_OcLic, Feature.Licensing_Provider_SoloOffline,
        Feature.Licensing_Provider_SoloOnline, Feature.Licensing_Provider_OfflineEmergency,
    ];

    /// <summary>Gives <see cref="Globals"/> the edition, as the setup does, with <paramref name="features"/> (by default its own).</summary>
    public static void Init(params Feature[] features)
    {
        var sku = new Mock<ISkuInfo>();
        sku.Setup(s => s.Sku).Returns(Constants.RetailSku);
        sku.Setup(s => s.ProductName).Returns("OblaRo");
        sku.Setup(s => s.Features).Returns(features.Length > 0 ? features : Features);
        Globals.Init(sku.Object, false);
    }
}

/// <summary>
/// The licence jobs of the menus and the activation dialog, through the commands, view model and
/// licence service the program registers, with the Windows program's edition; the SoftwareKey
/// stand-in refuses.
/// </summary>
[Collection(nameof(Jobs.MvxContainer))]
public class LicenseJobTests
{
    [Fact]
    public async Task Manage_release_and_online_activation_end_in_the_providers_refusals()
    {
        WindowsEdition.Init();
        await using var host = new Jobs.CaseJobHost();
        var messages = new List<string>();
        host.Navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns((IMessageBoxConfig? config) =>
        {
            var dialog = new Mock<IMessageBoxViewModel> { DefaultValue = DefaultValue.Mock }.SetupAllProperties();
            dialog.Object.Message = config?.Message!;
            dialog.Setup(d => d.ShowDialog()).Callback(() => messages.Add(dialog.Object.Message)).ReturnsAsync(DialogResult.Yes);
            dialog.Setup(d => d.ShowUntilCompleted(It.IsAny<Action>(), It.IsAny<bool>())).Returns((Action work, bool _) => Task.Run(work));
            return dialog.Object;
        });
        // The licence service the commands hold: MvvmCross's container carries the registrations into its own.
        var licensing = MvvmCross.Mvx.IoCProvider!.Resolve<ILicenseService>();

        await host.Manager.Commands.ManageLicenses.Execute(null!);
        Assert.IsType<SoloOnlineLicenseProvider>(licensing.DefaultProvider);
        Assert.Equal("Unable to open online license portal.", messages.Last());

        await host.Manager.Commands.ReleaseLicense.Execute();
        Assert.Equal("OblaRo was unable to deactivate your license." + Str.Nl2 + "Please check your Internet connection.", messages.Last());

        await licensing.Activate(new LicenseActivationParameters(LicenseActivationMethod.SoloOnline, null!, "12345", "password", null, null, null!));
        Assert.Equal("Unknown error (9101)", licensing.Status.GetMessage());
    }

    [Fact]
    public async Task Phone_activation_shows_this_systems_request_codes_and_refuses_the_response_codes()
    {
        WindowsEdition.Init();
        await using var host = new Jobs.CaseJobHost();
        var licensing = MvvmCross.Mvx.IoCProvider!.Resolve<ILicenseService>();
        await licensing.Validate();

        // The activation dialog; the user chooses "Activate with offline codes".
        var dialog = (LicenseActivationViewModel)MvvmCross.Mvx.IoCProvider.Resolve<ILicenseActivationViewModel>();
        dialog.ActivateUsingOfflineCodes = true;

        Assert.Matches("^[0-9]+$", dialog.OfflineRequestCode);
        Assert.Matches("^[0-9]+$", dialog.OfflineRequestCode2);
        // Opened again on the same system, the dialog shows the same codes.
        var again = (LicenseActivationViewModel)MvvmCross.Mvx.IoCProvider.Resolve<ILicenseActivationViewModel>();
        again.ActivateUsingOfflineCodes = true;
        Assert.Equal((dialog.OfflineRequestCode, dialog.OfflineRequestCode2), (again.OfflineRequestCode, again.OfflineRequestCode2));

        // The codes the user was given on the phone.
        (dialog.LicenseKey, dialog.Password) = ("12345", "password");
        (dialog.OfflineResponseCode, dialog.OfflineResponseCode2) = ("123456789", "987654321");
        await dialog.ActivateLicense();

        Assert.IsType<SoloOfflineLicenseProvider>(licensing.Status.Provider);
        Assert.Equal(LicenseState.Inactive_NoLicense, licensing.Status.State);
        Assert.Equal("Unknown error", licensing.Status.GetMessage());
        Assert.False(dialog.IsActivated);
    }
}
