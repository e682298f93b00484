namespace Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

/// <summary>Why a call to Linode could not do what was asked, as distinct from what Linode did with it.</summary>
public enum LinodeFailure
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value names no failure. The connection test reports
    /// NotFound as Unreachable.
    /// </summary>
    NotFound = 1,
    AccessDenied = 2,

    /// <summary>
    /// Linode refused the root password this call sent. Kept apart from <see cref="AccessDenied"/>
    /// because the next step differs: "choose another password and try again" rather than
    /// "replace the API token".
    /// </summary>
    PasswordRejected = 3
}
