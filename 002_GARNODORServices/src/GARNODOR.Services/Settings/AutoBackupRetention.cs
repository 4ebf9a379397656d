namespace GARNODOR.Services.Settings;

/// <summary>
/// Which automatic backups the retention setting removes: those older than the backup window,
/// never the newest <see cref="AlwaysKeep"/>. Only files named as automatic backups are
/// touched; "Backup Now" and full backups made by hand are never deleted.
/// </summary>
public static class AutoBackupRetention
{
    public const string FilePrefix = "GARNODOR-AutoBackup-";
    public const int AlwaysKeep = 3;
    public const int MinDays = 1;
    public const int MaxDays = 365;

    public static int ClampDays(int days) => Math.Clamp(days, MinDays, MaxDays);

    public static IEnumerable<(string path, DateTime lastWriteUtc)> FindAutoBackups(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<(string, DateTime)>();
        }

        return Directory.EnumerateFiles(folder, FilePrefix + "*.zip")
            .Select(path => (path, File.GetLastWriteTimeUtc(path)))
            .ToList();
    }

    public static IReadOnlyList<string> SelectForDeletion(string folder, int keepDays, DateTime nowUtc)
    {
        var cutoff = nowUtc.AddDays(-ClampDays(keepDays));
        return FindAutoBackups(folder)
            .OrderByDescending(b => b.lastWriteUtc)
            .Skip(AlwaysKeep)
            .Where(b => b.lastWriteUtc < cutoff)
            .Select(b => b.path)
            .ToList();
    }

    public static int CountForDeletion(string folder, int keepDays, DateTime nowUtc) =>
        SelectForDeletion(folder, keepDays, nowUtc).Count;

    /// <summary>Deletes the backups <see cref="SelectForDeletion"/> names; returns how many went.</summary>
    public static int DeleteOld(string folder, int keepDays, DateTime nowUtc)
    {
        int deleted = 0;
        foreach (var path in SelectForDeletion(folder, keepDays, nowUtc))
        {
            try
            {
                File.Delete(path);
                deleted++;
            }
            catch (IOException)
            {
                // In use or already gone: try again after the next backup.
            }
        }

        return deleted;
    }
}
