/*
 * Exposes the assembly version trimmed to major.minor.build, read once at type initialization;
 * throws if the assembly has none.
 */
namespace Toolbox.Core;

/// <summary>The installed version as major.minor.build.</summary>
public static class HostVersion
{
    public static Version Current { get; } = Read();

    private static Version Read()
    {
        var version = typeof(HostVersion).Assembly.GetName().Version ?? throw new InvalidOperationException("Missing host version.");
        return new Version(version.Major, version.Minor, version.Build);
    }
}
