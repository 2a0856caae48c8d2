namespace WhatnotWatcher.Models;

/// <summary>
/// The default printer and its page, in millimetres as oriented.
/// </summary>
public sealed record PrinterProfile(
    string Name,
    string PaperName,
    double WidthMm,
    double HeightMm,
    double PrintableWidthMm,
    double PrintableHeightMm,
    bool Landscape);
