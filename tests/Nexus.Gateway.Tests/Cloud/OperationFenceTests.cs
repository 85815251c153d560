/*
 * Tests GatewayOperationFence, which hands out disposable leases for critical operations and can
 * drain them. A drain waits until open leases are disposed and refuses new leases meanwhile. A
 * repeated drain id returns the running drain, and a different id conflicts. A drain whose timeout
 * passes first reports Drained false and lets leases start again.
 */
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;

namespace Nexus.Gateway.Tests.Cloud;

public class OperationFenceTests
{
    [Fact]
    public async Task Drain_waits_for_critical_operations_and_refuses_new_ones()
    {
        using var host = new GatewayHost();
        var fence = host.Get<GatewayOperationFence>();
        var drainId = Guid.NewGuid().ToString();

        var lease = fence.EnterCriticalOperation("sync");
        // The drain stays incomplete while the "sync" lease is held.
        var drain = fence.DrainAsync(drainId, TimeSpan.FromSeconds(30), CancellationToken.None);
        Assert.False(drain.IsCompleted);
        Assert.Throws<GatewayDrainingException>(() => fence.EnterCriticalOperation("other"));
        // The same id in upper case returns the same task, so drain ids compare without regard to
        // case.
        Assert.Same(drain, fence.DrainAsync(drainId.ToUpperInvariant(), TimeSpan.FromSeconds(1), CancellationToken.None));
        await Assert.ThrowsAsync<GatewayDrainConflictException>(
            () => fence.DrainAsync(Guid.NewGuid().ToString(), TimeSpan.FromSeconds(1), CancellationToken.None));

        lease.Dispose();
        // Disposing the last lease completes the drain with Drained true.
        Assert.True((await drain).Drained);
    }

    [Fact]
    public async Task Drain_with_nothing_in_flight_completes_at_once_and_a_timeout_lets_operations_start_again()
    {
        // The fence is built directly, without a host, and a drain with no leases is already
        // complete when returned.
        var idle = new GatewayOperationFence();
        Assert.True(idle.DrainAsync(Guid.NewGuid().ToString(), TimeSpan.FromSeconds(1), CancellationToken.None).IsCompletedSuccessfully);

        var busy = new GatewayOperationFence();
        var lease = busy.EnterCriticalOperation("sync");
        // A 50 ms timeout expires while the lease is still held.
        Assert.False((await busy.DrainAsync(Guid.NewGuid().ToString(), TimeSpan.FromMilliseconds(50), CancellationToken.None)).Drained);
        // After the timed-out drain a new lease is granted again.
        busy.EnterCriticalOperation("after-timeout").Dispose();
        lease.Dispose();
    }
}
