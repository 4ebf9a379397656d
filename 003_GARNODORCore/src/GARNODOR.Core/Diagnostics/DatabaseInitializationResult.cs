namespace GARNODOR.Core.Diagnostics;

public sealed class DatabaseInitializationResult
{
    public string DatabasePath { get; init; } = "";
    /// <summary>Migrations that were pending when the run started. Empty means the database was
    /// already current.</summary>
    public IReadOnlyList<string> PendingMigrations { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Can be shorter than PendingMigrations when a run stops partway.
    /// </summary>
    public IReadOnlyList<string> AppliedMigrations { get; init; } = Array.Empty<string>();
    public string? BackupPath { get; init; }
    /// <summary>
    /// Derived from BackupPath, so a null, empty or whitespace path counts as no backup.
    /// </summary>
    public bool BackupCreated => !string.IsNullOrWhiteSpace(BackupPath);
    public bool IntegrityCheckPassed { get; init; }
    public string IntegrityMessage { get; init; } = "";
    public TimeSpan Duration { get; init; }
}
