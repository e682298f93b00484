namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// One poll of a Linode's meters, kept whole so the poller posts one thing rather than numbers
/// that have to stay in step.
/// </summary>
/// <param name="CpuSample">
/// A rate rather than a total; dividing by <see cref="LinodeInstance.Vcpus"/> converts it into a
/// percentage of the Linode.
/// </param>
/// <param name="TransferUsedBytes">The transfer used, in bytes.</param>
public sealed record LinodeMetrics(double? CpuSample, long? TransferUsedBytes)
{
    /// <summary>
    /// <see cref="CpuSample"/> as a percentage of the whole machine, capped at 100, or null when
    /// there is nothing to say - no sample, a negative or non-finite one, or no positive vCPU count.
    /// </summary>
    public double? CpuPercent(int? vcpus)
    {
        // NaN, infinities and negative samples are rejected here. A zero vCPU count is also
        // excluded, because double division by zero would yield infinity instead of throwing.
        if (CpuSample is not { } sample || vcpus is not > 0 || !double.IsFinite(sample) || sample < 0)
        {
            return null;
        }

        // A sample of 150 on 2 vCPUs gives 75. A sample of 500 on 4 gives 125, capped to 100.
        return Math.Min(100, sample / vcpus.Value);
    }
}
