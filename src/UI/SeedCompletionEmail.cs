/*
 * Sends the person who started a seed or reseed an email that summarises the result, rendered both
 * as HTML and as plain text. The handler takes the requester and run name from the operation
 * monitor, the totals and per-definition counts from the tracker, and the sections flag from the
 * content capabilities. It hands these to the static builder and sends the result over SMTP. The
 * builder works out the verb, timestamp and totals list once in Build and passes the same values
 * to both renderers, so the two bodies show the same numbers and columns. A blank host or a
 * missing recipient ends the send with a log line, and send errors are logged rather than thrown.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Localization;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.UI;

/// <summary>
/// Sends an email when a seed or reseed finishes.
/// </summary>
/// <remarks>
/// The email is optional. The seed page always works without it, so a missing or incomplete SMTP
/// configuration simply means no email, rather than a failed seed. It only needs <c>Host</c> and a
/// requesting user with an email address.
/// </remarks>
internal sealed class SeedCompletionEmail(
    SeedOperationMonitor monitor,
    ISeedTracker tracker,
    IContentCapabilities capabilities,
    IOptions<ContentSeederOptions> options,
    ILogger<SeedCompletionEmail> logger) : ISeedCompletedHandler
{
    /// <summary>
    /// The method returns without throwing when the host or the recipient is missing. Only a
    /// cancellation of ct reaches the caller, and any other exception inside the try is logged as a
    /// warning.
    /// </summary>
    public async Task HandleAsync(CancellationToken ct = default)
    {
        var settings = options.Value;
        var recipient = monitor.RequesterEmail;

        // The host is checked before the recipient, so when neither is set the log line names the
        // blank host.
        if (string.IsNullOrWhiteSpace(settings.Smtp.Host))
        {
            logger.LogInformation(
                "ContentSeeder: completion email not sent. " +
                "ContentSeeder:Smtp:Host is blank.");
            return;
        }

        if (string.IsNullOrWhiteSpace(recipient))
        {
            logger.LogInformation(
                "ContentSeeder: completion email not sent. " +
                "The run was not started by a user with an email address.");
            return;
        }

        try
        {
            // Both reads are awaited one after the other after the run has ended, so the counts
            // include the content this run created.
            var status = await tracker.GetStatusAsync(ct).ConfigureAwait(false);
            var definitions = await tracker.GetDefinitionStatusesAsync(ct).ConfigureAwait(false);
            // The with-expression makes a copy whose SupportsSections comes from the content
            // capabilities. That flag alone decides whether a Sections total and column appear in
            // both bodies.
            status = status with { SupportsSections = capabilities.SupportsSections };

            // A run with no name is labelled Seed. Any name other than Reseed, compared
            // case-insensitively, produces the word seeded.
            var email = SeedCompletionEmailBuilder.Build(
                monitor.Current.Name ?? BackgroundJobOrchestrator.Seed,
                DateTime.UtcNow,
                status,
                definitions,
                settings.AdminPageUrl);

            // The MailAddress constructor throws on an empty or malformed FromAddress. That
            // exception lands in the general catch below and is logged as a warning.
            using var message = new MailMessage
            {
                From = new MailAddress(settings.Smtp.FromAddress, settings.Smtp.FromName),
                Subject = email.Subject
            };

            message.To.Add(recipient);
            // Plain text first, HTML second, so clients that cannot show HTML get the fallback.
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                email.Text, null, "text/plain"));
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                email.Html, null, "text/html"));

            // UseStartTls sets EnableSsl. A blank UserName means no credentials are attached, so
            // the server has to accept unauthenticated submission.
            using var client = new SmtpClient(settings.Smtp.Host, settings.Smtp.Port)
            {
                EnableSsl = settings.Smtp.UseStartTls,
                Credentials = string.IsNullOrWhiteSpace(settings.Smtp.UserName)
                    ? null
                    : new NetworkCredential(settings.Smtp.UserName, settings.Smtp.Password)
            };

            // Both using declarations dispose the client and the message when the try block ends,
            // whether the send succeeded or threw.
            await client.SendMailAsync(message, ct).ConfigureAwait(false);

            logger.LogInformation(
                "ContentSeeder: completion email sent to {Recipient} via {Host}.",
                recipient,
                settings.Smtp.Host);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this handler's own token is rethrown. An
            // OperationCanceledException from any other source falls through to the warning below.
            throw;
        }
        catch (Exception ex)
        {
            // A broken mail server must never turn a successful seed into a reported failure.
            logger.LogWarning(
                ex,
                "ContentSeeder: the completion email to {Recipient} could not be sent. " +
                "The seed itself succeeded.",
                recipient);
        }
    }
}

/// <summary>
/// Builds the completion email.
/// </summary>
/// <remarks>
/// Kept free of SMTP so it can be tested and reasoned about without a mail server.
/// </remarks>
internal static class SeedCompletionEmailBuilder
{
    /// <summary>
    /// These are the palette for the inline styles.
    /// </summary>
    private const string Navy = "#080736";
    private const string Blue = "#0037ff";
    private const string BlueTint = "#e6ebff";
    private const string BlueLine = "#b3c3ff";
    private const string Text = "#262626";
    private const string Muted = "#707070";
    private const string Line = "#d6d6d6";
    private const string Canvas = "#f5f5f5";

    // A web family for clients that honour it, with fallbacks that exist on a typical desktop.
    private const string Font =
        "Inter,'Segoe UI',system-ui,-apple-system,sans-serif";

    /// <summary>
    /// Used only for definition ids in the HTML table, so the ids line up in a fixed-width face.
    /// </summary>
    private const string Mono =
        "Hack,'JetBrains Mono',Consolas,monospace";

    /// <summary>
    /// Carries one subject and two bodies with the same content. The sender adds Text and Html as
    /// alternate views of one message.
    /// </summary>
    public readonly record struct Email(string Subject, string Html, string Text);

    /// <param name="operation">Seed or Reseed.</param>
    /// <param name="completedUtc">UTC, which is what the status API reports.</param>
    /// <param name="definitions">Read after the run, so the counts include what it created.</param>
    public static Email Build(
        string operation,
        DateTime completedUtc,
        ContentSeederStatus status,
        IReadOnlyList<SeedDefinitionStatus> definitions,
        string? pageUrl)
    {
        // For example, Reseed or reseed gives reseeded, while Seed, any other name or the fallback
        // gives seeded. Capitalise therefore always receives a non-empty word.
        var verb = operation.Equals(BackgroundJobOrchestrator.Reseed, StringComparison.OrdinalIgnoreCase) ? "reseeded" : "seeded";

        // Rendered in UTC.
        var when = completedUtc.ToString("d MMM yyyy 'at' HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
        // Pages and blocks are always listed, in that order. Sections is appended third only when
        // supported, so the list holds two or three entries.
        var totals = new List<(string Kind, int Count)>
        {
            ("Pages", status.TrackedPageCount),
            ("Blocks", status.TrackedBlockCount)
        };

        if (status.SupportsSections)
        {
            totals.Add(("Sections", status.TrackedSectionCount));
        }

        // The subject carries only the hour and minute, for example reseeded at 14:05 UTC. The
        // body carries the full date from when.
        var subject = $"Content Seeder: {verb} at {completedUtc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)} UTC";

        // Both bodies get the same verb, timestamp, totals and flag, so they cannot disagree on
        // numbers or columns.
        return new Email(
            subject,
            BuildHtml(verb, when, totals, status.SupportsSections, definitions, pageUrl),
            BuildText(verb, when, totals, status.SupportsSections, definitions, pageUrl));
    }

    private static string BuildHtml(
        string verb,
        string when,
        List<(string Kind, int Count)> totals,
        bool supportsSections,
        IReadOnlyList<SeedDefinitionStatus> definitions,
        string? pageUrl)
    {
        // The layout uses only nested presentation tables and inline styles. This keeps its shape
        // in mail clients that ignore stylesheets.
        var sb = new StringBuilder();

        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\">");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width\"></head>");
        sb.Append($"<body style=\"margin:0;padding:0;background:{Canvas};font-family:{Font};color:{Text};\">");
        sb.Append($"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:{Canvas};\"><tr>");
        sb.Append("<td align=\"center\" style=\"padding:24px 12px;\">");
        sb.Append(
            "<table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" " +
            $"style=\"max-width:600px;width:100%;background:#ffffff;border:1px solid {Line};\">");

        // Header bar in navy, so the email reads as this add-on.
        sb.Append(
            $"<tr><td style=\"background:{Navy};padding:20px 24px;\">");
        sb.Append(
            $"<div style=\"font-size:12px;letter-spacing:.08em;text-transform:uppercase;color:{BlueLine};\">Add-on</div>");
        sb.Append(
            "<div style=\"font-size:22px;font-weight:600;color:#ffffff;margin-top:4px;\">Content Seeder</div>");
        sb.Append("</td></tr>");

        sb.Append("<tr><td style=\"padding:24px;\">");
        sb.Append("<p style=\"margin:0 0 8px;font-size:16px;\">The content seed you started has finished.</p>");
        // Capitalise turns reseeded into Reseeded, which is followed by the timestamp. Both are
        // HTML-encoded.
        sb.Append($"<p style=\"margin:0 0 20px;font-size:14px;color:{Muted};\">{Enc(Capitalise(verb))} {Enc(when)}.</p>");

        // Headline totals
        var cellWidth = 100 / Math.Max(totals.Count, 1);
        // Each total gets an equal share of the row by integer division: two totals give 50% each,
        // and three give 33% each.
        sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"8\"><tr>");
        foreach (var item in totals)
        {
            sb.Append($"<td width=\"{cellWidth}%\" align=\"center\" style=\"background:{BlueTint};border:1px solid {BlueLine};padding:12px 8px;\">");
            // N0 with the invariant culture groups thousands with commas and shows no decimals, so
            // 1234 becomes 1,234 whatever the server culture is.
            sb.Append($"<div style=\"font-size:24px;font-weight:600;color:{Blue};\">{Num(item.Count)}</div>");
            sb.Append($"<div style=\"font-size:12px;color:{Muted};text-transform:uppercase;letter-spacing:.05em;\">{Enc(item.Kind)}</div>");
            sb.Append("</td>");
        }
        sb.Append("</tr></table>");

        // Per-definition breakdown
        sb.Append("<p style=\"margin:24px 0 8px;font-size:14px;font-weight:600;\">By seed definition</p>");
        // With no definitions, a sentence replaces the table. The plain text body instead prints
        // the heading with no lines under it.
        if (definitions.Count == 0)
        {
            sb.Append($"<p style=\"margin:0;font-size:14px;color:{Muted};\">No seed definitions are registered.</p>");
        }
        else
        {
            sb.Append(
                "<table role=\"presentation\" width=\"100%\" cellpadding=\"8\" cellspacing=\"0\" " +
                "style=\"border-collapse:collapse;font-size:13px;\">");
            sb.Append(
                $"<tr style=\"background:{Canvas};color:{Muted};text-align:left;\">" +
                $"<th style=\"border-bottom:1px solid {Line};\">Definition</th>" +
                $"<th style=\"border-bottom:1px solid {Line};text-align:right;\">Pages</th>" +
                $"<th style=\"border-bottom:1px solid {Line};text-align:right;\">Blocks</th>");
            // Header cells and row cells test the same flag, so the Sections column appears in
            // both or in neither and the columns stay aligned.
            if (supportsSections)
            {
                sb.Append($"<th style=\"border-bottom:1px solid {Line};text-align:right;\">Sections</th>");
            }

            sb.Append($"<th style=\"border-bottom:1px solid {Line};\">Last seeded</th></tr>");

            foreach (var def in definitions)
            {
                sb.Append("<tr>");
                // Definition ids are encoded because they are arbitrary strings that may contain
                // markup characters.
                sb.Append($"<td style=\"border-bottom:1px solid {Line};font-family:{Mono};\">{Enc(def.SeedDefinitionId)}</td>");
                sb.Append($"<td style=\"border-bottom:1px solid {Line};text-align:right;\">{Num(def.PageCount)}</td>");
                sb.Append($"<td style=\"border-bottom:1px solid {Line};text-align:right;\">{Num(def.BlockCount)}</td>");
                if (supportsSections)
                {
                    sb.Append($"<td style=\"border-bottom:1px solid {Line};text-align:right;\">{Num(def.SectionCount)}</td>");
                }

                // LastSeeded gives never for a definition with no seed time, and a date and time
                // with no zone label otherwise.
                sb.Append($"<td style=\"border-bottom:1px solid {Line};color:{Muted};\">{Enc(LastSeeded(def))}</td>");
                sb.Append("</tr>");
            }

            sb.Append("</table>");
        }

        // A call to action with inline styles, since some clients strip the stylesheet.
        if (!string.IsNullOrWhiteSpace(pageUrl))
        {
            // A blank or missing admin page URL drops the button entirely. When a URL is present
            // it is encoded, so quotes and ampersands stay inside the href attribute.
            sb.Append(
                "<p style=\"margin:28px 0 0;\">" +
                $"<a href=\"{Enc(pageUrl)}\" " +
                $"style=\"display:inline-block;background:{Blue};color:#ffffff;text-decoration:none;" +
                "padding:10px 18px;font-size:14px;font-weight:600;\">Open Content Seeder</a></p>");
        }

        sb.Append("</td></tr>");

        // Footer credit.
        sb.Append(
            $"<tr><td style=\"background:{Canvas};border-top:1px solid {Line};padding:14px 24px;font-size:12px;color:{Muted};\">");
        // The totals are the counts tracked now, so they include content from earlier runs as well
        // as this one.
        sb.Append(
            "Sent by the Content Seeder because you started this seed. " +
            "Totals are the content tracked now, not only what this run created.");
        sb.Append(
            $"<br><br>Made by <a href=\"https://www.renletra.example\" style=\"color:{Blue};text-decoration:none;\">RenleTra</a>.");
        sb.Append("</td></tr>");

        // Closes the inner card table and then the outer centring table, in the reverse of the
        // order they were opened.
        sb.Append("</table>");
        sb.Append("</td></tr></table>");
        sb.Append("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Mirrors the HTML body section by section for clients that show only plain text. Values are
    /// not encoded here because nothing in this body is read as markup.
    /// </summary>
    private static string BuildText(
        string verb,
        string when,
        List<(string Kind, int Count)> totals,
        bool supportsSections,
        IReadOnlyList<SeedDefinitionStatus> definitions,
        string? pageUrl)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Content Seeder");
        sb.AppendLine();
        sb.AppendLine($"The content seed you started has finished. {Capitalise(verb)} {when}.");
        sb.AppendLine();

        foreach (var item in totals)
        {
            sb.AppendLine($"{item.Kind}: {Num(item.Count)}");
        }

        sb.AppendLine();
        sb.AppendLine("By seed definition:");
        foreach (var def in definitions)
        {
            // With sections, a line reads like home: 3 pages, 12 blocks, 2 sections (last seeded
            // never). Without them, the sections part is an empty string.
            var sections = supportsSections ? $", {Num(def.SectionCount)} sections" : string.Empty;
            sb.AppendLine($"  {def.SeedDefinitionId}: {Num(def.PageCount)} pages, {Num(def.BlockCount)} blocks{sections} (last seeded {LastSeeded(def)})");
        }

        if (!string.IsNullOrWhiteSpace(pageUrl))
        {
            sb.AppendLine();
            sb.AppendLine($"Open Content Seeder: {pageUrl}");
        }

        sb.AppendLine();
        sb.AppendLine("Totals are the content tracked now, not only what this run created.");
        sb.AppendLine();
        sb.AppendLine("Made by RenleTra: https://www.renletra.example");

        return sb.ToString();
    }

    /// <summary>
    /// The value is UTC, but the format adds no zone suffix. A null time prints as never.
    /// </summary>
    private static string LastSeeded(SeedDefinitionStatus definition) =>
        definition.LastSeededUtc?.ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        ?? "never";

    private static string Num(int value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Expects a non-empty word, and Build only ever passes seeded or reseeded.
    /// </summary>
    private static string Capitalise(string word) => char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>
    /// WebUtility.HtmlEncode escapes &lt;, &gt;, &amp;, double quotes and apostrophes, so values
    /// cannot break out of elements or attributes.
    /// </summary>
    private static string Enc(string? value) => System.Net.WebUtility.HtmlEncode(value);
}
