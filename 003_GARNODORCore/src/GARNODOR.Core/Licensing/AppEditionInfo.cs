using System.Reflection;

namespace GARNODOR.Core.Licensing;

/// <summary>
/// Reads the build edition written into the entry assembly's metadata.
/// </summary>
public static class AppEditionInfo
{
    /// <summary>
    /// Assembly metadata key "AppEdition" (e.g. Cloud, Pro, Ultra); defaults to Pro.
    /// </summary>
    public static string Edition => Assembly.GetEntryAssembly()?
                                       .GetCustomAttributes<AssemblyMetadataAttribute>()
                                       .FirstOrDefault(a => a.Key == "AppEdition")?.Value
                                   is { } fromBuild && !string.IsNullOrWhiteSpace(fromBuild)
        ? fromBuild
        : "Pro";

    /// <summary>Display branding (GARNODOR-Cloud for Cloud, GARNODOR-Pro for Pro, …).</summary>
    public static string ProductName => LicenseEditions.DisplayName(Edition);

    /// <summary>Per-user data folder for console and app state.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductName);

    /// <summary>Assembly major version (4, 5, …). Surfaced in About UIs.</summary>
    public static int MajorVersion => Assembly.GetEntryAssembly()?.GetName().Version?.Major ?? 0;
}
