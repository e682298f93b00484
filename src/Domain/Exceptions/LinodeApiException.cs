using System;
using System.Net;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;

/// <summary>
/// A failure of a Linode operation that the caller did not expect, carrying a closed kind
/// that describes the category of the failure.
/// </summary>
public sealed class LinodeApiException : Exception
{
    /// <summary>A failure detected before any request was sent.</summary>
    public LinodeApiException(LinodeApiFailureKind kind, string problem)
        : base("Linode: " + problem + ".")
    {
        // Kind carries the category so callers can branch on it instead of parsing the message.
        // This message reads "Linode: problem.".
        Kind = kind;
    }

    /// <summary>The client's own reading of an unexpected answer to an operation.</summary>
    public LinodeApiException(LinodeApiFailureKind kind, string operation, string problem)
        : base($"Linode {operation}: {problem}.")
    {
        Kind = kind;
    }

    /// <summary>An answer that was a platform error.</summary>
    public LinodeApiException(LinodeApiFailureKind kind, string operation, HttpStatusCode httpStatus, string problem)
        : base($"Linode {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        // The status is cast to its number, giving a message such as "Linode create failed with
        // HTTP 400: problem.".
        Kind = kind;
    }

    /// <summary>The category of the failure.</summary>
    public LinodeApiFailureKind Kind { get; }
}
