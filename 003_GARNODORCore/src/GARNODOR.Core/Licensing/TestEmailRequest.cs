/*
 * Request naming the address a test email goes to.
 */
namespace GARNODOR.Core.Licensing;

public sealed class TestEmailRequest
{
    public string ToEmail { get; set; } = "";
}
