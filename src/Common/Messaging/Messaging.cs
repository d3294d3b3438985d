/*
 * Defines command and query contracts whose handlers report outcomes as Result values, plus a
 * decorator that puts validation in front of a command handler. The decorator wraps an inner
 * handler and runs every supplied validator against the command first, and only a command with no
 * failures reaches the inner handler.
 */
using FluentValidation;

namespace Verdict.Web.Api.Common.Messaging;

/// <summary>A request that runs something.</summary>
public interface ICommand<TResponse>;

public interface ICommandHandler<in TCommand, TResponse>
    where TCommand : ICommand<TResponse>
{
    Task<Result<TResponse>> Handle(TCommand command, CancellationToken cancellationToken);
}

/// <summary>A request that reads something.</summary>
public interface IQuery<TResponse>;

public interface IQueryHandler<in TQuery, TResponse>
    where TQuery : IQuery<TResponse>
{
    Task<Result<TResponse>> Handle(TQuery query, CancellationToken cancellationToken);
}

/// <summary>
/// Runs a command's validators before its handler; their failures become a Validation error.
/// </summary>
public sealed class ValidationDecorator<TCommand, TResponse>(
    ICommandHandler<TCommand, TResponse> inner,
    IEnumerable<IValidator<TCommand>> validators)
    : ICommandHandler<TCommand, TResponse>
    where TCommand : ICommand<TResponse>
{
    public Task<Result<TResponse>> Handle(TCommand command, CancellationToken cancellationToken)
    {
        // Failures from all validators are merged and grouped by property, so two messages on
        // Input become one key holding a two-element array.
        Dictionary<string, string[]> errors = validators
            .SelectMany(v => v.Validate(command).Errors)
            .GroupBy(f => f.PropertyName)
            .ToDictionary(g => g.Key, g => g.Select(f => f.ErrorMessage).ToArray());

        return errors.Count == 0
            ? inner.Handle(command, cancellationToken)
            : Task.FromResult(Result.Failure<TResponse>(new ValidationError(errors)));
    }
}
