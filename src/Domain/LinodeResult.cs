using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The outcome of a change: either it took effect or it was refused, and the refusal is one
/// of the closed set.
/// </summary>
/// <param name="Failure">Why it was refused, otherwise <c>null</c>.</param>
public sealed record LinodeResult(LinodeFailure? Failure)
{
    /// <summary>A change that was accepted.</summary>
    public static LinodeResult Accept() => new((LinodeFailure?)null);

    /// <summary>A change that was refused.</summary>
    public static LinodeResult Fail(LinodeFailure failure) => new(failure);
}

/// <summary>
/// The outcome of a question whose answer is given at once: a value, or the refusal that took
/// its place.
/// </summary>
/// <typeparam name="T">The answer.</typeparam>
public sealed class LinodeResult<T>
    where T : class
{
    /// <summary>
    /// A refused answer stores null here instead of a placeholder, and Value throws rather than
    /// hand null back.
    /// </summary>
    private readonly T? _value;

    /// <summary>
    /// The constructor is private, so values are built only through Accept and Fail. Exactly one of
    /// value and failure is set, and the failure is null after Accept.
    /// </summary>
    private LinodeResult(T? value, LinodeFailure? failure)
    {
        _value = value;
        Failure = failure;
    }

    /// <summary>Why the answer was not produced, otherwise <c>null</c>.</summary>
    public LinodeFailure? Failure { get; }

    /// <summary>The answer, which is only read when the question was accepted.</summary>
    /// <exception cref="System.InvalidOperationException">Thrown when the question was refused.</exception>
    public T Value => _value ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>An answer that was produced.</summary>
    public static LinodeResult<T> Accept(T value) => new(value, null);

    /// <summary>A question that was refused.</summary>
    public static LinodeResult<T> Fail(LinodeFailure failure) => new(null, failure);
}
