/*
 * Registers the seeder's services: options from the ContentSeeder section, the named HttpClient,
 * the request handlers, tracking and migration, the text and image providers, the orchestrator,
 * the operation monitor and background runs, the completion email and the start-up service. The
 * no-connector defaults are added with TryAdd, so a CMS connector registered earlier wins; the
 * host supplies the IDbConnection and the IContentWriter.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Infrastructure;
using RenleTra.Optimizely.ContentSeeder.Localization;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Orchestration;
using RenleTra.Optimizely.ContentSeeder.Providers;
using RenleTra.Optimizely.ContentSeeder.Providers.Bogus;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;
using RenleTra.Optimizely.ContentSeeder.UI;

namespace RenleTra.Optimizely.ContentSeeder;

/// <summary>Adds the content seeder to an application's services.</summary>
public static class ContentSeederServiceCollectionExtensions
{
    /// <summary>The configuration section the options bind to.</summary>
    public const string SectionName = "ContentSeeder";

    /// <summary>
    /// Registers the content seeder. Seed definitions are registered by the host as
    /// <see cref="ISeedDefinition"/>; a host may register its own <see cref="IContentGenerationProvider"/>
    /// (for example a subclass of the AI base) before this call.
    /// </summary>
    public static IServiceCollection AddContentSeeder(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<ContentSeederOptions>(configuration.GetSection(SectionName));
        services.AddHttpClient(ContentSeederNames.HttpClient);

        services.AddTransient<IRequestHandler<SeedCommand, OperationCompleted>, SeedCommandHandler>();
        services.AddTransient<IRequestHandler<ReseedCommand, OperationCompleted>, ReseedCommandHandler>();
        services.AddTransient<IRequestHandler<DeleteAllCommand, OperationCompleted>, DeleteAllCommandHandler>();
        services.AddTransient<IRequestHandler<DryRunQuery, DryRunResult>, DryRunQueryHandler>();
        services.AddTransient<IRequestHandler<GetChangedDefinitionsQuery, IReadOnlyList<string>>, GetChangedDefinitionsQueryHandler>();
        services.AddTransient<IRequestHandler<GetDefinitionIdsQuery, IReadOnlyList<string>>, GetDefinitionIdsQueryHandler>();

        services.AddScoped<ISeedTracker, ContentSeederRepository>();
        services.AddScoped<ContentSeederMigration>();
        services.TryAddSingleton<IBogusPropertyMap, DefaultBogusPropertyMap>();
        services.TryAddScoped<BogusContentGenerationProvider>();
        services.TryAddScoped<IContentGenerationProvider, BogusContentGenerationProvider>();
        services.AddScoped<ISeedDefinitionAccessor, SeedDefinitionAccessor>();
        services.AddSingleton<SeedOperationMonitor>();
        services.AddSingleton<BackgroundJobOrchestrator>();
        services.AddScoped<ISeedCompletedHandler, SeedCompletionEmail>();

        services.TryAddSingleton<IContentModelAdapter, NullContentModelAdapter>();
        services.TryAddSingleton<IRichTextConverter, NullRichTextConverter>();
        services.TryAddSingleton<IContentCapabilities>(new ContentCapabilities(SupportsSections: false));

        // The chain: the configured (or pinned) provider first, the drawn image when it fails.
        services.AddScoped<PicsumImageSource>();
        services.AddScoped<DoodleIpsumImageSource>();
        services.AddScoped<GeneratedImageSource>();
        services.AddScoped<IImageSource>(sp =>
        {
            var generated = sp.GetRequiredService<GeneratedImageSource>();
            return new FallbackImageSource(
                provider => provider switch
                {
                    ImageProvider.Picsum => sp.GetRequiredService<PicsumImageSource>(),
                    ImageProvider.DoodleIpsum => sp.GetRequiredService<DoodleIpsumImageSource>(),
                    _ => generated,
                },
                sp.GetRequiredService<IOptions<ContentSeederOptions>>().Value.ImageProvider,
                generated);
        });
        services.AddScoped<IImageContentFactory, SeededImageContentFactory>();
        services.AddScoped<IVideoProvider, VideoProvider>();

        services.AddScoped<ISeedOrchestrator, SeedOrchestrator>();
        services.AddHostedService<ContentSeederStartup>();
        return services;
    }
}
