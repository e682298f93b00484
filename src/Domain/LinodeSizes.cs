namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The conversions from the sizes a product configures to a count of bytes.
/// </summary>
public static class LinodeSizes
{
    /// <summary>One megabyte, read as 1024 × 1024 bytes.</summary>
    public const long BytesPerMegabyte = 1_048_576;

    /// <summary>One gigabyte, read as 1024 × 1024 × 1024 bytes.</summary>
    public const long BytesPerGigabyte = 1_073_741_824;

    /// <summary>The bytes a size in megabytes asks for, or <c>null</c> when it does not fit one.</summary>
    public static long? FromMegabytes(long? megabytes) => Scale(megabytes, BytesPerMegabyte);

    /// <summary>The bytes a size in gigabytes asks for, or <c>null</c> when it does not fit one.</summary>
    public static long? FromGigabytes(long? gigabytes) => Scale(gigabytes, BytesPerGigabyte);

    /// <summary>
    /// A null size fails the "is &gt;= 0" pattern and comes back null. The bound is checked by
    /// division so the multiplication cannot overflow: 8,589,934,591 GB fits, and one more returns
    /// null.
    /// </summary>
    private static long? Scale(long? value, long bytesPerUnit) =>
        value is >= 0 && value <= long.MaxValue / bytesPerUnit ? value! * bytesPerUnit : null;
}
