/*
 * Stand-in for the maker's mediator abstractions package (RenleTra.MicroMediator.Abstractions),
 * which no registry here serves. It holds only what the library's handlers use: the request
 * marker and the handler contract. No mediator class is called; callers resolve a handler from
 * dependency injection and call HandleAsync on it.
 */
namespace RenleTra.MicroMediator.Abstractions;

/// <summary>
/// Marks a request that a single handler answers with a <typeparamref name="TResponse"/>.
/// </summary>
/// <typeparam name="TResponse">The type of the handler's answer.</typeparam>
public interface IRequest<TResponse>;

/// <summary>
/// Handles one kind of request.
/// </summary>
/// <typeparam name="TRequest">The request handled.</typeparam>
/// <typeparam name="TResponse">The type of the answer.</typeparam>
public interface IRequestHandler<in TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    /// <summary>
    /// Handles the request.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <param name="cancellationToken">Cancels the work.</param>
    /// <returns>The answer.</returns>
    ValueTask<TResponse> HandleAsync(TRequest request, CancellationToken cancellationToken);
}
