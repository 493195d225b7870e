/*
 * Tests the update client against a small HTTP server on the loopback address. WithFeed picks a
 * free port, serves a fixed map of paths to bodies, and points UPDATE_FEED_URL at that server's
 * version.json only for the length of one call. Feed builds that version.json, replacing ROOT/ in
 * the url with the server's address. The tests cover four cases: a newer version being offered, a
 * feed that yields nothing, ApplyAsync refusing a manifest without a url or checksum, and a
 * checksum mismatch that aborts and leaves no installer in local app data.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Seldenix.Update;
using Xunit;

namespace Seldenix.Tests;

[Collection("Senders")] // one at a time: a lone NDI sender of one test would be taken as another's source, and UPDATE_FEED_URL would reach a window's startup check
public class UpdateClientTests
{
    static readonly string SetupPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seldenix", "Seldenix-Setup.exe");

    /// <summary>Serves the given paths on 127.0.0.1, points UPDATE_FEED_URL at its version.json and runs the call.</summary>
    static async Task<T> WithFeed<T>(Func<string, Dictionary<string, string>> files, Func<string, Task<T>> call)
    {
        // Port 0 lets the OS choose a free port. The probe is stopped at once so that HttpListener
        // can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // The bodies are built only once the root is known, so ROOT/ in Feed can become the real
        // address.
        var content = files(root);
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                bool found = content.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out var body);
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                ctx.Response.StatusCode = found ? 200 : 404;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        // The variable is set only after the server is listening, and the finally clears it so
        // later tests in the collection don't inherit it.
        Environment.SetEnvironmentVariable("UPDATE_FEED_URL", root + "version.json");
        try { return await call(root); }
        finally { Environment.SetEnvironmentVariable("UPDATE_FEED_URL", null); }
    }

    static Func<string, Dictionary<string, string>> Feed(string version, string url) => root => new()
    {
        ["version.json"] = $"{{\"version\": \"{version}\", \"url\": \"{url.Replace("ROOT/", root)}\", \"notes\": \"n\"}}",
    };

    [Fact]
    public async Task ANewerReleaseIsOffered()
    {
        var man = await WithFeed(Feed("99.0", "ROOT/setup.exe"), _ => UpdateClient.CheckAsync());
        Assert.NotNull(man);
        Assert.Equal("99.0", man!.Version);
        Assert.EndsWith("/setup.exe", man.Url);
    }

    [Theory]
    [InlineData("1.0.0", "ROOT/setup.exe")]
    [InlineData("next", "ROOT/setup.exe")]
    [InlineData("99.0", "")]
    public async Task TheSameVersionOrAFeedWithoutAVersionOrUrlOffersNothing(string version, string url)
    {
        Assert.Null(await WithFeed(Feed(version, url), _ => UpdateClient.CheckAsync()));
    }

    [Fact]
    public async Task ApplyNeedsAUrlAndAChecksum()
    {
        // This manifest has a checksum but no url, and the next has a url but no checksum. Only
        // the second error message is checked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateClient.ApplyAsync(new UpdateManifest { Sha256 = "00" }, null));
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateClient.ApplyAsync(new UpdateManifest { Url = "http://127.0.0.1:9/x" }, null));
        Assert.Contains("SHA-256", e.Message);
    }

    [Fact]
    public async Task AWrongChecksumAbortsAndLeavesNoInstaller()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => WithFeed(
            _ => new() { ["setup.exe"] = "installer bytes" },
            async root =>
            {
                // The served body "installer bytes" is fetched, but the expected digest differs,
                // so ApplyAsync must throw before returning.
                await UpdateClient.ApplyAsync(new UpdateManifest { Version = "99.0", Url = root + "setup.exe", Sha256 = new string('0', 64) }, null);
                return 0;
            }));
        Assert.Equal("SHA-256 did not match the update feed. Aborting.", e.Message);
        // Besides throwing, the abort must leave no installer file at SetupPath.
        Assert.False(File.Exists(SetupPath));
    }
}
