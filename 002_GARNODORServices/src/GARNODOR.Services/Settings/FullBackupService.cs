/*
 * Packs the app's data folder into one zip archive, and unpacks such an archive into a staging
 * folder so it can be restored later. CreateFullBackupAsync puts the following into a uniquely
 * named temp folder: a database copy from the injected database backup service, the document and
 * email folders, the settings files, a redacted SMTP file, the logos and a text manifest. It then
 * zips that folder and deletes it. PrepareRestoreAsync goes the other way: it extracts a zip under
 * the data folder, requires a database.db at the archive root, and asks the same database service
 * to validate it. File copies read through shared-read streams, so files the running app holds
 * open can still be read.
 */
using System.IO.Compression;
using System.Text.Json;
using GARNODOR.Core.Diagnostics;
using GARNODOR.Core.Licensing;
using GARNODOR.Core.Settings;
using GARNODOR.Data;
using GARNODOR.Services.Marketing.Email;
using Microsoft.Data.Sqlite;

namespace GARNODOR.Services.Settings;

public sealed class FullBackupService : IFullBackupService
{
    /// <summary>
    /// Used for both reading and writing smtp-settings.json. Case-insensitive matching lets the
    /// file load even when its property names are cased differently.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Each entry keeps only the last path segment of the email store folder. The backup therefore
    /// looks for these folders directly under the data folder and uses the same names inside the
    /// zip.
    /// </summary>
    private static readonly string[] EmailFolderNames =
    {
        Path.GetFileName(EmailCampaignFileStore.PicturesDirectory),
        Path.GetFileName(EmailCampaignFileStore.AttachmentsRootDirectory),
    };

    private readonly IDatabaseBackupService databaseBackupService;

    public FullBackupService(IDatabaseBackupService databaseBackupService)
    {
        this.databaseBackupService = databaseBackupService;
    }

    private static string AppDataFolder
    {
        get
        {
            return AppEditionInfo.DataDirectory;
        }
    }

