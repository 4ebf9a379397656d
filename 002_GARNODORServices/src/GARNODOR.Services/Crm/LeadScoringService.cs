/*
 * Scores a business from 0 to 100 by which profile fields are filled. Eight weighted checks are
 * worth 90 points together, and a positive pipeline value adds 10. Completeness is the share of
 * the eight checks that passed. The rating is High from 80, Medium from 55, and Low otherwise.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;

namespace GARNODOR.Services.Crm;

public class LeadScoringService : ILeadScoringService
{
    public LeadScoreResult Calculate(Business business)
    {
        ArgumentNullException.ThrowIfNull(business);

        int score = 0, possible = 0, completed = 0;
        var strengths = new List<string>();
        var missing = new List<string>();

        Evaluate(!string.IsNullOrWhiteSpace(business.BusinessName), 16, "Business name", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.Phone), 13, "Phone", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.Email), 13, "Email", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.Website), 13, "Website", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.City), 9, "City", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.Province), 6, "Province", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.PostalCode), 9, "Postal code", ref score, ref possible, ref completed, strengths, missing);
        Evaluate(!string.IsNullOrWhiteSpace(business.Category) || !string.IsNullOrWhiteSpace(business.Industry), 11, "Category or industry", ref score, ref possible, ref completed, strengths, missing);
        // Pipeline value adds points and a strength but is not one of the counted checks, so it
        // never changes completeness or appears in the missing data.
        if (business.PipelineValue > 0) { score += 10; strengths.Add("Opportunity value"); }

        // With these weights the most a business can reach is exactly 100, so the clamp leaves the
        // score unchanged.
        score = Math.Clamp(score, 0, 100);
        // possible is always 8 here. For example, six passed checks give round(6 / 8 × 100) = 75%.
        var completeness = possible == 0 ? 0 : (int)Math.Round(completed / (double)possible * 100);
        // For example, a business with name, phone, email, website, city and postal code filled
        // scores 16 + 13 + 13 + 13 + 9 + 9 = 73, which rates Medium.
        var rating = score >= 80 ? "High" : score >= 55 ? "Medium" : "Low";
        return new LeadScoreResult { Score = score, CompletenessPercent = completeness, Rating = rating, Summary = $"{rating} potential lead with {completeness}% profile completeness.", Strengths = strengths, MissingData = missing };
    }

    /// <summary>
    /// Every call adds one to possible. A passing check adds its points and puts its label in
    /// strengths; a failing check puts its label in missing.
    /// </summary>
    private static void Evaluate(bool condition, int points, string label, ref int score, ref int possible, ref int completed, List<string> strengths, List<string> missing)
    {
        possible++;
        if (condition) { score += points; completed++; strengths.Add(label); }
        else missing.Add(label);
    }
}
