/*
 * Tests of the text, image and video providers as the example host joins them: a host's own AI
 * subclass, and the downloads answered by a local handler on the seeder's named client.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Example;
using RenleTra.Optimizely.ContentSeeder.Providers.Ai;
using RenleTra.Optimizely.ContentSeeder.Providers.Bogus;
using RenleTra.Optimizely.ContentSeeder.Stubs;
using Xunit;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

/// <summary>
/// Each test builds its own ExampleHost, with a fresh SQLite file. It then derives a second factory
/// from it through WithWebHostBuilder to swap in its test services.
/// </summary>
public class ProviderTests
{
    [Fact]
    public async Task HostsAiSubclassWritesTheMasterAndTranslatesTheLanguageVersion()
    {
        await using var example = new ExampleHost();
        // ConfigureTestServices runs after the app's own registrations, so EchoAi becomes the
        // resolved content generation provider. The added definition sits beside the example's
        // own, so one seed writes both trees.
        await using var host = example.WithWebHostBuilder(b => b.ConfigureTestServices(
            s => s.AddScoped<IContentGenerationProvider, EchoAi>().AddSingleton<ISeedDefinition, BriefedDefinition>()));
        var cms = host.Services.GetRequiredService<InMemoryCms>();
        using var scope = host.Services.CreateScope();

        await scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>().SeedAsync();

        var start = cms.Children(cms.PagesRoot).OfType<StartPage>().Single();
        // Fetching the same content id with "sv" returns the Swedish language version, whose
        // heading the echo model made by prefixing the master's text.
        var swedish = (StartPage)cms.Get(new ContentHandle(start.ContentLink!.Id.ToString()), "sv")!;
        Assert.Equal("Written Heading", start.Heading);
        Assert.Equal("sv: Written Heading", swedish.Heading);
        // The model's list has a blank line between its items, yet the saved HTML keeps a single
        // newline there.
        Assert.Equal("<ul><li>Written</li>\n<li>MainBody</li></ul>", start.MainBody!.Html);
        // The echo model answers "Written Heading". The type-wide brief caps Heading at one word,
        // and the lead brief sets only a description and keeps that cap, so the article gets
        // "Written".
        Assert.Equal("Written", cms.Children(cms.PagesRoot).OfType<ArticlePage>().Single().Heading);
    }

    [Fact]
    public async Task DownloadsComeFromTheSitesOrTheFallback()
    {
        await using var example = new ExampleHost();
        // Picsum replaces the generated images here, and the seeder's named client sends through
        // LocalSites, so image and feed requests are answered in-process.
        await using var host = example.WithWebHostBuilder(b => b
            .UseSetting("ContentSeeder:ImageProvider", "Picsum")
            .ConfigureTestServices(s => s.AddHttpClient(ContentSeederNames.HttpClient)
                .ConfigurePrimaryHttpMessageHandler(() => new LocalSites())));
        var cms = host.Services.GetRequiredService<InMemoryCms>();
        using var scope = host.Services.CreateScope();
        // The video provider is resolved before the seed and called directly afterwards to resolve
        // single sources.
        var videos = scope.ServiceProvider.GetRequiredService<IVideoProvider>();

        await scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>().SeedAsync();

        var start = (StartPage)Assert.Single(cms.Children(cms.PagesRoot));
        var swedish = (StartPage)cms.Get(new ContentHandle(start.ContentLink!.Id.ToString()), "sv")!;
        // The start page's video comes from the channel feed that LocalSites serves: the first
        // entry's alternate link and its title.
        Assert.Equal(("https://www.youtube.com/watch?v=feed", "Channel video"), (start.VideoUrl, start.VideoTitle));
        Assert.Equal((start.VideoUrl, start.VideoTitle), (swedish.VideoUrl, swedish.VideoTitle));
        // Images saved in the definition's media folder take the .jpg extension of the Picsum
        // answers.
        Assert.All(cms.MediaIn("Images/Seeded/sample-site"), image => Assert.EndsWith(".jpg", image.Name));
        // A Vimeo source is read from the RSS answer: the first item's link and title, with no
        // value in between.
        Assert.Equal(new ResolvedVideo("https://vimeo.com/111", null, "Vimeo video"), await videos.ResolveAsync(VideoSource.Vimeo("staff")));
        // Playlist requests lack the channel_id query, so LocalSites fails them with a 500 and the
        // URL comes from the fallback list.
        Assert.Equal("https://fallback.test", (await videos.ResolveAsync(VideoSource.YouTubePlaylist("gone", null, ["https://fallback.test"]))).Url);
        // An uploaded video is downloaded. Its title is the file name without extension, and the
        // file is stored as media in the seeded folder.
        var uploaded = await videos.ResolveAsync(VideoSource.Uploaded("https://videos.test/clip.mp4"));
        Assert.Equal("clip", uploaded.Title);
        Assert.Contains(cms.MediaIn("Images/Seeded/sample-site"), media => media.Name == "clip.mp4");
    }

    /// <summary>One lead article whose instance brief keeps the type-wide one-word limit on its heading.</summary>
    private sealed class BriefedDefinition : IAiSeedDefinition
    {
        public string Id => "briefed";

        /// <summary>
        /// Two briefs for ArticlePage: one for every instance with a one-word cap on Heading, and
        /// one for the instance named "lead".
        /// </summary>
        public AiWritingBrief WritingBrief { get; } = new AiWritingBrief()
            .ForContentType<ArticlePage>(b => b.Property(p => p.Heading, "A heading.", maxWords: 1))
            .ForContentType<ArticlePage>("lead", b => b.Property(p => p.Heading, "The lead story's heading."));

        /// <summary>
        /// The node's instance name ties it to the "lead" brief.
        /// </summary>
        public SeedTree Build() => new(nodes: [new SeedNode(typeof(ArticlePage), instance: "lead")]);
    }

    /// <summary>
    /// An AI provider whose model writes each field's name, rich text as a list with a blank line
    /// between its items, and translates by prefixing the language.
    /// </summary>
    private sealed class EchoAi(BogusContentGenerationProvider fallback, ISeedDefinitionAccessor definitions,
        IRichTextConverter richText, ILogger<EchoAi> logger, IContentModelAdapter model)
        : AiContentGenerationProvider(fallback, definitions, richText, logger, model)
    {
        protected override string ProviderName => "Echo";

        /// <summary>
        /// Returns a JSON object mapping each field name to text. A translation into "sv" of
        /// "Written Heading" gives "sv: Written Heading"; otherwise rich text becomes a two-item
        /// list and other fields "Written " plus the name.
        /// </summary>
        protected override Task<string?> GenerateJsonAsync(AiContentRequest request, CancellationToken ct) =>
            Task.FromResult<string?>(JsonSerializer.Serialize(request.Fields.ToDictionary(
                f => f.Name,
                f => request.Kind == AiRequestKind.Translate ? $"{request.Language}: {f.SourceText}"
                    : f.Kind == AiTextFieldKind.RichText ? $"<ul><li>Written</li>\n\n<li>{f.Name}</li></ul>" : $"Written {f.Name}")));
    }

    /// <summary>Answers for Picsum, the YouTube and Vimeo feeds and a video file; a playlist feed fails.</summary>
    private sealed class LocalSites : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            // Only the YouTube channel feed is answered; any other YouTube query, and any other
            // host, gets no content.
            HttpContent? content = uri.Host switch
            {
                "picsum.photos" => new ByteArrayContent([0xFF, 0xD8, 0xFF]),
                "videos.test" => new ByteArrayContent([0, 0, 0, 0x18]),
                "vimeo.com" => new StringContent("<rss><channel><item><link>https://vimeo.com/111</link><title>Vimeo video</title></item></channel></rss>", Encoding.UTF8),
                "www.youtube.com" when uri.Query.StartsWith("?channel_id=", StringComparison.Ordinal) => new StringContent(
                    "<feed xmlns=\"http://www.w3.org/2005/Atom\"><entry><title>Channel video</title>" +
                    "<link rel=\"alternate\" href=\"https://www.youtube.com/watch?v=feed\"/></entry></feed>", Encoding.UTF8),
                _ => null,
            };
            // A missing answer becomes a 500 with no body, which sends the playlist source to its
            // fallback.
            return Task.FromResult(new HttpResponseMessage(content is null ? HttpStatusCode.InternalServerError : HttpStatusCode.OK) { Content = content });
        }
    }
}
