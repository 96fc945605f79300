/*
 * Stands in for the CMS's sign-in, which is not rebuilt: every request is signed in as one demo
 * user whose name and email come from the host's settings, so a run started over HTTP has a
 * requester and the completion email has a recipient.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RenleTra.Optimizely.ContentSeeder.Stubs;

/// <summary>The demo user's name and email.</summary>
public sealed class DemoSignInOptions : AuthenticationSchemeOptions
{
    /// <summary>The scheme name the example host registers.</summary>
    public const string Scheme = "Demo";

    /// <summary>The demo user's display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The demo user's email address.</summary>
    public string Email { get; set; } = string.Empty;
}

/// <summary>Signs every request in as the demo user.</summary>
public sealed class DemoSignInHandler(IOptionsMonitor<DemoSignInOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<DemoSignInOptions>(options, logger, encoder)
{
    /// <inheritdoc />
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, Options.Name), new Claim(ClaimTypes.Email, Options.Email)],
            DemoSignInOptions.Scheme);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), DemoSignInOptions.Scheme)));
    }
}
