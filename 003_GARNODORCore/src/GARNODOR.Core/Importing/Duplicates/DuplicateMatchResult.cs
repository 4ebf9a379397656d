using GARNODOR.Core.Importing.Records;

namespace GARNODOR.Core.Importing.Duplicates;

/// <summary>
/// The best existing match for one incoming record, its weighted score and the user's decision.
/// A score of 98% or more is a strong match, 85% or more needs review, anything lower is weak.
/// </summary>
public class DuplicateMatchResult
{
    public const double StrongMatchScore = 0.98;

    public const double ReviewMatchScore = 0.85;

    public BusinessRecord IncomingRecord { get; set; } = new();

    public DuplicateCandidate Candidate { get; set; } = new();

    /// <summary>The similarity of each compared field, 0 to 1.</summary>
    public Dictionary<string, double> FieldScores { get; set; } = new();

    public List<string> MatchReasons { get; set; } = new();

    public double OverallScore { get; set; }

    public DuplicateMatchDecision Decision { get; set; }

    public bool IsStrongMatch => OverallScore >= StrongMatchScore;

    public bool RequiresReview => OverallScore >= ReviewMatchScore && OverallScore < StrongMatchScore;

    public bool IsWeakMatch => OverallScore < ReviewMatchScore;

    public string ScoreDisplay => OverallScore.ToString("P0", System.Globalization.CultureInfo.InvariantCulture);
}
