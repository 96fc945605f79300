/*
 * The seeder's start: when the host starts, the migration creates the tracking tables, one banner
 * names the text and image providers, and, when SeedOnStartup is set, a seed of every definition
 * starts in the background as a normal run that the monitor tracks.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.Infrastructure;
using RenleTra.Optimizely.ContentSeeder.Localization;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder;

/// <summary>Runs the migration, logs the providers banner and seeds on start-up when asked.</summary>
internal sealed class ContentSeederStartup(
    IServiceScopeFactory scopes,
    BackgroundJobOrchestrator jobs,
    IOptions<ContentSeederOptions> options,
    ILogger<ContentSeederStartup> logger) : IHostedService
{
    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using (AsyncServiceScope scope = scopes.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<ContentSeederMigration>().RunAsync(cancellationToken).ConfigureAwait(false);
            SeederProviders providers = DescribeProviders(scope.ServiceProvider);
            logger.LogInformation(
                "ContentSeeder: text provider {Text}; image provider {Images}.",
                Named(providers.Text), Named(providers.Images));
        }

        if (options.Value.SeedOnStartup)
        {
            jobs.TryStart(BackgroundJobOrchestrator.Seed, new SeedCommand());
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>The text and image providers as they describe themselves.</summary>
    internal static SeederProviders DescribeProviders(IServiceProvider services)
    {
        object text = services.GetRequiredService<IContentGenerationProvider>();
        object images = services.GetRequiredService<IImageSource>();
        return new SeederProviders(Describe(text), Describe(images));
    }

    private static ProviderInfo Describe(object provider) =>
        (provider as IDescribesProvider)?.Describe() ?? new ProviderInfo(provider.GetType().Name);

    /// <summary>The provider's name, followed by its detail in brackets when it has one.</summary>
    private static string Named(ProviderInfo provider) =>
        provider.Detail is null ? provider.Name : $"{provider.Name} ({provider.Detail})";
}
