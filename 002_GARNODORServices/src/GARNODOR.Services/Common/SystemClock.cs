/*
 * Gives IClock consumers the machine's current UTC and local time.
 */
namespace GARNODOR.Services.Common;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    public DateTime LocalNow => DateTime.Now;
}
