/*
 * Shows the bundled third-party software list and the license of one chosen entry. When the view
 * appears, a background task waits briefly, then reads a JSON file from the install folder's
 * Assets folder. It deserializes the file and publishes the entries through Software. Failures are
 * logged as warnings instead of being shown. ShowLicense and HideLicense set or clear
 * SelectedSoftware and raise HasSelectedSoftware themselves, because the SelectedSoftware setter
 * does not notify that property.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Formats;
using OblaRo.Models;
using OblaRo.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IThirdPartySoftwareViewModel))] 
public class ThirdPartySoftwareViewModel
    : DialogViewModelBase, IThirdPartySoftwareViewModel
{
    ThirdPartySoftware _selectedSoftware;

    public ThirdPartySoftwareViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Third Party Software";
    }

    public void ShowLicense(ThirdPartySoftware software)
    {
        // Literal backslash-n sequences in the stored text become real line breaks, and a null
        // license becomes empty. The change is made on the passed entry itself.
        software.License = software.License?.Replace("\\n", Str.Nl) ?? string.Empty;
        SelectedSoftware  = software;
        OnPropertyChanged(nameof(HasSelectedSoftware));
    }

    public void HideLicense()
    {
        SelectedSoftware = null;
        OnPropertyChanged(nameof(HasSelectedSoftware));
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        Task.Run(async () =>
        {
            await Task.Delay(100); // just a bit of breathing room
            try
            {
                var path = Path.Combine(OblaRoContext.Paths.InstallFolder, "Assets", "third-party-software.json");

                var jser = new JsonSerializer();
                var text = File.ReadAllText(path);
                var software = jser.DeserializeObject<ThirdPartySoftwares>(text);

                // If the file yields null or has no Software list, the previous Software value is
                // kept.
                if(software?.Software != null)
                {
                    Software = software.Software.AsReadOnlyArray();
                    // Software is a plain auto-property, so its change notification must be raised
                    // here by hand.
                    OnPropertyChanged(nameof(Software));
                }
            }
            catch(Exception x)
            {
                // Read and parse errors are caught inside the task, so HandleFaulted only sees
                // faults from outside this block.
                Log.Warning(x.ToString(), LogAspect.App_Events);
            }
        }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    public IReadOnlyArray<ThirdPartySoftware> Software { get; set; }

    public ThirdPartySoftware SelectedSoftware
    {
        get => _selectedSoftware;
        set => Notifier.SetProperty(ref _selectedSoftware, value);
    }

    public bool HasSelectedSoftware => SelectedSoftware != null;
}
