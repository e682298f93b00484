using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// What a 400 response to a request means.
/// </summary>
/// <remarks>
/// A 400 is ambiguous by itself: failures of different kinds are told apart
/// only by the field the error names, so a mapping that carried a single
/// expectation would claim every failure of the other kind as its own. The
/// mapping therefore carries the field too.
/// </remarks>
public sealed record LinodeBadRequestMeaning(LinodeFailure Failure, string Field);
