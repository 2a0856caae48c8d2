// TEMPORARY placeholder so the build links; replaced by the updates work (issue 5).
namespace WhatnotWatcher.Services;
public sealed class UpdateOptions { public string ManifestUrl { get; set; } = ""; public int CheckIntervalMinutes { get; set; } = 60; }
public sealed record UpdateStatus(string CurrentVersion, string? LatestVersion, bool UpdateAvailable, bool UpdateRequired, string? Reason, string? Message, DateTimeOffset? CheckedAt);
public sealed class UpdateService
{
    public UpdateStatus GetStatus() => new("1.0.0", null, false, false, null, null, null);
    public bool IsUpdateRequired => GetStatus().UpdateRequired;
    public Task<bool> InstallAsync(CancellationToken cancellationToken) => Task.FromResult(false);
}
public sealed class UpdateWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
