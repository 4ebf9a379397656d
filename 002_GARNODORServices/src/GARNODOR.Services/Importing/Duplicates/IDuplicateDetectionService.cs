/*
 * Matches incoming import records against existing candidates, with cancellation and an integer
 * progress count of records processed.
 */
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Services.Importing.Duplicates;

public interface IDuplicateDetectionService
{
    DuplicateDetectionResult DetectDuplicates(
        IEnumerable<BusinessRecord> incomingRecords,
        IEnumerable<DuplicateCandidate> candidates,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null);
}
