/*
 * Prints sale labels on the Windows default printer and reports that printer's paper size in
 * millimetres. Every print call carries a key. A key that was already submitted is refused. The
 * key is released only if printing throws, so a failed job can be retried and a finished one never
 * prints twice. Printing is serialized by a lock and draws exactly one page through LabelRenderer.
 * Printers whose names mark them as file output are refused.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Printing;
using WhatnotWatcher.Models;

namespace WhatnotWatcher.Services;

public class LabelPrinterService
{
    /// <summary>
    /// The byte values are unused, so this acts as a concurrent set of keys that lasts as long as
    /// the instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _submittedJobs =
        new(StringComparer.Ordinal);
    private readonly object _printLock = new();

    public string GetDefaultPrinterName() => GetDefaultPrinterInfo().Name;

    public PrinterProfile GetDefaultPrinterInfo()
    {
        // System.Drawing on Linux gives the printer's default paper only to the first document
        // after it reads the printer list; reading the list again keeps it from falling to A4.
        if (!OperatingSystem.IsWindows()) _ = PrinterSettings.InstalledPrinters;
        using var document = new PrintDocument();
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException("The Windows default printer is not available.");
        RejectFileOutputPrinter(document.PrinterSettings.PrinterName);

        var pageSettings = document.DefaultPageSettings;
        var paperSize = pageSettings.PaperSize;
        // In landscape, width and height are swapped so the values describe the page as oriented.
        var paperWidth = pageSettings.Landscape ? paperSize.Height : paperSize.Width;
        var paperHeight = pageSettings.Landscape ? paperSize.Width : paperSize.Height;
        return new PrinterProfile(
            document.PrinterSettings.PrinterName,
            paperSize.PaperName,
            Math.Round(paperWidth * 0.254, 1),
            Math.Round(paperHeight * 0.254, 1),
            Math.Round(pageSettings.PrintableArea.Width * 0.254, 1),
            Math.Round(pageSettings.PrintableArea.Height * 0.254, 1),
            pageSettings.Landscape);
    }

    /// <summary>
    /// Prints exactly one page per job key. The caller supplies a stable key
    /// so retries cannot enqueue duplicate labels.
    /// </summary>
    public bool PrintOnce(string jobKey, AuctionEndedEvent auction, LabelRenderer renderer) =>
        PrintOnce(jobKey, auction, renderer, false);

    public bool PrintBasketLabelOnce(
        string jobKey, AuctionEndedEvent auction, LabelRenderer renderer) =>
        PrintOnce(jobKey, auction, renderer, true);

    private bool PrintOnce(string jobKey, AuctionEndedEvent auction, LabelRenderer renderer, bool basketOnly)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobKey);
        ArgumentNullException.ThrowIfNull(auction);
        ArgumentNullException.ThrowIfNull(renderer);
        // TryAdd is atomic, so when two calls share a key only one prints, and the other gets
        // false without an error.
        if (!_submittedJobs.TryAdd(jobKey, 0)) return false;

        try
        {
            // The key is reserved before the lock is taken, so a duplicate returns at once even
            // while another label is printing.
            lock (_printLock) PrintSinglePage(jobKey, auction, renderer, basketOnly);
            return true;
        }
        catch
        {
            // Removing the key on any failure lets the caller retry the same key. The original
            // exception is then rethrown.
            _submittedJobs.TryRemove(jobKey, out _);
            throw;
        }
    }

    private static void PrintSinglePage(
        string jobKey, AuctionEndedEvent auction, LabelRenderer renderer, bool basketOnly)
    {
        // Keeps the default paper on Linux, as in GetDefaultPrinterInfo.
        if (!OperatingSystem.IsWindows()) _ = PrinterSettings.InstalledPrinters;
        using var document = new PrintDocument
        {
            DocumentName = "StreamTag label " + jobKey,
            OriginAtMargins = false,
            PrintController = new StandardPrintController()
        };
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException("The Windows default printer is not available.");
        RejectFileOutputPrinter(document.PrinterSettings.PrinterName);
        // Zero margins with OriginAtMargins false make drawing coordinates start at the page's
        // physical corner.
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrinterSettings.Copies = 1;

        var pageRendered = false;
        document.PrintPage += (_, e) =>
        {
            // If the driver raises PrintPage again, nothing is drawn and the job ends, which keeps
            // it to one page.
            if (pageRendered)
            {
                e.HasMorePages = false;
                return;
            }
            pageRendered = true;
            if (e.Graphics is null)
                throw new InvalidOperationException("The Windows printer driver did not provide a graphics surface.");

            var clipBounds = Rectangle.Round(e.PageSettings.PrintableArea);
            // A driver that reports an empty printable area falls back to the full page bounds.
            if (clipBounds.Width <= 0 || clipBounds.Height <= 0) clipBounds = e.PageBounds;
            if (basketOnly)
            {
                renderer.DrawBasketLabelPrinterSafe(e.Graphics, clipBounds, auction);
            }
            else
            {
                renderer.DrawPrinterSafe(e.Graphics, clipBounds, auction);
            }
            e.HasMorePages = false;
        };
        document.Print();
    }

    public static bool IsFileOutputPrinter(string printerName)
    {
        // A blank name is not treated as a file-output printer.
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        // This is a case-insensitive substring match, so any printer whose name contains one of
        // these words is refused, whatever kind of device it is.
        return printerName.Contains("PDF", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("XPS", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("Document Writer", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("Print to file", StringComparison.OrdinalIgnoreCase);
    }

    private static void RejectFileOutputPrinter(string printerName)
    {
        if (!IsFileOutputPrinter(printerName)) return;
        throw new InvalidOperationException(
            $"'{printerName}' is a file-output printer. Set a physical label printer as the Windows default printer.");
    }
}
