/*
 * String similarity scoring, with a normalizer and a comparison for inputs that are already
 * normalized.
 */
namespace GARNODOR.Services.Importing.Duplicates;

public interface ISimilarityService
{
    double Compare(string left, string right);
    string Normalize(string value);
    double CompareNormalized(string normalizedLeft, string normalizedRight);
}
