/*
 * Supplies the current time as both a UTC and a local reading.
 */
namespace GARNODOR.Services.Common;

public interface IClock
{
    DateTime UtcNow { get; }
    DateTime LocalNow { get; }
}
