/*
 * The seeder's HTTP surface as minimal-API endpoints under /contentseeder: the admin page, the
 * status, the definition ids, seed, reseed and delete runs started in the background (202, or 409
 * while a run is going), the dry run answered at once, and cancel. The requester of a run is the
 * signed-in user's name and email claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Localization;
using RenleTra.Optimizely.ContentSeeder.UI;

namespace RenleTra.Optimizely.ContentSeeder;

/// <summary>Maps the content seeder's admin page and API.</summary>
public static class ContentSeederEndpoints
{
    /// <summary>The path of the admin page; <c>AdminPageUrl</c> should point here.</summary>
    public const string AdminPath = "/contentseeder";

    /// <summary>Maps the admin page at <see cref="AdminPath"/> and the API beneath it.</summary>
    public static IEndpointRouteBuilder MapContentSeeder(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet(AdminPath, () => Results.Content(AdminPage.Html, "text/html"));
        var api = endpoints.MapGroup(AdminPath + "/api");

        api.MapGet("/status", async (IServiceProvider services, ISeedTracker tracker, SeedOperationMonitor monitor, IContentCapabilities capabilities, CancellationToken ct) =>
        {
            var status = await tracker.GetStatusAsync(ct).ConfigureAwait(false);
            var changed = await services.GetRequiredService<IRequestHandler<GetChangedDefinitionsQuery, IReadOnlyList<string>>>()
                .HandleAsync(new GetChangedDefinitionsQuery(), ct).ConfigureAwait(false);
            var definitions = await tracker.GetDefinitionStatusesAsync(ct).ConfigureAwait(false);
            return Results.Ok(status with
            {
                Definitions = definitions.Select(d => d with { ModifiedSinceSeeded = changed.Contains(d.SeedDefinitionId) }).ToList(),
                ChangedDefinitions = [.. changed],
                Providers = ContentSeederStartup.DescribeProviders(services),
                Operation = monitor.Current,
                SupportsSections = capabilities.SupportsSections,
            });
        });

        api.MapGet("/definitions", async (IRequestHandler<GetDefinitionIdsQuery, IReadOnlyList<string>> handler, CancellationToken ct) =>
            Results.Ok(await handler.HandleAsync(new GetDefinitionIdsQuery(), ct).ConfigureAwait(false)));

        api.MapPost("/seed", (string? id, BackgroundJobOrchestrator jobs, ClaimsPrincipal user) =>
            Start(jobs, BackgroundJobOrchestrator.Seed, new SeedCommand(id), user));
        api.MapPost("/reseed", (string? id, BackgroundJobOrchestrator jobs, ClaimsPrincipal user) =>
            Start(jobs, BackgroundJobOrchestrator.Reseed, new ReseedCommand(id), user));
        api.MapPost("/delete", (string? id, BackgroundJobOrchestrator jobs, ClaimsPrincipal user) =>
            Start(jobs, BackgroundJobOrchestrator.Delete, new DeleteAllCommand(id), user));

        api.MapGet("/dry-run", async (string? id, IRequestHandler<DryRunQuery, DryRunResult> handler, CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await handler.HandleAsync(new DryRunQuery(id), ct).ConfigureAwait(false));
            }
            catch (InvalidOperationException ex)
            {
                return Results.NotFound(ex.Message);
            }
        });

        api.MapPost("/cancel", (SeedOperationMonitor monitor) =>
            monitor.RequestCancel() ? Results.Accepted() : Results.Conflict("No run is going."));
        return endpoints;
    }

    private static IResult Start<TCommand>(BackgroundJobOrchestrator jobs, string name, TCommand command, ClaimsPrincipal user)
        where TCommand : IRequest<OperationCompleted> =>
        jobs.TryStart(name, command, user.FindFirstValue(ClaimTypes.Email), user.FindFirstValue(ClaimTypes.Name))
            ? Results.Accepted(AdminPath + "/api/status")
            : Results.Conflict("A run is already going.");
}
