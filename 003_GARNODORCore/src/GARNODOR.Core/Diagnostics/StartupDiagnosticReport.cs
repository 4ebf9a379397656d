/*
 * Snapshot of environment details gathered at startup, with paths and versions as strings and any
 * further items in Values.
 */
namespace GARNODOR.Core.Diagnostics;

public sealed class StartupDiagnosticReport
{
    /// <summary>
    /// Set to the UTC time the object is constructed unless the initializer supplies a value.
    /// </summary>
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
    public string ApplicationVersion { get; init; } = "";
    public string OperatingSystem { get; init; } = "";
    public string RuntimeVersion { get; init; } = "";
    public string BaseDirectory { get; init; } = "";
    public string DatabasePath { get; init; } = "";
    public string PreferencesPath { get; init; } = "";
    public string LogDirectory { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
}
