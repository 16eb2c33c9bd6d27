/*
 * Audiovisual player settings with an added LavPath, defaulted per processor architecture and
 * carried along by CopyTo.
 */
namespace OblaRo.Settings;

public class LavPlayerSettings : AudiovisualPlayerSettings
{
    private string _lavPath;

    public LavPlayerSettings()
    {
        SetDefaults();
    }

    public override sealed void SetDefaults()
    {
        base.SetDefaults();
        // Gives a relative folder with a trailing slash, such as ./Libraries/lav-<name>/.
        LavPath = "./Libraries/lav-" + Globals.Platform.Runtime.GetArchitectureName(true) + "/";
    }

    public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // Other player settings types receive only the base values.
        if (destination is LavPlayerSettings playerSettings)
        {
            playerSettings.LavPath = LavPath;
        }
    }

    public override AudiovisualPlayerSettings CloneEmpty() => new LavPlayerSettings();

    // ReSharper disable InconsistentNaming
    public string LavPath
    {
        get => _lavPath;
        set => Notifier.SetProperty(ref _lavPath, value);
    }
    // ReSharper restore InconsistentNaming
}
