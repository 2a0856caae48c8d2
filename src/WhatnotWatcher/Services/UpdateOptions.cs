/*
 * Settings of the section "Updates": where the signed update manifest is fetched from, and how
 * many minutes pass between checks. An empty ManifestUrl turns checking off.
 */
namespace WhatnotWatcher.Services;

public sealed class UpdateOptions
{
    public string ManifestUrl { get; set; } = "";

    public int CheckIntervalMinutes { get; set; } = 60;
}
