/*
 * Holds SMTP connection and sender settings, with a default of port 587, STARTTLS on, an empty
 * host, empty credentials and an empty sender address.
 */
namespace RenleTra.Optimizely.ContentSeeder.Options;

public sealed class SmtpOptions
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 587;

    public bool UseStartTls { get; set; } = true;

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string FromAddress { get; set; } = string.Empty;

    public string FromName { get; set; } = "Content Seeder";
}
