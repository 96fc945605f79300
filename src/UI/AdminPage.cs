/*
 * The admin page: plain HTML and script with no framework. It polls the status, shows the totals,
 * the running operation and each definition, and has buttons for seed, reseed, delete, the dry run
 * and cancel, each optionally for the definition chosen in the list.
 */
namespace RenleTra.Optimizely.ContentSeeder.UI;

/// <summary>The admin page served by <see cref="ContentSeederEndpoints.MapContentSeeder"/>.</summary>
internal static class AdminPage
{
    /// <summary>The whole page; its script calls the API relative to the page address.</summary>
    public const string Html = """
        <!doctype html>
        <html><head><meta charset="utf-8"><title>Content Seeder</title>
        <style>body{font-family:sans-serif;margin:2em}pre{background:#f5f5f5;padding:1em}button{margin-right:.5em}</style>
        </head><body>
        <h1>Content Seeder</h1>
        <p><label>Definition <select id="id"><option value="">All definitions</option></select></label></p>
        <p>
          <button onclick="run('seed')">Seed</button><button onclick="run('reseed')">Reseed</button>
          <button onclick="run('delete')">Delete</button><button onclick="dryRun()">Dry run</button>
          <button onclick="run('cancel')">Cancel</button>
        </p>
        <p id="message"></p>
        <h2>Status</h2><pre id="status"></pre>
        <h2>Dry run</h2><pre id="dryrun"></pre>
        <script>
        const api = location.pathname.replace(/\/$/, '') + '/api/';
        const query = () => { const id = document.getElementById('id').value; return id ? '?id=' + encodeURIComponent(id) : ''; };
        async function run(name) {
          const r = await fetch(api + name + (name === 'cancel' ? '' : query()), { method: 'POST' });
          document.getElementById('message').textContent = name + ': ' + r.status + (r.status === 409 ? ' (' + await r.text() + ')' : '');
          refresh();
        }
        async function dryRun() {
          const r = await fetch(api + 'dry-run' + query());
          document.getElementById('dryrun').textContent = JSON.stringify(await r.json(), null, 2);
        }
        async function refresh() {
          const r = await fetch(api + 'status');
          document.getElementById('status').textContent = JSON.stringify(await r.json(), null, 2);
        }
        fetch(api + 'definitions').then(r => r.json()).then(ids => ids.forEach(id => document.getElementById('id').add(new Option(id, id))));
        refresh();
        setInterval(refresh, 2000);
        </script>
        </body></html>
        """;
}
