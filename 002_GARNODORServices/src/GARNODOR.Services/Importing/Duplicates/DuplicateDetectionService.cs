using System.Collections.Concurrent;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Services.Importing.Duplicates;

public class DuplicateDetectionService : IDuplicateDetectionService
{
    private readonly ISimilarityService similarityService;
    private readonly List<DuplicateMatchRule> rules =
    [
        new()
        {
            FieldName = "BusinessName",
            Weight = 0.40,
            MinimumScore = 0.75
        },
        new()
        {
            FieldName = "Phone",
            Weight = 0.20,
            MinimumScore = 0.95
        },
        new()
        {
            FieldName = "Website",
            Weight = 0.20,
            MinimumScore = 0.95
        },
        new()
        {
            FieldName = "Email",
            Weight = 0.10,
            MinimumScore = 0.95
        },
        new()
        {
            FieldName = "PostalCode",
            Weight = 0.05,
            MinimumScore = 0.90
        },
        new()
        {
            FieldName = "Address",
            Weight = 0.05,
            MinimumScore = 0.70
        }
    ];

    public DuplicateDetectionService(ISimilarityService similarityService)
    {
        this.similarityService = similarityService;
    }

    public DuplicateDetectionResult DetectDuplicates(
        IEnumerable<BusinessRecord> incomingRecords,
        IEnumerable<DuplicateCandidate> candidates,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null)
    {
        var records = incomingRecords.ToList();
        var candidateList = candidates.ToList();

        var result = new DuplicateDetectionResult
        {
            IncomingRecords = records
        };

        // Build lookup indexes by high-confidence exact-ish fields.
        // These dramatically reduce comparisons vs scoring every incoming record against every existing candidate.
        var byPhone = BuildIndex(candidateList, c => NormalizePhone(c.Phone));
        var byWebsite = BuildIndex(candidateList, c => NormalizeWebsite(c.Website));
        var byEmail = BuildIndex(candidateList, c => c.Email?.Trim().ToLowerInvariant() ?? "");
        var byPostalCode = BuildIndex(candidateList, c => NormalizePostalCode(c.PostalCode));
        var byNamePrefix = BuildIndex(candidateList, c => NamePrefix(c.BusinessName));
        var byCorporationNumber = BuildIndex(candidateList, c => NormalizeCorporationNumber(c.CorporationNumber));

        // Thread-safe bag for accumulating matches from parallel workers
        var matches = new ConcurrentBag<DuplicateMatchResult>();

        // Normalize candidates once up-front and reuse across all comparisons.
        // Pre-lowercasing, stripping punctuation, etc. per candidate (instead of per pairwise comparison)
        // avoids re-allocating the same normalized strings hundreds of thousands of times.
        var normalizedCandidates = candidateList.ToDictionary(
            c => c,
            BuildNormalizedFields);

        // Throttle the worker count so the scan doesn't saturate every CPU core.
        var parallelOptions = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 3)
        };

        var processedCount = 0;
        var lastProgressReportTicks = Environment.TickCount64;

        // Process the incoming records in chunks with a small pause between chunks.
        // This prevents a single hot thread from spinning CPU at 90%+ for the entire scan
        // (which would throttle the laptop on battery and block the user from doing other work while scanning).
        var chunkSize = Math.Max(5000, records.Count / 40);

        for (var offset = 0; offset < records.Count; offset += chunkSize)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var chunk = records.GetRange(offset, Math.Min(chunkSize, records.Count - offset));

            Parallel.ForEach(chunk, parallelOptions, incoming =>
            {
            // Collect unique candidates from all matching indexes (O(1) per field)
            var candidateSet = new HashSet<DuplicateCandidate>();
            AddMatches(candidateSet, byPhone, NormalizePhone(incoming.Phone));
            AddMatches(candidateSet, byWebsite, NormalizeWebsite(incoming.Website));
            AddMatches(candidateSet, byEmail, incoming.Email?.Trim().ToLowerInvariant() ?? "");
            AddMatches(candidateSet, byCorporationNumber, NormalizeCorporationNumber(incoming.CorporationNumber));
            AddMatches(candidateSet, byNamePrefix, NamePrefix(incoming.BusinessName));
            AddMatches(candidateSet, byPostalCode, NormalizePostalCode(incoming.PostalCode));

            // Cap the number of full comparisons. A record with hundreds of indexed matches
            // (e.g. very common postal code) would otherwise dominate runtime. The set keeps insertion order,
            // so the loosest key (postal code) is added last and is the one cut.
            var candidateSetForComparison = candidateSet.Count <= 75
                ? (IEnumerable<DuplicateCandidate>)candidateSet
                : candidateSet.Take(75);

            // Normalize the incoming record once; all its candidate comparisons share this normalized form.
            var normalizedIncoming = BuildNormalizedFields(incoming);

            // Score pass 1: find the single highest-scoring candidate using raw weighted score only (no reason strings allocated).
            // This avoids the expensive string interpolation and FieldScores dictionary writes for all ~75 candidates
            // when only one will actually become a DuplicateMatchResult.
            DuplicateCandidate? bestCandidate = null;
            var bestScore = -1.0;

            foreach (var candidate in candidateSetForComparison)
            {
                var score = ComputeOverallScoreOnly(normalizedIncoming, normalizedCandidates[candidate]);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestCandidate = candidate;
                }
            }

            // Score pass 2: only build the full match result (rich reason strings + FieldScores) for the winning candidate.
            if (bestCandidate != null && bestScore >= 0.70)
            {
                matches.Add(ScoreCandidate(incoming, bestCandidate, normalizedIncoming, normalizedCandidates[bestCandidate]));
            }

            // Thread-safe increment of processed record count
            var current = Interlocked.Increment(ref processedCount);

            // Parallel.ForEach invokes the body delegate from multiple worker threads with no synchronization context,
            // so updating a WPF ProgressBar directly here would throw InvalidOperationException.
            // IProgress<T> marshals the handler to whatever SynchronizationContext was active when the scan started,
            // so the ProgressBar updates back on the UI thread.
            // Rate-limit to ~150ms: the ProgressBar can't usefully animate faster, and reporting for every record
            // floods the WPF dispatcher queue enough to freeze the UI.
            if (progress is not null)
            {
                var now = Environment.TickCount64;
                var lastReport = Interlocked.Read(ref lastProgressReportTicks);
                if (now - lastReport >= 150 &&
                    Interlocked.CompareExchange(ref lastProgressReportTicks, now, lastReport) == lastReport)
                {
                    progress.Report(current);
                }
            }
            });

            // Brief pause between chunks to let the OS/CPU breathe. This keeps the scan from pegging the CPU
            // at 90%+ for an extended period.
            if (offset + chunkSize < records.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(500);
            }
        }

        // Report 100% completion (IProgress<T> handler runs on the captured SynchronizationContext)
        progress?.Report(records.Count);

        result.Matches.AddRange(matches);
        return result;
    }

    /// <summary>
    /// Pre-normalized form of a DuplicateCandidate, computed once per candidate (and once per incoming record)
    /// instead of repeatedly for every candidate comparison.
    /// </summary>
    private readonly record struct NormalizedFields(
        string BusinessName,
        string Address,
        string PostalCode,
        string Phone,
        string Email,
        string Website);

    /// <summary>
    /// Normalizes all fields that can participate in duplicate scoring.
    /// </summary>
    private NormalizedFields BuildNormalizedFields(DuplicateCandidate candidate)
    {
        return new NormalizedFields(
            similarityService.Normalize(candidate.BusinessName),
            similarityService.Normalize(candidate.Address),
            similarityService.Normalize(candidate.PostalCode),
            similarityService.Normalize(NormalizePhone(candidate.Phone)),
            similarityService.Normalize(candidate.Email),
            similarityService.Normalize(NormalizeWebsite(candidate.Website)));
    }

    private NormalizedFields BuildNormalizedFields(BusinessRecord incoming)
    {
        return new NormalizedFields(
            similarityService.Normalize(incoming.BusinessName),
            similarityService.Normalize(incoming.Address),
            similarityService.Normalize(incoming.PostalCode),
            similarityService.Normalize(NormalizePhone(incoming.Phone)),
            similarityService.Normalize(incoming.Email),
            similarityService.Normalize(NormalizeWebsite(incoming.Website)));
    }

    /// <summary>
    /// Builds a Dictionary that maps a blocking key to the list of candidates that share that key.
    /// This is the "blocking" step in record linkage. It turns an O(N × M) nested loop into O(N × average_matches).
    /// </summary>
    private static Dictionary<string, List<DuplicateCandidate>> BuildIndex(
        List<DuplicateCandidate> candidateList,
        Func<DuplicateCandidate, string> keySelector)
    {
        var index = new Dictionary<string, List<DuplicateCandidate>>();
        foreach (var candidate in candidateList)
        {
            var key = keySelector(candidate);
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (!index.TryGetValue(key, out var bucket))
            {
                bucket = [];
                index[key] = bucket;
            }
            bucket.Add(candidate);
        }
        return index;
    }

    /// <summary>
    /// Adds all candidates from a single index bucket to a shared HashSet.
    /// </summary>
    private static void AddMatches(HashSet<DuplicateCandidate> candidateSet, Dictionary<string, List<DuplicateCandidate>> index, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        if (index.TryGetValue(key, out var bucket))
        {
            foreach (var candidate in bucket)
            {
                candidateSet.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Takes the leading number (or first 4 letters) of the business name for a coarse name blocking key.
    /// This is a standard "blocking key" technique in record linkage. It is intentionally loose
    /// because it is only used to *narrow* candidate comparisons, not to decide matches on its own.
    /// </summary>
    private static string NamePrefix(string? businessName)
    {
        if (string.IsNullOrWhiteSpace(businessName)) return "";
        // Use the leading number (numbered companies) or the first 4 letters as the key.
        var trimmed = businessName.TrimStart();
        if (trimmed.Length > 0 && char.IsDigit(trimmed[0]))
        {
            var numberPrefix = new string([.. trimmed.TakeWhile(char.IsDigit)]);
            return numberPrefix.Length > 0 ? "#" + numberPrefix : "";
        }
        var letters = new string([.. businessName.ToLowerInvariant().Where(char.IsLetterOrDigit)]);
        return letters.Length > 4 ? letters[..4] : letters;
    }

    private static string NormalizePostalCode(string? postalCode)
    {
        if (string.IsNullOrWhiteSpace(postalCode))
        {
            return "";
        }

        return new string(postalCode.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    private static string NormalizeCorporationNumber(string? corporationNumber)
    {
        if (string.IsNullOrWhiteSpace(corporationNumber))
        {
            return "";
        }

        return new string(corporationNumber.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Fast overall score using pre-normalized field values (used to find best candidate before building full result).
    /// </summary>
    private double ComputeOverallScoreOnly(
        NormalizedFields normalizedIncoming,
        NormalizedFields normalizedCandidate)
    {
        var total = 0.0;
        var weightUsed = 0.0;

        foreach (var rule in rules.Where(x => x.IsEnabled))
        {
            var fieldScore = ScoreFieldNormalized(rule.FieldName, normalizedIncoming, normalizedCandidate);
            if (fieldScore == null) continue;

            total += fieldScore.Value * rule.Weight;
            weightUsed += rule.Weight;
        }

        return weightUsed == 0 ? 0 : total / weightUsed;
    }

    /// <summary>
    /// Scores a single incoming/candidate pair. Assumes both records have already been normalized by the caller.
    /// </summary>
    private DuplicateMatchResult ScoreCandidate(
        BusinessRecord incoming,
        DuplicateCandidate candidate,
        NormalizedFields normalizedIncoming,
        NormalizedFields normalizedCandidate)
    {
        var result = new DuplicateMatchResult
        {
            IncomingRecord = incoming,
            Candidate = candidate
        };

        var total = 0.0;
        var weightUsed = 0.0;

        foreach (var rule in rules.Where(x => x.IsEnabled))
        {
            var fieldScore = ScoreFieldNormalized(rule.FieldName, normalizedIncoming, normalizedCandidate);
            if (fieldScore == null) continue;

            result.FieldScores[rule.FieldName] = fieldScore.Value;

            if (fieldScore.Value >= rule.MinimumScore)
            {
                result.MatchReasons.Add($"{rule.FieldName} matched {fieldScore.Value:P0}");
            }

            total += fieldScore.Value * rule.Weight;
            weightUsed += rule.Weight;
        }

        result.OverallScore = weightUsed == 0 ? 0 : total / weightUsed;
        return result;
    }

    /// <summary>
    /// Field scoring that accepts pre-normalized inputs so each field is normalized exactly once
    /// rather than once per candidate comparison.
    /// </summary>
    private double? ScoreFieldNormalized(string fieldName, NormalizedFields normalizedIncoming, NormalizedFields normalizedCandidate)
    {
        var (incoming, candidate) = fieldName switch
        {
            "BusinessName" => (normalizedIncoming.BusinessName, normalizedCandidate.BusinessName),
            "Address" => (normalizedIncoming.Address, normalizedCandidate.Address),
            "PostalCode" => (normalizedIncoming.PostalCode, normalizedCandidate.PostalCode),
            "Phone" => (normalizedIncoming.Phone, normalizedCandidate.Phone),
            "Email" => (normalizedIncoming.Email, normalizedCandidate.Email),
            "Website" => (normalizedIncoming.Website, normalizedCandidate.Website),
            _ => ("", "")
        };

        if (string.IsNullOrWhiteSpace(incoming) && string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        return similarityService.CompareNormalized(incoming, candidate);
    }

    private static string NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return "";
        }

        return new string(phone.Where(char.IsDigit).ToArray());
    }

    private static string NormalizeWebsite(string? website)
    {
        if (string.IsNullOrWhiteSpace(website))
        {
            return "";
        }

        return website
            .Trim()
            .ToLowerInvariant()
            .Replace("https://", "")
            .Replace("http://", "")
            .Replace("www.", "")
            .TrimEnd('/');
    }
}
