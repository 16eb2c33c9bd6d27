namespace OblaRo;

/// <summary>
/// Options for copying a <see cref="PlatformBase{TSelf}"/>; derived options add the flags of
/// their object type.
/// </summary>
public interface IPlatformObjectCopyOptions
{
}

/// <summary>
/// Options for copying a <see cref="PlatformBase{TSelf}"/>.
/// </summary>
public class PlatformObjectCopyOptions : IPlatformObjectCopyOptions
{
}
