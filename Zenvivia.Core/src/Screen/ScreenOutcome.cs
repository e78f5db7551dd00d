/*
 * Holds a tool result as either a value or an error; the private constructor leaves Success and
 * Failure as the only ways to build one, and Map carries a failure through unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvivia.Core.Screen;

/// <summary>A tool result is either a value or a named error — never both.</summary>
public sealed class ScreenOutcome<T> where T : class
{
    private ScreenOutcome(T? value, ScreenError? error)
    {
        Value = value;
        Error = error;
    }

    public T? Value { get; }
    public ScreenError? Error { get; }
    public bool IsSuccess => Error is null;

    public static ScreenOutcome<T> Success(T value) => new(value, null);
    public static ScreenOutcome<T> Failure(ScreenError error) => new(null, error);

    /// <summary>
    /// Only a success reaches change, which gets Value; an existing error is rewrapped for the new
    /// type without calling change.
    /// </summary>
    public ScreenOutcome<TOther> Map<TOther>(Func<T, TOther> change) where TOther : class =>
        Error is { } error
            ? ScreenOutcome<TOther>.Failure(error)
            : ScreenOutcome<TOther>.Success(change(Value!));
}
