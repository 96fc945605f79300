/*
 * Holds the seeder's settings together with the defaults used when a setting is not supplied, such
 * as a parallelism of 4 and a blocks folder named Seeded. LocaleMap translates a language tag into
 * the locale name given to the fake data generator. Its keys are compared case-insensitively, so
 * "EN-gb" finds the "en-GB" entry. Several tags can share one locale.
 */
namespace RenleTra.Optimizely.ContentSeeder.Options;

public sealed class ContentSeederOptions
{
    public bool SeedOnStartup { get; set; }

    /// <summary>
    /// Holds the enum's default value when it is not configured.
    /// </summary>
    public ImageProvider ImageProvider { get; set; }

    /// <summary>
    /// The language in which every item is created and against which variations in the other
    /// languages are written. When unset, a definition without its own master uses "en".
    /// </summary>
    public string? MasterLanguage { get; set; }

    /// <summary>
    /// A two-segment path, unlike the single-segment blocks folder below.
    /// </summary>
    public string SeededImagesFolder { get; set; } = "Images/Seeded";

    public string SeededBlocksFolder { get; set; } = "Seeded";

    /// <summary>
    /// Further languages each item is written in as a language variation of its master item.
    /// </summary>
    public string[] Languages { get; set; } = [];

    public int MaxParallelGeneration { get; set; } = 4;

    public string SampleVideoUrl { get; set; } = "https://test-videos.co.uk/vids/bigbuckbunny/mp4/h264/720/Big_Buck_Bunny_720_10s_2MB.mp4";

    /// <summary>
    /// Initialised, so code that reads the SMTP settings does not meet a null section unless one is
    /// assigned.
    /// </summary>
    public SmtpOptions Smtp { get; set; } = new();

    public string AdminPageUrl { get; set; } = string.Empty;

    /// <summary>
    /// Maps a language tag to the locale name used by the fake data generator.
    /// </summary>
    public Dictionary<string, string> LocaleMap { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "en",
        ["en-US"] = "en_US",
        ["en-GB"] = "en_GB",
        ["en-AU"] = "en_AU",
        ["en-CA"] = "en_CA",
        ["en-IE"] = "en_IE",
        ["en-IN"] = "en_IND",
        ["en-NG"] = "en_NG",
        ["en-ZA"] = "en_ZA",
        ["fr"] = "fr",
        ["fr-CA"] = "fr_CA",
        ["fr-CH"] = "fr_CH",
        ["de"] = "de",
        ["de-AT"] = "de_AT",
        ["de-CH"] = "de_CH",
        ["es"] = "es",
        ["es-MX"] = "es_MX",
        ["nl"] = "nl",
        ["nl-BE"] = "nl_BE",
        ["sv"] = "sv",
        ["no"] = "nb_NO",
        ["nb"] = "nb_NO",
        ["nn"] = "nb_NO",
        ["fi"] = "fi",
        ["it"] = "it",
        ["pt"] = "pt_PT",
        ["pt-BR"] = "pt_BR",
        ["ja"] = "ja",
        ["zh"] = "zh_CN",
        ["zh-Hans"] = "zh_CN",
        ["zh-CN"] = "zh_CN",
        ["zh-SG"] = "zh_CN",
        ["zh-Hant"] = "zh_TW",
        ["zh-TW"] = "zh_TW",
        ["zh-HK"] = "zh_TW",
        ["zh-MO"] = "zh_TW",
        ["ko"] = "ko",
        ["ru"] = "ru",
        ["uk"] = "uk",
        ["pl"] = "pl",
        ["cs"] = "cz",
        ["sk"] = "sk",
        ["ro"] = "ro",
        ["hr"] = "hr",
        ["el"] = "el",
        ["tr"] = "tr",
        ["ar"] = "ar",
        ["fa"] = "fa",
        ["vi"] = "vi",
        ["id"] = "id_ID",
        ["lv"] = "lv",
        ["ka"] = "ge",
        ["af"] = "af_ZA",
        ["az"] = "az",
        ["ne"] = "ne",
        ["zu"] = "zu_ZA",
    };
}
