using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// One entry of a rejected request's error list. An entry need not name a
/// field: a failure that concerns the whole request reports no field at all.
/// </summary>
public sealed record LinodeErrorEntry(string Reason, string? Field = null);

/// <summary>
/// Maps the API's rejections onto the two outcomes the contract knows: a
/// specific domain failure, or a refused operation carrying a
/// <see cref="PanelRefusalReason"/>. The caller chooses how a domain failure
/// surfaces from the answer it was told to give.
/// </summary>
public static class LinodeErrors
{
    public const string NotFoundReason = "Not found";

    /// <summary>
    /// The failure a rejection stands for, or <c>null</c> where it is not one
    /// this plugin recognises.
    /// </summary>
    /// <remarks>
    /// A 400 is ambiguous by itself. The caller that knows which request the
    /// error came from passes the mapping it means. A missing resource is
    /// matched by the platform's exact words, as the single entry of the list.
    /// </remarks>
    public static LinodeFailure? Classify(
        HttpStatusCode httpStatus,
        IReadOnlyList<LinodeErrorEntry>? errors,
        LinodeBadRequestMeaning? badRequest = null)
    {
        // A missing or empty list maps to null whatever the status, so even a bare 401 goes
        // unrecognised.
        if (errors is null || errors.Count == 0)
        {
            return null;
        }

        return httpStatus switch
        {
            HttpStatusCode.NotFound when errors is [{ Reason: NotFoundReason }]
                => LinodeFailure.NotFound,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => LinodeFailure.AccessDenied,
            HttpStatusCode.BadRequest when badRequest is not null
                                           && errors.Any(error => error.Field == badRequest.Field)
                => badRequest.Failure,
            _ => null
        };
    }

    public static PanelRefusalReason ToRefusal(this LinodeFailure failure)
        => failure switch
        {
            LinodeFailure.AccessDenied => PanelRefusalReason.PermissionDenied,
            LinodeFailure.PasswordRejected => PanelRefusalReason.PasswordInvalid,
            LinodeFailure.NotFound => throw new LinodeApiException(
                LinodeApiFailureKind.Unexpected,
                "the platform answered that a resource does not exist where it was expected"),
            _ => throw new InvalidOperationException("The failure is a value this code does not handle.")
        };

    /// <summary>
    /// What a transport outcome means, independent of which rejection the call
    /// meant to elicit.
    /// </summary>
    public static LinodeApiFailureKind KindOf(HttpStatusCode httpStatus)
        => httpStatus switch
        {
            HttpStatusCode.TooManyRequests => LinodeApiFailureKind.RateLimited,
            >= HttpStatusCode.InternalServerError => LinodeApiFailureKind.ServerError,
            _ => LinodeApiFailureKind.Unexpected
        };
}
