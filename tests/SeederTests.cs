/*
 * Tests of the seeder's jobs through the code as the example host joins it.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Example;
using RenleTra.Optimizely.ContentSeeder.Infrastructure;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;
using RenleTra.Optimizely.ContentSeeder.Stubs;
using Xunit;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

/// <summary>
/// Most tests start an ExampleHost, which does not seed on startup, and drive the orchestrator,
/// tracker and CMS either directly or through the HTTP endpoints.
/// </summary>
public class SeederTests
{
    [Fact]
    public async Task GeneratedImageIsPngOfTheAskedSize()
    {
        // The generated source needs no network; here it is asked for a 300 by 200 image.
        var image = await new GeneratedImageSource().GetImageAsync(new ImageRequest(300, 200));

        Assert.Equal(".png", image.Extension);
        // A PNG file opens with a fixed signature, and its first four bytes are checked here.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Bytes[..4]);
        // In a PNG the IHDR chunk follows the 8-byte signature, its 4-byte length and its 4-byte
        // type, so the big-endian width sits at offset 16 and the height at 20.
        Assert.Equal(300, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.Bytes.AsSpan(16)));
        Assert.Equal(200, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.Bytes.AsSpan(20)));
    }

    [Fact]
    public async Task MigrationRunsTwiceAndRepositoryRoundTrips()
    {
        // A :memory: SQLite database exists only while its connection stays open, so this one
        // opened connection serves both the migration and the repository.
        using var db = new SqlServerOnSqliteConnection("Data Source=:memory:");
        db.Open();
        var migration = new ContentSeederMigration(db, NullLogger<ContentSeederMigration>.Instance);
        await migration.RunAsync();
        // The second run must succeed because the connection turns the migration's IF NOT EXISTS
        // guard into CREATE TABLE IF NOT EXISTS and CREATE INDEX IF NOT EXISTS.
        await migration.RunAsync();
        var repository = new ContentSeederRepository(db, Microsoft.Extensions.Options.Options.Create(new Options.ContentSeederOptions()));
        // The record is a block inserted as partial, and its Guid values are written as 16-byte
        // blobs.
        var record = new ContentSeederRecord
        {
            Id = Guid.NewGuid(), SeedDefinitionId = "d", ContentType = ContentSeederRecord.ContentTypes.Block, BlockDefinitionId = "b",
            ContentGuid = Guid.NewGuid(), Language = "en", SeedRunId = Guid.NewGuid(), IsPartial = true,
            CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
        };

        await repository.InsertAsync(record);
        Assert.True((await repository.GetStatusAsync()).HasPartialRun);
        // Lookup by block definition does not return the record while it is partial.
        Assert.Null(await repository.GetBlockByDefinitionIdAsync("b", "en"));
        // Completing the record sets its content id to 42 and clears the partial flag, as the
        // later asserts show.
        await repository.MarkCompleteAsync(record.Id, 42);

        var status = await repository.GetStatusAsync();
        // After completion the one block is counted and no partial run remains.
        Assert.Equal((1, false), (status.TrackedBlockCount, status.HasPartialRun));
        Assert.NotNull(status.LastSeededUtc);
        var block = await repository.GetBlockByDefinitionIdAsync("b", "en");
        // The Guids read back equal the ones written, so the blob handler round-trips them.
        Assert.Equal((record.Id, record.ContentGuid, 42, false), (block!.Id, block.ContentGuid, block.ContentId, block.IsPartial));
        // On SQLite, TRUNCATE TABLE runs as DELETE FROM, which leaves nothing for the definition.
        await repository.TruncateAsync();
        Assert.Empty(await repository.GetByDefinitionAsync("d"));
    }

    [Fact]
    public async Task OrchestratorSeedsReseedsDryRunsAndDeletes()
    {
        await using var host = new ExampleHost();
        var services = host.Services;
        var cms = services.GetRequiredService<InMemoryCms>();
        using var scope = services.CreateScope();
        // The orchestrator and tracker come from one scope; the CMS that the asserts read comes
        // from the root provider.
        var orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();
        var tracker = scope.ServiceProvider.GetRequiredService<ISeedTracker>();

        // The example host registers only the sample-site definition.
        Assert.Equal(["sample-site"], orchestrator.DefinitionIds);
        // Before any seed, the dry run would create 12 items, matching the 10 pages and 2 blocks
        // counted below.
        Assert.Equal(12, (await orchestrator.DryRunAsync()).Definitions[0].WouldCreate);
        await orchestrator.SeedAsync("sample-site");
        // Seeding all after seeding sample-site adds nothing: the counts stay at 10 pages and 2
        // blocks.
        await orchestrator.SeedAsync();

        var status = await tracker.GetStatusAsync();
        Assert.Equal((10, 2), (status.TrackedPageCount, status.TrackedBlockCount));
        var start = Assert.IsType<StartPage>(Assert.Single(cms.Children(cms.PagesRoot)));
        Assert.Equal(["en", "sv"], cms.Languages(new ContentHandle(start.ContentLink!.Id.ToString())).Order());
        // Four pages sit directly under the start page.
        Assert.Equal(4, cms.Children(new ContentHandle(start.ContentLink.Id.ToString())).Count);
        Assert.NotNull(start.HeroImage);
        Assert.Single(start.MainContentArea!);
        // The contact reference resolves to an article named Contact in English.
        Assert.Equal("Contact", ((ArticlePage)cms.Get(new ContentHandle(start.ContactPage!.Id.ToString()), "en")!).Name);
        Assert.Equal("https://www.youtube.com/watch?v=dQw4w9WgXcQ", start.VideoUrl);
        Assert.NotEmpty(cms.MediaIn("Images/Seeded/sample-site"));
        var dry = (await orchestrator.DryRunAsync()).Definitions[0];
        // After the seed, all 12 items would be skipped and the tree matches what was seeded.
        Assert.Equal((0, 12, false), (dry.WouldCreate, dry.WouldSkip, dry.DefinitionChanged));
        Assert.Empty(await orchestrator.GetChangedDefinitionsAsync());

        // Reseed replaces rather than adds: there are still 10 tracked pages and one root page.
        await orchestrator.ReseedAsync("sample-site");
        Assert.Equal(10, (await tracker.GetStatusAsync()).TrackedPageCount);
        Assert.Single(cms.Children(cms.PagesRoot));

        // Delete all clears tracking, the pages under the root and the seeded media folder.
        await orchestrator.DeleteAllAsync();
        Assert.Equal(0, (await tracker.GetStatusAsync()).TrackedPageCount);
        Assert.Empty(cms.Children(cms.PagesRoot));
        Assert.Empty(cms.MediaIn("Images/Seeded/sample-site"));
        // An unknown definition id throws, and the message names that id.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.SeedAsync("nope"));
        Assert.Contains("nope", error.Message);
    }

    [Fact]
    public async Task ChangedTreeIsReportedUntilReseeded()
    {
        // The test keeps the instance so that it can change Count after the seed.
        var definition = new CountedDefinition();
        await using var example = new ExampleHost();
        // The definition is registered as one more ISeedDefinition beside the example's; only
        // "counted" is seeded.
        await using var host = example.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<ISeedDefinition>(definition)));
        using var scope = host.Services.CreateScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();
        await orchestrator.SeedAsync("counted");

        // Raising Count from 1 to 2 makes Build return a different tree from the one seeded.
        definition.Count = 2;

        // The change shows both in the changed list and in the dry run.
        Assert.Equal(["counted"], await orchestrator.GetChangedDefinitionsAsync());
        Assert.True((await orchestrator.DryRunAsync("counted")).Definitions[0].DefinitionChanged);
        // Reseed records the new tree, so nothing is reported changed afterwards.
        await orchestrator.ReseedAsync("counted");
        Assert.Empty(await orchestrator.GetChangedDefinitionsAsync());
    }

    [Fact]
    public async Task FailedSaveLeavesAPartialRunUntilReseeded()
    {
        await using var example = new ExampleHost();
        await using var host = example.WithWebHostBuilder(b => b.ConfigureTestServices(
            s => s.AddSingleton<IContentWriter>(sp => new FailsOnceOnContact(sp.GetRequiredService<InMemoryCms>()))));
        using var scope = host.Services.CreateScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();
        var tracker = scope.ServiceProvider.GetRequiredService<ISeedTracker>();

        // The writer's IOException comes out of SeedAsync uncaught.
        await Assert.ThrowsAsync<IOException>(() => orchestrator.SeedAsync());

        // The run stays marked partial in both the tracker and the dry run.
        Assert.True((await tracker.GetStatusAsync()).HasPartialRun);
        Assert.True((await orchestrator.DryRunAsync()).Definitions[0].HasPartialRun);
        // Reseed succeeds because the writer fails only once, and the partial flag clears.
        await orchestrator.ReseedAsync();
        Assert.False((await tracker.GetStatusAsync()).HasPartialRun);
        Assert.False((await orchestrator.DryRunAsync()).Definitions[0].HasPartialRun);
    }

    [Fact]
    public async Task SeedOverHttpAnswers202Then409AndMailsTheRequester()
    {
        // The sink listens before the host starts, so its port can go into the host's SMTP
        // setting.
        using var smtp = new SmtpSink();
        await using var host = new ExampleHost(smtp.Port);
        using var client = host.CreateClient();

        // The seed is accepted with 202; a reseed posted while it runs gets 409.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/contentseeder/api/seed", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/contentseeder/api/reseed", null)).StatusCode);
        // The test waits up to 60 seconds for the sink to receive the message.
        var mail = await smtp.Message.WaitAsync(TimeSpan.FromSeconds(60));

        // The sink keeps the whole dialogue, so the envelope recipient is checked along with both
        // the HTML and the plain-text parts.
        Assert.Contains("RCPT TO:<editor@example.test>", mail);
        Assert.Contains("text/html", mail);
        Assert.Contains("text/plain", mail);
        // The status then shows the 10 pages and a successful run, and the dry run would create
        // nothing.
        var status = await client.GetStringAsync("/contentseeder/api/status");
        Assert.Contains("\"trackedPageCount\":10", status);
        Assert.Contains("\"succeeded\":true", status);
        Assert.Contains("\"wouldCreate\":0", await client.GetStringAsync("/contentseeder/api/dry-run"));
        // Cancel with no run in progress answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/contentseeder/api/cancel", null)).StatusCode);
        // The dashboard page at /contentseeder renders a button.
        Assert.Contains("<button", await client.GetStringAsync("/contentseeder"));
    }

    [Fact]
    public async Task CancelEndsTheRunAsCancelled()
    {
        await using var host = new ExampleHost();
        using var client = host.CreateClient();

        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/contentseeder/api/seed", null)).StatusCode);
        // Cancel during the run is accepted with 202.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/contentseeder/api/cancel", null)).StatusCode);
        string status;
        // The loop polls the status until it no longer reports the run as in progress.
        do status = await client.GetStringAsync("/contentseeder/api/status");
        while (status.Contains("\"isRunning\":true"));

        // The finished run records that it was cancelled.
        Assert.Contains("\"cancelled\":true", status);
    }

    /// <summary>A definition of one row of articles whose count a test changes after a seed.</summary>
    private sealed class CountedDefinition : ISeedDefinition
    {
        public int Count { get; set; } = 1;

        public string Id => "counted";

        /// <summary>
        /// The tree is one node of Count articles, so it changes whenever Count does.
        /// </summary>
        public SeedTree Build() => new(nodes: [new SeedNode(typeof(ArticlePage), count: Count)]);
    }

    /// <summary>The example's CMS, except that the first save of the contact page fails.</summary>
    private sealed class FailsOnceOnContact(InMemoryCms cms) : IContentWriter
    {
        /// <summary>
        /// Set on the first failed save, so later saves of Contact go through.
        /// </summary>
        private bool _failed;

        public ContentHandle PagesRoot => cms.PagesRoot;

        public Task<ContentHandle> GetFolderAsync(string path, CancellationToken ct = default) => cms.GetFolderAsync(path, ct);

        public object Create(Type contentType, ContentHandle parent, Guid contentGuid) => cms.Create(contentType, parent, contentGuid);

        public object CreateLanguageVersion(ContentHandle content, string language) => cms.CreateLanguageVersion(content, language);

        public object? Get(ContentHandle content, string language) => cms.Get(content, language);

        public Task<ContentHandle> SaveAsync(object content, string language, CancellationToken ct = default)
        {
            // Only an ArticlePage named Contact fails, and only the first time; every other call
            // passes to the wrapped CMS.
            if (content is ArticlePage { Name: "Contact" } && !_failed)
            {
                _failed = true;
                throw new IOException("The CMS refused the save.");
            }
            return cms.SaveAsync(content, language, ct);
        }

        public Task DeleteAsync(ContentHandle content, CancellationToken ct = default) => cms.DeleteAsync(content, ct);

        public Task<ContentHandle> SaveMediaAsync(string folderPath, string fileName, byte[] data, CancellationToken ct = default) =>
            cms.SaveMediaAsync(folderPath, fileName, data, ct);

        public Task DeleteFolderAsync(string folderPath, CancellationToken ct = default) => cms.DeleteFolderAsync(folderPath, ct);
    }

    /// <summary>A one-message SMTP listener on a free local port that keeps the whole dialogue.</summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Completed once, with the dialogue up to the end of the first message body.
        /// </summary>
        private readonly TaskCompletionSource<string> _message = new();

        public SmtpSink()
        {
            _listener.Start();
            // Serving starts without being awaited; its result is seen only through Message.
            _ = ServeAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Task<string> Message => _message.Task;

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Serves one client: it greets, keeps every command line and treats DATA and QUIT
        /// specially. It ends when the client quits or closes the stream.
        /// </summary>
        private async Task ServeAsync()
        {
            using var socket = await _listener.AcceptTcpClientAsync();
            using var stream = socket.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            // SMTP lines end in CRLF, and AutoFlush sends each reply before the next read so the
            // client is not left waiting on buffered text.
            await using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            var all = new StringBuilder();
            await writer.WriteLineAsync("220 sink");
            while (await reader.ReadLineAsync() is { } line)
            {
                // Every command line is kept, which is how RCPT TO reaches the test.
                all.AppendLine(line);
                if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    await writer.WriteLineAsync("354 go on");
                    while (await reader.ReadLineAsync() is { } body && body != ".") all.AppendLine(body);
                    await writer.WriteLineAsync("250 ok");
                    // TrySetResult keeps the first message if the client sends another.
                    _message.TrySetResult(all.ToString());
                }
                else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    // QUIT is answered and ends serving, which closes the connection.
                    await writer.WriteLineAsync("221 bye");
                    return;
                }
                else
                {
                    await writer.WriteLineAsync("250 ok");
                }
            }
        }
    }
}
