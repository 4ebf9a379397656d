/*
 * Keeps files attached to a business by copying each upload into a per-business folder under the
 * application data directory and recording its metadata through the repository. An upload copies
 * the file first, then builds the record from the copy and saves it. A delete removes the record
 * before trying to remove the stored file.
 */
using GARNODOR.Core.Entities;
using GARNODOR.Core.Licensing;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Businesses;

public interface IBusinessDocumentService
{
    IReadOnlyList<string> Categories { get; }
    Task<List<BusinessDocument>> GetDocumentsAsync(int businessId, CancellationToken cancellationToken = default);
    Task<BusinessDocument> UploadDocumentAsync(int businessId, string sourceFilePath, string category, string uploadedBy, string? description = null, CancellationToken cancellationToken = default);
    Task DeleteDocumentAsync(int documentId, CancellationToken cancellationToken = default);
}

public class BusinessDocumentService(IBusinessDocumentRepository repository) : IBusinessDocumentService
{
    /// <summary>
    /// This is a fixed list for callers to offer. An upload does not check a category against it
    /// and only turns a blank category into "Other".
    /// </summary>
    public IReadOnlyList<string> Categories { get; } =
        ["Contract", "Identification", "Invoice", "Legal", "Logo", "Marketing", "Other", "Proposal"];

    public Task<List<BusinessDocument>> GetDocumentsAsync(int businessId, CancellationToken cancellationToken = default) =>
        repository.GetByBusinessAsync(businessId, cancellationToken);

    public async Task<BusinessDocument> UploadDocumentAsync(
        int businessId,
        string sourceFilePath,
        string category,
        string uploadedBy,
        string? description = null,
        CancellationToken cancellationToken = default)
    {
        // For business 42 this gives DataDirectory/Documents/42. CreateDirectory does nothing if
        // the folder already exists.
        var destinationDirectory = Path.Combine(AppEditionInfo.DataDirectory, "Documents", businessId.ToString());
        Directory.CreateDirectory(destinationDirectory);

        var originalName = Path.GetFileName(sourceFilePath);
        // The GUID in "N" format (32 hex digits, no hyphens) makes two uploads of "report.pdf"
        // land as different files. Because overwrite is false, a name clash would throw rather
        // than replace a stored file.
        var safeName = $"{Guid.NewGuid():N}_{originalName}";
        var destinationPath = Path.Combine(destinationDirectory, safeName);
        File.Copy(sourceFilePath, destinationPath, overwrite: false);

        // FileName keeps the name the user sees, while StoragePath holds the prefixed copy. The
        // size is read from that copy.
        var document = new BusinessDocument
        {
            BusinessId = businessId,
            FileName = originalName,
            Category = string.IsNullOrWhiteSpace(category) ? "Other" : category,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            StoragePath = destinationPath,
            FileSizeBytes = new FileInfo(destinationPath).Length,
            UploadedAt = DateTime.UtcNow,
            UploadedBy = uploadedBy
        };

        return await repository.AddAsync(document, cancellationToken);
    }

    public async Task DeleteDocumentAsync(int documentId, CancellationToken cancellationToken = default)
    {
        // The record is read before it is deleted so that its storage path is still known
        // afterwards.
        var document = await repository.GetByIdAsync(documentId, cancellationToken);
        await repository.DeleteAsync(documentId, cancellationToken);

        if (document is not null && File.Exists(document.StoragePath))
        {
            // Any exception from deleting the file is ignored, so the record stays removed even
            // when the file remains on disk.
            try { File.Delete(document.StoragePath); } catch { }
        }
    }
}
