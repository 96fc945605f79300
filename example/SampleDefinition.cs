/*
 * The example's seed definition and its plain page and block classes: a start page with child
 * pages, a shared teaser block stacked in a content area, a page reference, an image and a video.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Stubs;

namespace RenleTra.Optimizely.ContentSeeder.Example;

/// <summary>The start page of the sample site.</summary>
public class StartPage : PageData
{
    /// <summary>Main heading.</summary>
    public string? Heading { get; set; }

    /// <summary>Body text.</summary>
    public XhtmlString? MainBody { get; set; }

    /// <summary>Hero image.</summary>
    public ContentReference? HeroImage { get; set; }

    /// <summary>Stacked blocks.</summary>
    public ContentArea? MainContentArea { get; set; }

    /// <summary>Link to the contact page.</summary>
    public ContentReference? ContactPage { get; set; }

    /// <summary>Video link.</summary>
    public string? VideoUrl { get; set; }

    /// <summary>Title of the video.</summary>
    public string? VideoTitle { get; set; }
}

/// <summary>An article beneath the start page.</summary>
public class ArticlePage : PageData
{
    /// <summary>Main heading.</summary>
    public string? Heading { get; set; }

    /// <summary>Body text.</summary>
    public XhtmlString? MainBody { get; set; }

    /// <summary>Teaser image.</summary>
    public ContentReference? Image { get; set; }
}

/// <summary>A shared teaser block.</summary>
public class TeaserBlock : BlockData
{
    /// <summary>Teaser heading.</summary>
    public string? Heading { get; set; }

    /// <summary>Teaser text.</summary>
    public string? Text { get; set; }

    /// <summary>Teaser image.</summary>
    public ContentReference? Image { get; set; }
}

/// <summary>The sample definition the example host seeds.</summary>
public sealed class SampleDefinition : ISeedDefinition
{
    /// <inheritdoc />
    public string Id => "sample-site";

    /// <inheritdoc />
    public SeedTree Build() => new(
        blocks: [new BlockDefinition("teaser", typeof(TeaserBlock), imageSizes: new ImageSet().Image(nameof(TeaserBlock.Image), 640, 360))],
        nodes:
        [
            new SeedNode(
                typeof(StartPage),
                contentAreaAssignments: [new ContentAreaAssignment(nameof(StartPage.MainContentArea), ["teaser"])],
                configure: (page, _) => ((StartPage)page).Name = "Home",
                imageSizes: new ImageSet().Image(nameof(StartPage.HeroImage), 1200, 600),
                videos: new VideoSet().Video(nameof(StartPage.VideoUrl),
                    VideoSource.YouTube("UC_x5XG1OV2P6uZZ5FSM9Ttw", nameof(StartPage.VideoTitle), ["https://www.youtube.com/watch?v=dQw4w9WgXcQ"])),
                references: [new ContentReferenceAssignment(nameof(StartPage.ContactPage), "contact")],
                children:
                [
                    new SeedNode(typeof(ArticlePage), count: 3, imageSizes: new ImageSet().Image(nameof(ArticlePage.Image), 800, 450)),
                    new SeedNode(typeof(ArticlePage), configure: (page, _) => ((ArticlePage)page).Name = "Contact", key: "contact"),
                ]),
        ]);
}
