/*
 * Carries an operation's outcome: a success flag, a message and a list of error strings, with
 * OperationResult<T> adding a Value. Both constructors are non-public, so instances come from the
 * static Success and Failure factories.
 */
namespace GARNODOR.Core.Common;

public class OperationResult
{
    protected OperationResult(bool succeeded, string message, IReadOnlyList<string> errors)
    {
        Succeeded = succeeded;
        Message = message;
        Errors = errors;
    }

    public bool Succeeded { get; }
    public string Message { get; }
    public IReadOnlyList<string> Errors { get; }

    public static OperationResult Success(string message = "") =>
        new(true, message, Array.Empty<string>());

    /// <summary>
    /// A caller passing null explicitly as the params array gets an empty list, so Errors stays
    /// non-null on this path.
    /// </summary>
    public static OperationResult Failure(string message, params string[] errors) =>
        new(false, message, errors ?? Array.Empty<string>());
}

public sealed class OperationResult<T> : OperationResult
{
    private OperationResult(bool succeeded, T? value, string message, IReadOnlyList<string> errors)
        : base(succeeded, message, errors)
    {
        Value = value;
    }

    public T? Value { get; }

    public static OperationResult<T> Success(T value, string message = "") =>
        new(true, value, message, Array.Empty<string>());

    /// <summary>
    /// Hides the base Failure so the generic type returns OperationResult&lt;T&gt;, with Value left
    /// at its default.
    /// </summary>
    public new static OperationResult<T> Failure(string message, params string[] errors) =>
        new(false, default, message, errors ?? Array.Empty<string>());
}
