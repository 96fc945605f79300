/*
 * The example host: the in-memory CMS and the SQLite-backed SQL Server stand-in, the demo sign-in,
 * the sample definition, the content seeder, its endpoints and admin page at /contentseeder.
 */
using System.Data;
using RenleTra.Optimizely.ContentSeeder;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Example;
using RenleTra.Optimizely.ContentSeeder.Stubs;

var builder = WebApplication.CreateBuilder(args);

var cms = new InMemoryCms();
builder.Services.AddSingleton(cms);
builder.Services.AddSingleton<IContentWriter>(cms);
builder.Services.AddSingleton<IContentModelAdapter>(cms);
builder.Services.AddSingleton<IRichTextConverter>(cms);
builder.Services.AddSingleton<IContentCapabilities>(cms);
builder.Services.AddScoped<IDbConnection>(_ =>
    new SqlServerOnSqliteConnection(builder.Configuration.GetConnectionString("ContentSeeder")!));
builder.Services.AddAuthentication(DemoSignInOptions.Scheme)
    .AddScheme<DemoSignInOptions, DemoSignInHandler>(DemoSignInOptions.Scheme, o => builder.Configuration.GetSection("DemoUser").Bind(o));
builder.Services.AddSingleton<ISeedDefinition, SampleDefinition>();
builder.Services.AddContentSeeder(builder.Configuration);

var app = builder.Build();
app.UseAuthentication();
app.MapContentSeeder();
app.MapGet("/", () => Results.Redirect(ContentSeederEndpoints.AdminPath));
app.Run();

/// <summary>The example host's entry point, visible to the tests' WebApplicationFactory.</summary>
public partial class Program;
