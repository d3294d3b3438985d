namespace Verdict.Web.Api.Common.Extensions;

public static class ResultExtensions
{
    /// <summary>
    /// Maps the value on success, or the failed result.
    /// </summary>
    public static TOut Match<T, TOut>(this Result<T> result, Func<T, TOut> onSuccess, Func<Result, TOut> onFailure)
        => result.IsSuccess ? onSuccess(result.Value) : onFailure(result);
}

public static class CustomResults
{
    /// <summary>
    /// A problem response: status by error type, the code as title, the description as detail.
    /// </summary>
    public static IResult Problem(Result result) => Results.Problem(
        title: result.Error!.Code,
        detail: result.Error.Description,
        statusCode: result.Error.Type switch
        {
            ErrorType.Validation => 400,
            ErrorType.NotFound => 404,
            _ => 500,
        },
        extensions: result.Error is ValidationError v ? new Dictionary<string, object?> { ["errors"] = v.Errors } : null);
}
