namespace RenleTra.Optimizely.ContentSeeder;

/// <summary>
/// Names this module registers, so that a caller and the registration agree on which one they
/// are talking about.
/// </summary>
internal static class ContentSeederNames
{
    /// <summary>The client every provider HTTP call goes through.</summary>
    public const string HttpClient = "ContentSeeder";

    /// <summary>The name of the module's shell module.</summary>
    public const string ShellModule = "RenleTra.Optimizely.ContentSeeder";
}
