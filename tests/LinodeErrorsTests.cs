/*
 * Checks how error answers from the Linode API are sorted. Classify turns a status code and its
 * list of error entries into a LinodeFailure, or null when the answer is not one it knows.
 * ToRefusal turns a failure into the panel's refusal reason, and KindOf puts any other status code
 * into a failure kind.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Linode.Tests;

public class LinodeErrorsTests
{
    /// <summary>
    /// Pairs the failure a 400 should stand for with the field its error entry must name. A 400 is
    /// only ever classified through such a meaning.
    /// </summary>
    private static readonly LinodeBadRequestMeaning PasswordMeaning = new(LinodeFailure.PasswordRejected, "root_pass");

    [Fact]
    public void Classify_reads_only_the_rejections_it_knows()
    {
        Assert.Equal(LinodeFailure.NotFound, LinodeErrors.Classify(HttpStatusCode.NotFound, [new("Not found")]));
        // Exactly one entry with the known reason is needed: two entries, or another reason text,
        // leave the answer unclassified.
        Assert.Null(LinodeErrors.Classify(HttpStatusCode.NotFound, [new("Not found"), new("Not found")]));
        Assert.Null(LinodeErrors.Classify(HttpStatusCode.NotFound, [new("Gone away")]));
        Assert.Equal(LinodeFailure.AccessDenied, LinodeErrors.Classify(HttpStatusCode.Unauthorized, [new("Invalid Token")]));
        // An empty or absent error list classifies as nothing, even for a 401.
        Assert.Null(LinodeErrors.Classify(HttpStatusCode.Unauthorized, []));
        Assert.Null(LinodeErrors.Classify(HttpStatusCode.Unauthorized, null));
    }

    [Fact]
    public void Classify_takes_a_400_only_when_it_names_the_field_the_caller_means()
    {
        Assert.Equal(LinodeFailure.PasswordRejected,
            LinodeErrors.Classify(HttpStatusCode.BadRequest, [new("too weak", "root_pass")], PasswordMeaning));
        // An error on another field, or no meaning passed at all, leaves the 400 unclassified.
        Assert.Null(LinodeErrors.Classify(HttpStatusCode.BadRequest, [new("bad", "image")], PasswordMeaning));
        Assert.Null(LinodeErrors.Classify(HttpStatusCode.BadRequest, [new("too weak", "root_pass")]));
    }

    [Fact]
    public void ToRefusal_maps_access_and_password_and_throws_for_a_missing_resource()
    {
        Assert.Equal(PanelRefusalReason.PermissionDenied, LinodeFailure.AccessDenied.ToRefusal());
        Assert.Equal(PanelRefusalReason.PasswordInvalid, LinodeFailure.PasswordRejected.ToRefusal());
        // NotFound has no refusal reason, so ToRefusal throws a LinodeApiException of kind
        // Unexpected instead of returning one.
        Assert.Equal(LinodeApiFailureKind.Unexpected,
            Assert.Throws<LinodeApiException>(() => LinodeFailure.NotFound.ToRefusal()).Kind);
    }

    [Fact]
    public void KindOf_tells_rate_limits_and_server_errors_from_the_rest()
    {
        Assert.Equal(LinodeApiFailureKind.RateLimited, LinodeErrors.KindOf(HttpStatusCode.TooManyRequests));
        Assert.Equal(LinodeApiFailureKind.ServerError, LinodeErrors.KindOf(HttpStatusCode.BadGateway));
        Assert.Equal(LinodeApiFailureKind.Unexpected, LinodeErrors.KindOf(HttpStatusCode.Conflict));
    }
}
