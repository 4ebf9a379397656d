/*
 * Result of a license check, built through two factories that set Success and Outcome together.
 */
namespace GARNODOR.Core.Licensing;

public sealed class LicenseCheckResult
{
    public bool Success { get; set; }
    public LicenseCheckOutcome Outcome { get; set; }
    public string Message { get; set; } = "";
    public LicenseInfo? License { get; set; }

    public static LicenseCheckResult SuccessResult(LicenseInfo license, string message = "Licensed.") =>
        new()
        {
            Success = true,
            Outcome = LicenseCheckOutcome.Success,
            Message = message,
            License = license
        };

    /// <summary>
    /// License stays null on failure, so read it only when Success is true.
    /// </summary>
    public static LicenseCheckResult Failure(LicenseCheckOutcome outcome, string message) =>
        new()
        {
            Success = false,
            Outcome = outcome,
            Message = message
        };
}
