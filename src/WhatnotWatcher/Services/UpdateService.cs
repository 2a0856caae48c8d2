/*
 * Checks the signed update manifest and installs the update it names. A manifest that can't be
 * read or verified changes only the status's message. A verified one makes an update required
 * when the running version is below MinimumSupportedVersion, is one of BlockedVersions, or is
 * below Version with Mandatory set, and available when below Version. Versions compare with
 * missing parts as zero, so "1.0" equals 1.0.0.0. Install downloads the installer to a temporary
 * folder, checks its SHA-256 (a mismatch deletes it) and starts it; the tray then stops the program.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using WhatnotWatcher.Licensing;

namespace WhatnotWatcher.Services;

/// <summary>
/// Keeps the last check's status and the verified manifest behind one lock. CheckAsync replaces
/// both together, InstallAsync reads the manifest only while the status says an update is
/// available, and SetMessage touches nothing but the message.
/// </summary>
public sealed class UpdateService
{
    private readonly IHttpClientFactory _httpClients;
    private readonly LicenseVerifier _verifier;
    private readonly UpdateOptions _options;
    /// <summary>
    /// Read once per instance from this assembly's version, with missing parts filled as zero, so
    /// every comparison below uses the same four-part value.
    /// </summary>
    private readonly Version _current = Normalize(typeof(UpdateService).Assembly.GetName().Version!);
    /// <summary>
    /// Guards _status and _manifest together, so InstallAsync never pairs the manifest from one
    /// check with the flags from another.
    /// </summary>
    private readonly object _gate = new();
    private UpdateStatus _status;
    private UpdateManifest? _manifest;

    public UpdateService(IHttpClientFactory httpClients, LicenseVerifier verifier, IOptions<UpdateOptions> options)
    {
        _httpClients = httpClients;
        _verifier = verifier;
        _options = options.Value;
        // The starting status shows the running version as major.minor.build (for example 2.3.1).
        // Nothing is available or required, and CheckedAt stays null until a manifest verifies.
        _status = new UpdateStatus(_current.ToString(3), null, false, false, null, null, null);
    }

    /// <summary>
    /// Reads a fresh snapshot on each call, so it is false until a verified manifest says
    /// otherwise.
    /// </summary>
    public bool IsUpdateRequired => GetStatus().UpdateRequired;

    public UpdateStatus GetStatus()
    {
        // UpdateStatus is a record whose values are replaced with `with` copies and never changed
        // in place. Returning the reference under the lock therefore hands out a consistent
        // snapshot.
        lock (_gate) return _status;
    }

    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A JSON null body, a failed signature and a null manifest all end in the same
            // message. In each case the version fields and flags from the last good check stay as
            // they were.
            var signed = await _httpClients.CreateClient("StreamTagUpdates")
                .GetFromJsonAsync<SignedUpdateManifest>(_options.ManifestUrl, cancellationToken);
            if (signed is null || !_verifier.TryVerify(signed, out var manifest) || manifest is null)
            {
                SetMessage("The update manifest could not be verified.");
                return;
            }

            // Version.Parse throws on a malformed string. The catch below turns that into a "could
            // not be read" message, and the status keeps its earlier values.
            var latest = Normalize(Version.Parse(manifest.Version));
            var available = _current < latest;
            // The rules are tried in order and the first that matches wins. With running 1.0,
            // Version 1.2 and MinimumSupportedVersion 1.1, the reason is below-minimum-version
            // even when Mandatory is false. With running 1.2 blocked and Version 1.2, the reason
            // is blocked-version although nothing newer exists.
            var reason =
                _current < Normalize(Version.Parse(manifest.MinimumSupportedVersion)) ? "below-minimum-version"
                : (manifest.BlockedVersions ?? []).Any(blocked => Normalize(Version.Parse(blocked)) == _current) ? "blocked-version"
                : available && manifest.Mandatory ? "mandatory-update"
                : available ? "update-available"
                : null;
            // Of the non-null reasons, only update-available leaves the update optional.
            var required = reason is not null && reason != "update-available";
            // A manifest Message replaces both of the update texts, but it never replaces the
            // up-to-date text.
            var message = reason is null
                ? $"StreamTag {_status.CurrentVersion} is up to date."
                : manifest.Message ?? (required
                    ? $"StreamTag {manifest.Version} must be installed before continuing."
                    : $"StreamTag {manifest.Version} is available.");

            lock (_gate)
            {
                _manifest = manifest;
                // This overwrites any earlier SetMessage text. CheckedAt moves forward only here,
                // so failed checks keep the time of the last verified one.
                _status = _status with
                {
                    LatestVersion = manifest.Version,
                    UpdateAvailable = available,
                    UpdateRequired = required,
                    Reason = reason,
                    Message = message,
                    CheckedAt = DateTimeOffset.UtcNow
                };
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancelled check lets the exception propagate. Other failures, such as HTTP, JSON
            // or version parsing errors, only change Message.
            SetMessage($"The update manifest could not be read: {exception.Message}");
        }
    }

    /// <summary>Downloads, checks and starts the installer; true when it was started.</summary>
    public async Task<bool> InstallAsync(CancellationToken cancellationToken)
    {
        UpdateManifest? manifest;
        // An earlier manifest stays installable after a later failed check, because SetMessage
        // leaves UpdateAvailable and _manifest alone.
        lock (_gate) manifest = _status.UpdateAvailable ? _manifest : null;
        if (manifest is null)
        {
            SetMessage("No update is available to install.");
            return false;
        }

        // Each install gets its own uniquely named temporary folder. It is removed when the hash
        // does not match or when a step throws.
        var folder = Directory.CreateTempSubdirectory("StreamTag-update-").FullName;
        try
        {
            // The file name comes from the URL path, so .../1.2/Setup.exe gives Setup.exe. A path
            // ending in "/" gives an empty name, and the fixed name is used instead.
            var name = Path.GetFileName(new Uri(manifest.Url).LocalPath);
            var path = Path.Combine(folder, name.Length > 0 ? name : "StreamTagSetup");
            // ResponseHeadersRead streams the body to disk without buffering it whole. The block
            // closes the file before it is reopened for hashing.
            using (var response = await _httpClients.CreateClient("StreamTagUpdates")
                .GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(path);
                await response.Content.CopyToAsync(file, cancellationToken);
            }

            string hash;
            await using (var file = File.OpenRead(path))
            {
                // ToHexString yields uppercase digits, so the comparison below ignores case and
                // trims the manifest value.
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
            }

            if (!hash.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(folder, recursive: true);
                SetMessage("The downloaded update did not match its SHA-256 hash and was deleted.");
                return false;
            }

            if (!OperatingSystem.IsWindows())
            {
                // Adds the owner's execute bit on Unix so the shell can start the downloaded file.
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }

            // On success the folder and installer are left in place for the started process.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            Directory.Delete(folder, recursive: true);
            SetMessage($"The update could not be installed: {exception.Message}");
            return false;
        }
    }

    private void SetMessage(string message)
    {
        lock (_gate) _status = _status with { Message = message };
    }

    /// <summary>
    /// Version reports an unset Build or Revision as -1. Clamping each to 0 is what makes the ==
    /// and &lt; comparisons above treat 1.0 and 1.0.0 alike.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
