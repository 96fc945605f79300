/*
 * The example host as the tests start it: its own SQLite file, no seed at start, drawn images so
 * that no download is tried, and the SMTP port the test names.
 */
using Microsoft.AspNetCore.Mvc.Testing;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

/// <summary>WebApplicationFactory over the example host with test settings.</summary>
public sealed class ExampleHost(int smtpPort = 1) : WebApplicationFactory<Program>
{
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"seeder-{Guid.NewGuid():N}.db");

    /// <inheritdoc />
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:ContentSeeder", $"Data Source={_database};Pooling=false");
        builder.UseSetting("ContentSeeder:SeedOnStartup", "false");
        builder.UseSetting("ContentSeeder:ImageProvider", "Generated");
        builder.UseSetting("ContentSeeder:Smtp:Port", smtpPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
