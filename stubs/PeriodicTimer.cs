// Stand-in for System.Threading.PeriodicTimer (.NET 6+), which net48 lacks: each wait lasts one
// period, and a disposed timer answers false.
namespace System.Threading;

internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
{
  private volatile bool disposed;

  public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
  {
    await Task.Delay(period, cancellationToken).ConfigureAwait(false);
    return !disposed;
  }

  public void Dispose() => disposed = true;
}
