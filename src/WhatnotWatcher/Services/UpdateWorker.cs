/*
 * Checks the update manifest when the host starts and then every CheckIntervalMinutes. With no
 * ManifestUrl it checks nothing. UpdateService.CheckAsync reports every failure in the status, so
 * a failed check never stops the host.
 */
using Microsoft.Extensions.Options;

namespace WhatnotWatcher.Services;

public sealed class UpdateWorker : BackgroundService
{
    private readonly UpdateService _updates;
    private readonly UpdateOptions _options;

    public UpdateWorker(UpdateService updates, IOptions<UpdateOptions> options)
    {
        _updates = updates;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (string.IsNullOrWhiteSpace(_options.ManifestUrl))
        {
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(Math.Max(1, _options.CheckIntervalMinutes)));
        do
        {
            await _updates.CheckAsync(stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
