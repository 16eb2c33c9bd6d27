using System.Runtime.InteropServices;

namespace OblaRo;

/// <summary>
/// The operating system and processor the application runs on, and those it was built for.
/// </summary>
public sealed class PlatformInfo
{
    private PlatformInfo(PlatformDescription runtime, PlatformDescription target)
    {
        Runtime = runtime;
        Target = target;
    }

    public static PlatformInfo Current { get; } = new(PlatformDescription.Running, PlatformDescription.Running);

    /// <summary>
    /// The width of a pointer of the running process, in bits.
    /// </summary>
    public static int Bits => IntPtr.Size * 8;

    public PlatformDescription Runtime { get; }

    public PlatformDescription Target { get; }
}

public sealed class PlatformDescription
{
    private PlatformDescription(OSPlatform os, Architecture architecture, bool isFramework)
    {
        Os = os;
        Architecture = architecture;
        IsNetFramework = isFramework;
    }

    /// <summary>
    /// The platform of the running process.
    /// </summary>
    public static PlatformDescription Running { get; } = new(
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OSPlatform.Windows
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OSPlatform.OSX
        : OSPlatform.Linux,
        RuntimeInformation.ProcessArchitecture,
        RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework", StringComparison.OrdinalIgnoreCase));

    public OSPlatform Os { get; }

    public Architecture Architecture { get; }

    public bool IsNetFramework { get; }

    public bool IsWindows => Os == OSPlatform.Windows;

    public bool IsMacOs => Os == OSPlatform.OSX;

    /// <summary>
    /// True where the user interface is Microsoft's WPF, which runs on .NET Framework on Windows.
    /// </summary>
    public bool IsMicrosoftWpf => IsWindows && IsNetFramework;

    /// <summary>
    /// The name of the operating system, such as "Windows"; with the processor, such as
    /// "Windows-x64".
    /// </summary>
    public string GetName(bool includeArchitecture = false)
    {
        var name = IsWindows ? "Windows" : IsMacOs ? "macOS" : "Linux";
        return includeArchitecture ? $"{name}-{GetArchitectureName()}" : name;
    }

    /// <summary>
    /// The processor, such as "x64"; with the prefix of the operating system, such as "win-x64".
    /// </summary>
    public string GetArchitectureName(bool includePrefix = false)
    {
        var architecture = Architecture.ToString().ToLowerInvariant();
        if (!includePrefix)
        {
            return architecture;
        }

        var prefix = IsWindows ? "win" : IsMacOs ? "osx" : "linux";
        return $"{prefix}-{architecture}";
    }

    public override string ToString() => GetName(true);

    /// <summary>
    /// For the WPF user interface: true where WPF runs through Avalonia XPF, that is anywhere but
    /// on .NET Framework on Windows.
    /// </summary>
    public bool IsAvaloniaXpf => !IsMicrosoftWpf;
}
