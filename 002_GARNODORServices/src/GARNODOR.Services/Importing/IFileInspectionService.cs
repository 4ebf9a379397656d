/*
 * Inspects a file chosen for import and returns its details.
 */
using GARNODOR.Core.Importing;

namespace GARNODOR.Services.Importing;

public interface IFileInspectionService
{
    Task<FileInspectionResult> InspectAsync(string filePath);
}
