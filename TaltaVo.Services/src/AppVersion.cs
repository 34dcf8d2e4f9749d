using System.Reflection;

namespace TaltaVo.Services;

/// The app's version, read once from the assembly. The MSBuild properties are
/// the single place to bump it for a release.
public static class AppVersion
{
    /// Short form for logs and compact UI: "0.8.3".
    public static string Short { get; } = typeof(AppVersion).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// Full form including the prerelease tag (AssemblyInformationalVersion):
    /// "0.8.3-beta.4". What About shows.
    public static string Informational { get; } =
        typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? Short;

    /// The desktop OS: "macOS major.minor[.build]" on macOS, otherwise the
    /// runtime's own OS version string.
    public static string Os { get; } = MakeOs();

    private static string MakeOs()
    {
        // On macOS the version comes from Environment.OSVersion; a Build of zero is left out,
        // giving "macOS 14.5" instead of "macOS 14.5.0".
        var v = Environment.OSVersion.Version;
        return OperatingSystem.IsMacOS()
            ? v.Build > 0 ? $"macOS {v.Major}.{v.Minor}.{v.Build}" : $"macOS {v.Major}.{v.Minor}"
            : Environment.OSVersion.VersionString;
    }
}
