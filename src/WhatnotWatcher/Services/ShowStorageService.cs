/*
 * Keeps a folder per seller and per show under Documents\StreamTag: the buyer screenshots, the
 * buyer list (buyers.csv) and the sale log (sales.csv). Folder and file names are made safe for the
 * file system; a missing seller or show name falls back to a name built from the show ID. Both CSV
 * files get a header row when they are created, and values are quoted where CSV needs it. One lock
 * orders all writes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WhatnotWatcher.Models;

namespace WhatnotWatcher.Services;

/// <summary>The folder names used for one show, as made safe for the file system.</summary>
public sealed record ShowFolders(string SellerFolderName, string ShowFolderName);

public sealed class ShowStorageService
{
    private static readonly Regex DataUrl = new(
        @"^data:image/([a-z0-9.+-]+);base64,([a-z0-9+/=\s]+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // What Windows or any other system refuses in a file name.
    private static readonly HashSet<char> InvalidNameChars =
        Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
    private static readonly Regex ReservedName = new(
        @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\..*)?$", RegexOptions.IgnoreCase);
    private readonly object _sync = new();
    // DoNotVerify: on Linux the documents folder ($HOME/Documents) may not exist yet, and without
    // it the path would be empty.
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
        "StreamTag");

    public ShowFolders EnsureShowFolders(string showId, string? sellerUsername, string? showName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(showId);
        var folders = new ShowFolders(
            SafeName(sellerUsername, "Seller " + showId),
            SafeName(showName, "Show " + showId));
        Directory.CreateDirectory(Path.Combine(_root, folders.SellerFolderName, folders.ShowFolderName));
        return folders;
    }

    public string SaveScreenshot(
        string showId, string username, string lotNumber, string imageDataUrl,
        string? sellerUsername, string? showName)
    {
        var match = DataUrl.Match(imageDataUrl ?? "");
        if (!match.Success)
            throw new FormatException("The screenshot is not a base64 data:image URL.");
        var bytes = Convert.FromBase64String(match.Groups[2].Value);
        var type = match.Groups[1].Value.ToLowerInvariant();
        var extension = type == "jpeg" ? "jpg" : SafeName(type.Split('+')[0], "img");

        var folder = ShowFolder(showId, sellerUsername, showName);
        var baseName = SafeName($"{lotNumber} {username}", "screenshot");
        lock (_sync)
        {
            // A second screenshot of the same lot and buyer is kept beside the first.
            var path = Path.Combine(folder, $"{baseName}.{extension}");
            for (var copy = 2; File.Exists(path); copy++)
                path = Path.Combine(folder, $"{baseName} ({copy}).{extension}");
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }

    public void RecordBuyer(string showId, int number, string buyer, string? sellerUsername, string? showName)
    {
        AppendRow(
            Path.Combine(ShowFolder(showId, sellerUsername, showName), "buyers.csv"),
            ["Buyer Number", "Username", "Added At"],
            [number.ToString(CultureInfo.InvariantCulture), buyer, Timestamp(DateTime.Now)]);
    }

    public void LogAuction(
        AuctionEndedEvent auction, bool isNewBuyer, bool basketLabelPrinted, bool itemLabelPrinted,
        string? sellerUsername, string? showName, string? printError)
    {
        AppendRow(
            Path.Combine(ShowFolder(auction.ShowId, sellerUsername, showName), "sales.csv"),
            ["Logged At", "Type", "Buyer Number", "Buyer", "Item", "Full Item Name", "Lot Number",
                "Price", "Bid Count", "Ended At", "Event ID", "Listing ID", "New Buyer",
                "Basket Label Printed", "Item Label Printed", "Print Error"],
            [
                Timestamp(DateTime.Now),
                auction.IsGiveaway ? "giveaway" : "auction",
                auction.BuyerNumber > 0 ? auction.BuyerNumber.ToString(CultureInfo.InvariantCulture) : "",
                auction.Buyer,
                auction.Item,
                auction.FullItemName,
                auction.LotNumber,
                auction.Price.ToString("0.00", CultureInfo.InvariantCulture),
                auction.BidCount.ToString(CultureInfo.InvariantCulture),
                auction.AuctionEnd == DateTime.MinValue ? "" : Timestamp(auction.AuctionEnd),
                auction.AuctionId,
                auction.ListingId,
                isNewBuyer ? "yes" : "no",
                basketLabelPrinted ? "yes" : "no",
                itemLabelPrinted ? "yes" : "no",
                printError ?? ""
            ]);
    }

    private string ShowFolder(string showId, string? sellerUsername, string? showName)
    {
        var folders = EnsureShowFolders(showId, sellerUsername, showName);
        return Path.Combine(_root, folders.SellerFolderName, folders.ShowFolderName);
    }

    private void AppendRow(string path, string[] header, string[] values)
    {
        lock (_sync)
        {
            var text = new StringBuilder();
            if (!File.Exists(path)) text.AppendLine(CsvLine(header));
            text.AppendLine(CsvLine(values));
            // UTF-8 with a byte order mark (written only to a new file) so spreadsheets read names
            // in any script.
            File.AppendAllText(path, text.ToString(), Encoding.UTF8);
        }
    }

    private static string CsvLine(IEnumerable<string?> values) =>
        string.Join(",", values.Select(value =>
        {
            value ??= "";
            return value.IndexOfAny([',', '"', '\r', '\n']) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }));

    private static string Timestamp(DateTime time) =>
        time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces characters that Windows or any other system refuses in a file name, and trims
    /// what Windows drops at the end, so the same name works on every system.
    /// </summary>
    private static string SafeName(string? name, string fallback)
    {
        string Clean(string? value)
        {
            var chars = (value ?? "").Select(c => InvalidNameChars.Contains(c) || char.IsControl(c) ? '_' : c);
            var cleaned = new string(chars.Take(80).ToArray()).Trim().TrimEnd('.').Trim();
            return ReservedName.IsMatch(cleaned) ? "_" + cleaned : cleaned;
        }

        var safe = Clean(name);
        return safe.Length > 0 && safe.Trim('_', '.').Length > 0 ? safe : Clean(fallback);
    }
}
