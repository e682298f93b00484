using System;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure;

/// <summary>
/// Watches an instance until it stops changing the way it is changing. Linode builds and
/// reconfigures asynchronously — the call is accepted before the work is done — so a
/// lifecycle operation is settled by reading the instance back.
/// </summary>
internal sealed class LinodeWaiter(
    Func<long, CancellationToken, Task<LinodeResult<LinodeInstance>>> read,
    TimeProvider time
)
{
    /// <summary>
    /// With no began test, the first reading already counts as changed. It returns as soon as
    /// reached holds, even if it held before the call.
    /// </summary>
    public Task<LinodeInstance> WaitForAsync(
        long id,
        string operation,
        Func<LinodeInstance, bool> reached,
        TimeSpan patience,
        CancellationToken ct
    ) => WaitForAsync(id, operation, _ => true, reached, patience, ct);

    public async Task<LinodeInstance> WaitForAsync(
        long id,
        string operation,
        Func<LinodeInstance, bool> began,
        Func<LinodeInstance, bool> reached,
        TimeSpan patience,
        CancellationToken ct
    )
    {
        // Patience counts from before the first read and is checked only after a read. So at least
        // one read always happens, and the total can run over by one read.
        var start = time.GetTimestamp();
        var changing = false;

        while (true)
        {
            var answer = await read(id, ct);

            // Any failure aborts the wait, NotFound included.
            if (answer.Failure is not null)
            {
                throw new LinodeApiException(
                    LinodeApiFailureKind.Unexpected,
                    operation,
                    "the instance could not be read while waiting"
                );
            }

            // The change has to show itself first — the reading taken just after the call
            // can still be the instance as it was.
            changing = changing || began(answer.Value!);

            if (changing && reached(answer.Value!))
            {
                return answer.Value!;
            }

            // This check runs after the reached test, so a matching reading taken at the deadline
            // still returns.
            if (time.GetElapsedTime(start) >= patience)
            {
                throw new LinodeApiException(
                    LinodeApiFailureKind.Unsettled,
                    operation,
                    changing
                        ? "the instance did not reach the wanted state in time"
                        : "the instance did not show the change in time"
                );
            }

            // The delay runs on the given TimeProvider and ends early on cancellation.
            await Task.Delay(LinodePolling.Interval, time, ct);
        }
    }

    /// <summary>Waits until the instance is no longer there (deleted, or never was).</summary>
    public async Task WaitUntilGoneAsync(
        long id,
        string operation,
        TimeSpan patience,
        CancellationToken ct
    )
    {
        var start = time.GetTimestamp();

        while (true)
        {
            var answer = await read(id, ct);

            switch (answer.Failure)
            {
                // Here NotFound is the wanted outcome, not an error.
                case LinodeFailure.NotFound:
                    return;
                case not null:
                    throw new LinodeApiException(
                        LinodeApiFailureKind.Unexpected,
                        operation,
                        "the instance could not be read while waiting"
                    );
            }

            // The deadline is checked only after a read that still found the instance.
            if (time.GetElapsedTime(start) >= patience)
            {
                throw new LinodeApiException(
                    LinodeApiFailureKind.Unsettled,
                    operation,
                    "the instance still exists"
                );
            }

            await Task.Delay(LinodePolling.Interval, time, ct);
        }
    }
}
