using Verdict.RuleEngine.Execution;

namespace Verdict.Web.Api.Common;

/// <summary>
/// Kind of failure; it decides the HTTP status.
/// </summary>
public enum ErrorType { Validation, NotFound }

/// <summary>
/// A failure: its code, description and type.
/// </summary>
public record Error(string Code, string Description, ErrorType Type);

/// <summary>
/// Validation failures: each property with its messages.
/// </summary>
public sealed record ValidationError(Dictionary<string, string[]> Errors)
    : Error("Validation.General", "One or more validation errors occurred.", ErrorType.Validation);

/// <summary>
/// Outcome of an operation: success, or an <see cref="Common.Error"/>.
/// </summary>
public class Result(Error? error)
{
    public Error? Error { get; } = error;

    public bool IsSuccess => Error is null;

    public static Result<T> Failure<T>(Error error) => new(default, error);
}

/// <summary>
/// A result that carries a value on success.
/// </summary>
public sealed class Result<T>(T? value, Error? error) : Result(error)
{
    public T Value => value!;

    public static implicit operator Result<T>(T value) => new(value, null);
}

/// <summary>
/// Turns the rule engine's exceptions into failure results.
/// </summary>
public static class EngineErrors
{
    public static async Task<Result<T>> RunAsync<T>(Func<Task<T>> run)
    {
        try
        {
            return await run();
        }
        catch (RulesetVersionNotFoundException e)
        {
            return Result.Failure<T>(new Error("RuleEngine.RulesetVersionNotFound", e.Message, ErrorType.NotFound));
        }
    }
}
