/*
 * What /health and /update-status show of updates: the running version, the manifest's version,
 * whether an update is available or required, the rule that applied, a message and when the
 * manifest was last checked.
 */
namespace WhatnotWatcher.Services;

public sealed record UpdateStatus(
    string CurrentVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    bool UpdateRequired,
    string? Reason,
    string? Message,
    DateTimeOffset? CheckedAt);
