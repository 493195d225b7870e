/*
 * Reads a JSON release feed to find a version newer than the running assembly. To apply an update,
 * it downloads the listed installer to local application data, compares its SHA-256 hex with the
 * feed's value and starts it elevated with silent-install switches aimed at the current install
 * folder. Both operations share one HttpClient with a ten-minute timeout. ApplyAsync expects a
 * manifest from CheckAsync but repeats its own Url and Sha256 checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Seldenix.Update
{
    /// <summary>
    /// Published release feed. The updater downloads the installer named in the
    /// feed, verifies its SHA‑256 against the one the feed lists, and then runs
    /// the installer.
    /// </summary>
    public static class UpdateClient
    {
        /// <summary>
        /// When the environment variable is set, it overrides the built-in feed address; it is read
        /// on every access.
        /// </summary>
        public static string FeedUrl => Environment.GetEnvironmentVariable("UPDATE_FEED_URL") ?? "https://updates.example/seldenix/version.json";

        public static readonly Version Current = ReadCurrent();
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

        private static Version ReadCurrent()
        {
            var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                       ?.InformationalVersion
                       ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                       ?? "1.0.0";
            // Drops build metadata after a plus sign, so "2.3.1+abc" parses as 2.3.1; text that
            // does not parse falls back to 1.0.0.
            return Version.TryParse(info.Split('+')[0].Trim(), out var v) ? v : new Version(1, 0, 0);
        }

        /// <summary>Returns the manifest only when a newer build is available.</summary>
        public static async Task<UpdateManifest?> CheckAsync(CancellationToken token = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
            // The no-cache header asks any cache along the way to revalidate, so a stale feed is
            // not returned.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var resp = await Http.SendAsync(req, token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            using var stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            var man = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, token).ConfigureAwait(false);

            // A missing URL or a version that does not parse counts as no update, not as an error.
            if (man is null || string.IsNullOrWhiteSpace(man.Url) ||
                !Version.TryParse(man.Version, out var v))
                return null;

            // Versions compare component by component, so 1.10.0 is newer than 1.9.0; an equal
            // version returns null.
            return v > Current ? man : null;
        }

        /// <summary>
        /// Downloads the installer, verifies its checksum, then launches it
        /// silently and returns so the caller can close the app.
        /// </summary>
        public static async Task ApplyAsync(UpdateManifest man, IProgress<string>? progress, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(man.Url))
                throw new InvalidOperationException("Update feed has no download URL.");
            if (string.IsNullOrWhiteSpace(man.Sha256))
                throw new InvalidOperationException("Update feed has no SHA-256 for the installer. Aborting.");

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seldenix");
            Directory.CreateDirectory(dir);
            var setupPath = Path.Combine(dir, "Seldenix-Setup.exe");

            progress?.Report($"Downloading installer {man.Version}…");
            // ResponseHeadersRead lets the body stream straight to the file instead of being
            // buffered first, and the using block closes the file before it is hashed.
            using (var resp = await Http.GetAsync(man.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                using var input = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var output = File.Create(setupPath);
                await input.CopyToAsync(output, token).ConfigureAwait(false);
            }

            progress?.Report("Verifying installer…");
            // ToHexString yields uppercase hex, so the comparison ignores case and trims the
            // feed's value.
            var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setupPath)));
            if (!actual.Equals(man.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Only IO and access errors from the delete are swallowed, so the caller sees the
                // checksum error below.
                try { File.Delete(setupPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw new InvalidOperationException("SHA-256 did not match the update feed. Aborting.");
            }

            // Trailing separators are stripped so the quoted /DIR argument does not end in a
            // backslash that would escape its closing quote.
            var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Close the app and overwrite in place.
            progress?.Report("Running installer…");
            // UseShellExecute with the runas verb asks for elevation, and Process.Start returns
            // once the installer is launched without waiting for it.
            Process.Start(new ProcessStartInfo
            {
                FileName = setupPath,
                Arguments = "/VERYSILENT /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS " +
                            "/SUPPRESSMSGBOXES /DIR=\"" + installDir + "\"",
                UseShellExecute = true,
                Verb = "runas",
            });
        }
    }
}
