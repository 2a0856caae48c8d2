/*
 * Tests update checking in two ways: against a launched companion and directly on an
 * UpdateService, with manifests served by a small local HTTP server. Each test signs its manifests
 * with a fresh P-256 key through LicensingTests.Sign. The matching public PEM is handed to the
 * program as Licensing:PublicKeyPem, so its LicenseVerifier accepts those signatures. Launched
 * programs check in the background, so their status is polled from /update-status. The theory
 * traces how the version, mandatory flag, minimum version and blocked list combine into available,
 * required and a reason.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using WhatnotWatcher.Licensing;
using WhatnotWatcher.Services;

namespace WhatnotWatcher.Tests;

public class UpdateTests
{
    [Fact]
    public async Task UpdateStatusWithNoManifestUrlAndWithTheStandInsUnverifiedManifest()
    {
        // Without an Updates:ManifestUrl, the status still reports the current version 1.0.0 but
        // has no check time.
        await using (var plain = await CompanionProcess.StartAsync())
        {
            await plain.PairAsync();
            var status = await plain.Client.GetFromJsonAsync<JsonElement>("/update-status");
            Assert.Equal("1.0.0", status.GetProperty("currentVersion").GetString());
            Assert.Equal(JsonValueKind.Null, status.GetProperty("checkedAt").ValueKind);
        }

        using var server = new FileServer();
        server.Files["manifest.json"] = File.ReadAllBytes(StandIn("manifest.json"));
        // This manifest comes from the repository's stubs folder and carries no signature from a
        // key the program holds. The check therefore reports a verification failure in message and
        // offers no update.
        await using var companion = await CompanionProcess.StartAsync(null, $"--Updates:ManifestUrl={server.Url}manifest.json");
        await companion.PairAsync();
        var checkedStatus = await StatusAsync(companion, s => s.GetProperty("message").ValueKind == JsonValueKind.String);
        Assert.Equal("The update manifest could not be verified.", checkedStatus.GetProperty("message").GetString());
        Assert.False(checkedStatus.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task RequiredUpdateAnswers426AndShowsInHealth()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new FileServer();
        // A minimum version of 2.0.0 is above the running 1.0.0, so the update is required. The
        // "00" hash and the setup URL go unused because nothing is installed.
        server.Files["manifest.json"] = Signed(key, new UpdateManifest("2.0.0", server.Url + "setup", "00", false, "2.0.0"));
        await using var companion = await StartAsync(server, key);
        await companion.PairAsync();
        await StatusAsync(companion, s => s.GetProperty("updateRequired").GetBoolean());

        var health = await companion.Client.GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("updateRequired").GetBoolean());
        var answers = new[]
        {
            await companion.Client.PostAsJsonAsync("/screenshot",
                new ScreenshotRequest("show", "seller", "Show", "buyer", "#1", "data:image/png;base64,AA==")),
            await companion.Client.PostAsJsonAsync("/auction", Array.Empty<object>()),
            await companion.Client.PostAsync("/print-test", null),
        };
        // While an update is required, the screenshot, auction and print-test requests all answer
        // 426 Upgrade Required, and the body names the reason.
        Assert.All(answers, answer => Assert.Equal(HttpStatusCode.UpgradeRequired, answer.StatusCode));
        Assert.Contains("below-minimum-version", await answers[2].Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TrayInstallsTheUpdateAndTheProgramExits()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new FileServer();
        var installer = File.ReadAllBytes(StandIn("installer.sh"));
        server.Files["installer.sh"] = installer;
        server.Files["manifest.json"] = Signed(key, new UpdateManifest(
            "1.1.0", server.Url + "installer.sh", Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(), false));
        await using var companion = await StartAsync(server, key);
        await companion.PairAsync();
        await StatusAsync(companion, s => s.GetProperty("updateAvailable").GetBoolean());

        // Choosing the tray item installs the update and exits with code 0. The test then polls
        // for up to about ten seconds for installer-ran.txt in the state folder, because that file
        // can appear after the exit.
        companion.Type("Install update");
        Assert.Equal(0, await companion.WaitForExitAsync());
        var ran = Path.Combine(companion.StateFolder, "installer-ran.txt");
        for (var wait = 0; wait < 100 && !File.Exists(ran); wait++) await Task.Delay(100);
        Assert.True(File.Exists(ran));
    }

    /// <summary>
    /// The running version is 1.0.0. A newer 1.1.0 is available but not required unless it is
    /// marked mandatory. A minimum of 1.1 above 1.0.0 forces the update, and so does a blocked list
    /// holding 1.0, which matches 1.0.0. A manifest at 1.0 counts as the current version, so it is
    /// neither available nor required, even though it is mandatory.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", false, "0.0.0", null, true, false, "update-available")]
    [InlineData("1.1.0", true, "0.0.0", null, true, true, "mandatory-update")]
    [InlineData("1.2.0", false, "1.1", null, true, true, "below-minimum-version")]
    [InlineData("1.0.1", false, "0.0.0", "1.0", true, true, "blocked-version")]
    [InlineData("1.0", true, "1.0", null, false, false, null)]
    public async Task VerifiedManifestDecidesAvailableAndRequired(
        string version, bool mandatory, string minimum, string? blocked, bool available, bool required, string? reason)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new FileServer();
        server.Files["manifest.json"] = Signed(key, new UpdateManifest(
            version, server.Url + "setup", "00", mandatory, minimum, blocked is null ? null : [blocked]));
        // CheckAsync is called and awaited directly here, so the status can be read at once
        // without polling.
        var updates = Service(server, key);
        await updates.CheckAsync(CancellationToken.None);

        var status = updates.GetStatus();
        Assert.Equal((available, required, reason), (status.UpdateAvailable, status.UpdateRequired, status.Reason));
    }

    [Fact]
    public async Task UnverifiedManifestChangesOnlyTheMessageAndABadHashIsReported()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new FileServer();
        server.Files["setup.sh"] = "#!/bin/sh\n"u8.ToArray();
        server.Files["manifest.json"] = Signed(key, new UpdateManifest("1.1.0", server.Url + "setup.sh", "00", true));
        var updates = Service(server, key);
        await updates.CheckAsync(CancellationToken.None);
        // The first, verified manifest set a mandatory 1.1.0. This second one is signed by another
        // key and must not replace it, so UpdateRequired stays true and only the message changes.
        server.Files["manifest.json"] = Signed(other, new UpdateManifest("1.0.0", server.Url + "setup.sh", "00", false));
        await updates.CheckAsync(CancellationToken.None);

        Assert.True(updates.GetStatus().UpdateRequired);
        Assert.Equal("The update manifest could not be verified.", updates.GetStatus().Message);
        // The served setup.sh does not hash to "00", so InstallAsync returns false and names
        // SHA-256 in the message. No StreamTag-update-* temp folder may be left holding setup.sh.
        Assert.False(await updates.InstallAsync(CancellationToken.None));
        Assert.Contains("SHA-256", updates.GetStatus().Message);
        Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath(), "StreamTag-update-*"),
            folder => File.Exists(Path.Combine(folder, "setup.sh")));
    }

    /// <summary>
    /// Points the launched program at this server's manifest and at the test key's public PEM
    /// through command-line overrides.
    /// </summary>
    private static Task<CompanionProcess> StartAsync(FileServer server, ECDsa key) => CompanionProcess.StartAsync(null,
        $"--Updates:ManifestUrl={server.Url}manifest.json", $"--Licensing:PublicKeyPem={key.ExportSubjectPublicKeyInfoPem()}");

    /// <summary>
    /// Builds the service in-process with the same manifest URL and key that the launched variant
    /// receives.
    /// </summary>
    private static UpdateService Service(FileServer server, ECDsa key) => new(
        new Clients(),
        new LicenseVerifier(Options.Create(new LicenseOptions { PublicKeyPem = key.ExportSubjectPublicKeyInfoPem() })),
        Options.Create(new UpdateOptions { ManifestUrl = server.Url + "manifest.json" }));

    /// <summary>
    /// Polls /update-status every 100 ms until the predicate holds. After 101 reads it returns the
    /// last status anyway, so callers assert on it instead of waiting forever.
    /// </summary>
    private static async Task<JsonElement> StatusAsync(CompanionProcess companion, Func<JsonElement, bool> until)
    {
        for (var wait = 0; ; wait++)
        {
            var status = await companion.Client.GetFromJsonAsync<JsonElement>("/update-status");
            if (until(status) || wait == 100) return status;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Wraps the payload and signature from LicensingTests.Sign in a SignedUpdateManifest and
    /// serializes it to the UTF-8 JSON that the server returns.
    /// </summary>
    private static byte[] Signed(ECDsa key, UpdateManifest manifest)
    {
        var (payload, signature) = LicensingTests.Sign(key, manifest);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedUpdateManifest(payload, signature));
    }

    private static string StandIn(string file) =>
        Path.Combine(CompanionProcess.RepositoryRoot, "stubs", "update-server", file);

    /// <summary>
    /// Returns a new HttpClient for every request name.
    /// </summary>
    private sealed class Clients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }

    /// <summary>Serves the files in <see cref="Files"/> from 127.0.0.1, as a static file server would.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FileServer()
        {
            // The trailing slash is required for an HttpListener prefix, and it lets callers
            // append file names directly.
            Url = $"http://127.0.0.1:{CompanionProcess.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // One background loop answers requests in turn. It looks up the path without its
            // leading slash in Files and answers 200 with the bytes or an empty 404. The loop ends
            // when GetContextAsync throws after Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    var found = Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body);
                    context.Response.StatusCode = found ? 200 : 404;
                    if (found) await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Each request reads this dictionary when it arrives, so entries replaced after the server
        /// starts are served from then on.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = [];

        public void Dispose() => _listener.Close();
    }
}