    public async Task<string> CreateFullBackupAsync(string destinationZipPath, CancellationToken cancellationToken = default)
    {
        string appDataFolder = AppDataFolder;

        // Build the zip's contents in a temp staging folder first, then zip that folder.
        string tempFolder = Path.Combine(Path.GetTempPath(), $"GARNODOR-FullBackup-{Guid.NewGuid():N}");
        // The GUID in N format gives every run its own staging folder, so two backups or a
        // leftover folder never collide.
        Directory.CreateDirectory(tempFolder);

        try
        {
            // 1. A copy of the SQLite database made by the database backup service.
            string databaseBackupId = await databaseBackupService.CreateBackupAsync(tempFolder, "FullBackupTemp", cancellationToken);

            // Release pooled connections so the backup file can be moved into place.
            SqliteConnection.ClearAllPools();
            // The string returned by the backup service is used as the path of the file to rename.
            // The fixed name database.db at the zip root is exactly what PrepareRestoreAsync later
            // requires.
            File.Move(databaseBackupId, Path.Combine(tempFolder, "database.db"));

            // 2. Uploaded business documents.
            string documentsSourceFolder = Path.Combine(appDataFolder, "Documents");
            // A missing folder is skipped rather than failing, so an install with no uploaded
            // documents still backs up.
            if (Directory.Exists(documentsSourceFolder))
            {
                CopyDirectoryRecursive(documentsSourceFolder, Path.Combine(tempFolder, "Documents"));
            }

            // 3. Email campaign pictures and attachments (see EmailCampaignFileStore).
            foreach (string emailFolderName in EmailFolderNames)
            {
                string emailSourceFolder = Path.Combine(appDataFolder, emailFolderName);
                if (Directory.Exists(emailSourceFolder))
                {
                    CopyDirectoryRecursive(emailSourceFolder, Path.Combine(tempFolder, emailFolderName));
                }
            }

            // 4. Single-file settings. Tolerate the file changing (the app is still open and
            //    can rewrite preferences/tracking settings at any time) by reading through a
            //    shared-read stream rather than File.Copy.
            CopyIfExists(Path.Combine(appDataFolder, "preferences.json"), Path.Combine(tempFolder, "preferences.json"));
            CopyIfExists(Path.Combine(appDataFolder, "tracking-settings.json"), Path.Combine(tempFolder, "tracking-settings.json"));
            CopyIfExists(Path.Combine(appDataFolder, "report-schedules.json"), Path.Combine(tempFolder, "report-schedules.json"));
            // If any of these four files is missing it is simply left out, but the manifest still
            // lists it.
            CopyIfExists(Path.Combine(appDataFolder, "users.json"), Path.Combine(tempFolder, "users.json"));

            // Returns false when the SMTP file is absent, unreadable or deserializes to null. The
            // manifest then reports it as not included.
            bool smtpIncluded = await WriteRedactedSmtpSettingsAsync(appDataFolder, tempFolder, cancellationToken);

            // 5. Logo (fixed name, possibly one of several extensions).
            foreach (string logoFile in Directory.GetFiles(appDataFolder, "CompanyLogo.*"))
            {
                // Every file matching CompanyLogo.* is copied under its own name, so logos with
                // different extensions all end up in the zip.
                CopyFileTolerant(logoFile, Path.Combine(tempFolder, Path.GetFileName(logoFile)));
            }

            // Written after the SMTP step so its SMTP line reflects whether the redacted settings
            // were actually written.
            WriteManifest(tempFolder, smtpIncluded);

            // Zip the staging folder.
            string destinationDirectory = Path.GetDirectoryName(destinationZipPath);
            // GetDirectoryName gives null or empty for a bare file name. In that case there is no
            // folder to create.
            if (!string.IsNullOrEmpty(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            // ZipFile.CreateFromDirectory throws if the destination already exists, so an earlier
            // archive at the same path is removed first.
            if (File.Exists(destinationZipPath))
            {
                File.Delete(destinationZipPath);
            }

            // The token only stops the zip task from starting; once CreateFromDirectory is running
            // it finishes. includeBaseDirectory false puts database.db and the folders at the
            // archive root.
            await Task.Run(() => ZipFile.CreateFromDirectory(tempFolder, destinationZipPath, CompressionLevel.Optimal, includeBaseDirectory: false), cancellationToken);

            return destinationZipPath;
        }
        finally
        {
            // Clean the staging folder no matter what, so a failed or cancelled backup
            // doesn't leave an orphaned temp folder on disk.
            try
            {
                Directory.Delete(tempFolder, recursive: true);
            }
            catch
            {
                /* best-effort cleanup */
            }
        }
    }

    public async Task<FullBackupValidationResult> PrepareRestoreAsync(string zipFilePath, CancellationToken cancellationToken = default)
    {
        // Only existence and the .zip extension are checked before extraction; the content checks
        // come afterwards.
        if (string.IsNullOrWhiteSpace(zipFilePath) || !File.Exists(zipFilePath))
        {
            return FullBackupValidationResult.Invalid("File not found.");
        }

        if (!string.Equals(Path.GetExtension(zipFilePath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            return FullBackupValidationResult.Invalid($"This doesn't look like an {AppEditionInfo.ProductName} full backup (expected a .zip file).");
        }

        // Staging lives under a fixed root inside the data folder, with a new GUID subfolder per
        // attempt so an earlier staged restore is not overwritten.
        string pendingRestoreRoot = Path.Combine(AppDataFolder, "_pending-full-restore");
        string stagingFolder = Path.Combine(pendingRestoreRoot, Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(pendingRestoreRoot);

            // Cancellation and any failure during extraction or validation fall into the catch
            // below and come back as an Invalid result, not an exception.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipFilePath, stagingFolder), cancellationToken);

            string stagedDatabasePath = Path.Combine(stagingFolder, "database.db");
            if (!File.Exists(stagedDatabasePath))
            {
                // Every rejection path deletes the staging folder before returning, so only a
                // validated extraction stays on disk.
                TryDeleteFolder(stagingFolder);
                return FullBackupValidationResult.Invalid($"This zip file doesn't contain a database.db -- it doesn't look like an {AppEditionInfo.ProductName} full backup.");
            }

            DatabaseBackupValidationResult dbValidation = await databaseBackupService.ValidateBackupFileAsync(stagedDatabasePath, cancellationToken);
            if (!dbValidation.IsValid)
            {
                TryDeleteFolder(stagingFolder);
                return FullBackupValidationResult.Invalid(dbValidation.Message);
            }

            // On success the staging folder is kept, and its path is returned in the result.
            return FullBackupValidationResult.Valid(stagingFolder);
        }
        catch (Exception ex)
        {
            TryDeleteFolder(stagingFolder);
            return FullBackupValidationResult.Invalid($"Could not read this file as a full backup: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies smtp-settings.json into the backup with the encrypted password and Microsoft
    /// refresh token cleared rather than copied through. Every other field is carried over.
    /// Returns whether the settings were written (false if the file is missing, unreadable
    /// or empty).
    /// </summary>
    private static async Task<bool> WriteRedactedSmtpSettingsAsync(string appDataFolder, string tempFolder, CancellationToken cancellationToken)
    {
        string sourcePath = Path.Combine(appDataFolder, "smtp-settings.json");
        if (!File.Exists(sourcePath))
        {
            return false;
        }

        SmtpSettings? settings;
        try
        {
            using FileStream readStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Opened with ReadWrite sharing, like CopyFileTolerant, so the app can keep the file
            // open while it is read.
            settings = await JsonSerializer.DeserializeAsync<SmtpSettings>(readStream, JsonOptions, cancellationToken);
        }
        catch
        {
            // Unreadable/corrupt: skip it rather than failing the whole backup over an
            // optional email-configuration file.
            return false;
        }

        if (settings == null)
        {
            return false;
        }

        // Both secrets become empty strings instead of being copied. The manifest tells the user
        // to re-enter the password after restoring.
        settings.EncryptedPassword = string.Empty;
        settings.EncryptedMicrosoftRefreshToken = string.Empty;

        using FileStream writeStream = File.Create(Path.Combine(tempFolder, "smtp-settings.json"));
        await JsonSerializer.SerializeAsync(writeStream, settings, JsonOptions, cancellationToken);
        return true;
    }

    private static void WriteManifest(string tempFolder, bool smtpIncluded)
    {
        // The item list is fixed text: every entry except the SMTP line appears whether or not
        // that file or folder was found. The zzz format adds the local UTC offset to the
        // timestamp.
        List<string> lines = new List<string>
        {
            $"{AppEditionInfo.ProductName} Full Backup",
            $"Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}",
            $"Machine: {Environment.MachineName}",
            $"",
            $"Contents:",
            $" - database.db (businesses, CRM/opportunities, notes, follow-ups, timeline, smart lists, segments, login history, document metadata)",
            $" - Documents/ (uploaded business document files, if any)",
            $" - EmailPictures/ (pictures placed in email bodies from this computer, if any)",
            $" - EmailAttachments/ (attachment copies of email campaigns, if any)",
            $" - preferences.json (theme, time zone, window layout, dashboard settings, etc.)",
            $" - tracking-settings.json",
            $" - report-schedules.json",
            $" - users.json (user accounts)",
            smtpIncluded
                ? " - smtp-settings.json (password NOT included -- re-enter it in Settings > Outgoing Email after restoring)"
                : " - smtp-settings.json was not present on this machine and is not included",
            $" - CompanyLogo.* (if a logo was set)",
        };

        File.WriteAllLines(Path.Combine(tempFolder, "manifest.txt"), lines);
    }

    private static void CopyDirectoryRecursive(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        // Only files are enumerated across the whole tree, so empty subfolders are not recreated
        // in the copy.
        foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // Keeps the source layout. For example, Documents/a/b.pdf gives the relative path
            // a/b.pdf, which lands at Documents/a/b.pdf under the staging folder.
            string relativePath = Path.GetRelativePath(sourceDirectory, file);
            string destinationFile = Path.Combine(destinationDirectory, relativePath);

            string destinationSubdirectory = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrEmpty(destinationSubdirectory))
            {
                Directory.CreateDirectory(destinationSubdirectory);
            }

            CopyFileTolerant(file, destinationFile);
        }
    }

    private static void CopyIfExists(string sourcePath, string destinationPath)
    {
        if (File.Exists(sourcePath))
        {
            CopyFileTolerant(sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Copies a file through a shared-read stream instead of File.Copy, so a file that another
    /// process (or this app) currently has open for writing can still be copied.
    /// </summary>
    private static void CopyFileTolerant(string sourcePath, string destinationPath)
    {
        using FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using FileStream destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // FileMode.Create truncates any existing destination, and FileShare.None keeps other
        // handles off it until the copy is done.
        source.CopyTo(destination);
    }

    private static void TryDeleteFolder(string folderPath)
    {
        try
        {
            if (Directory.Exists(folderPath))
            {
                // Errors are swallowed, so a folder that cannot be removed never replaces the
                // validation message being returned.
                Directory.Delete(folderPath, recursive: true);
            }
        }
        catch
        {
            /* best-effort cleanup of a staging folder */
        }
    }
}
