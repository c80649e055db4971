using System.Diagnostics;

namespace Ixsatia.Core;

/// <summary>
/// One lease file's content. PendingUntilUtcTicks is 0 once a game process has adopted it.
/// </summary>
public sealed record ProxyUsage(Guid AllocationId, Guid AccountId, string ProxyIdentity, int ProcessId,
    long ProcessStartTime, long PendingUntilUtcTicks);

/// <summary>
/// A proxy reserved by ProxyPool.Reserve. Adopt binds its lease to the game process; Dispose
/// releases it.
/// </summary>
public sealed class ProxyAllocation(ProxyPool pool, string path, SocksProxy proxy, Guid accountId) : IDisposable
{
    public string Path { get; } = path;
    public SocksProxy Proxy { get; } = proxy;
    public Guid AccountId { get; } = accountId;

    public void Adopt(Process process, bool pending = false) => pool.Adopt(this, process, pending);

    public void Dispose() => pool.Release(this);
}
