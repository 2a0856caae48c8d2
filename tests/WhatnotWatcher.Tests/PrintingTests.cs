/*
 * Drives screenshots, sales, preview and the test print through a started program, then checks
 * what it writes. Screenshots and CSV files go under Documents/StreamTag/<seller>/<show> in
 * DataFolder, and print jobs appear as job-*.ps files in JobFolder. Print checks take a list of
 * job files before an action and wait for a given number of new ones, which only holds with no
 * other test printing at the same time. The test-print page is turned into a 100 dpi image with gs
 * to check its size. The label renderer is run in process, and its dark pixels outside the label
 * rectangle are counted.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WhatnotWatcher.Models;
using WhatnotWatcher.Services;

namespace WhatnotWatcher.Tests;

[CollectionDefinition("Label printer", DisableParallelization = true)]
public class LabelPrinterCollection;

/// <summary>
/// Screenshots, sales, preview and test print through the started program. Printing needs the
/// label printer stand-in (stubs/label-printer/setup.sh): its jobs land in JobFolder. These tests
/// run alone, so every new job there is theirs.
/// </summary>
[Collection("Label printer")]
public class PrintingTests
{
    /// <summary>
    /// Jobs() returns an empty list while this folder does not exist.
    /// </summary>
    private const string JobFolder = "/var/spool/label-printer";

    [Fact]
    public async Task ScreenshotIsSavedInTheShowFolderUnlessBadOrPaused()
    {
        await using var companion = await CompanionProcess.StartAsync();
        await companion.PairAsync();
        // The PNG signature followed by three arbitrary bytes; the saved file must match them byte
        // for byte.
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The seller "cards/r:us" is expected as the folder cards_r_us, with the slash and colon
        // replaced. The empty showName gives the folder "Show show9".
        object Shot(string url) => new
        {
            showId = "show9", sellerUsername = "cards/r:us", showName = "", username = "alice",
            lotNumber = "#7", imageDataUrl = url
        };

        var saved = await companion.Client.PostAsJsonAsync("/screenshot", Shot("data:image/png;base64," + Convert.ToBase64String(image)));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var file = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("file").GetString()!;
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(ShowFolder(companion, "cards_r_us", "Show show9"), file)));

        // "%%" is not valid base64, so the request gets 400.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await companion.Client.PostAsJsonAsync("/screenshot", Shot("data:image/png;base64,%%"))).StatusCode);
        // While paused, even a valid screenshot is refused with 423 Locked.
        await companion.Client.PostAsJsonAsync("/control/pause", new { paused = true });
        Assert.Equal(HttpStatusCode.Locked,
            (await companion.Client.PostAsJsonAsync("/screenshot", Shot("data:image/png;base64,AAAA"))).StatusCode);
    }

    [Fact]
    public async Task SaleNumbersTheBuyerPrintsLabelsAndWritesTheShowFiles()
    {
        await using var companion = await CompanionProcess.StartAsync();
        await companion.PairAsync();
        var jobs = Jobs();

        // A buyer's first sale gets USER 1 and prints two jobs: the item label and the basket
        // label.
        var first = await SellAsync(companion, "auction_ended", "p1", "Card #12", "alice");
        Assert.Equal("USER 1", first.GetProperty("buyerNumber").GetString());
        Assert.True(first.GetProperty("basketLabelPrinted").GetBoolean());
        // No account service: the sale is authorized by the trial on this device, with a warning.
        Assert.True(first.GetProperty("licenseUsed").GetBoolean());
        Assert.Contains("not configured", first.GetProperty("licenseWarning").GetString());
        jobs = await WaitForJobsAsync(jobs, 2);

        // "Alice" differs only in case and gets the same USER 1. No basket label is printed, so
        // only one job lands.
        var second = await SellAsync(companion, "auction_ended", "p2", "Pack, sealed #13", "Alice");
        Assert.Equal("USER 1", second.GetProperty("buyerNumber").GetString());
        Assert.False(second.GetProperty("basketLabelPrinted").GetBoolean());
        jobs = await WaitForJobsAsync(jobs, 1);

        var folder = ShowFolder(companion, "Seller show1", "Show show1");
        // One buyer gives two lines, and two sales give three.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "buyers.csv")).Length);
        var sales = File.ReadAllLines(Path.Combine(folder, "sales.csv"));
        Assert.Equal(3, sales.Length);
        // The comma forces quotes around "Pack, sealed", and the "#13" is not part of that field.
        Assert.Contains(",\"Pack, sealed\",", sales[2]);

        // A giveaway prints one job, and the preview then shows the GIVVY marker and the item
        // name.
        var giveaway = await SellAsync(companion, "giveaway_won", "g1", "Free pack", "bob");
        Assert.True(giveaway.GetProperty("printed").GetBoolean());
        await WaitForJobsAsync(jobs, 1);
        var preview = await companion.Client.GetStringAsync("/preview");
        Assert.Contains(">GIVVY<", preview);
        Assert.Contains(">Free pack<", preview);
    }

    [Fact]
    public async Task PrintTestPrintsOneLabelSizedPage()
    {
        await using var companion = await CompanionProcess.StartAsync();
        await companion.PairAsync();
        var jobs = Jobs();

        var answer = await companion.Client.PostAsync("/print-test", null);
        // 76.2 x 50.8 mm is exactly 3 x 2 in.
        Assert.Equal("76.2 x 50.8 mm",
            (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("templateSize").GetString());
        // Except keeps the single new job file.
        var job = (await WaitForJobsAsync(jobs, 1)).Except(jobs).Single();

        // The printed page, as an image at 100 dpi, is the 3 x 2 in label with ink on it.
        var png = Path.Combine(companion.DataFolder, "page.png");
        // gs renders the job as grayscale at 100 dpi, so a 3 x 2 in page becomes 300 x 200 pixels.
        using (var gs = Process.Start("gs", ["-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-sDEVICE=pnggray", "-r100", "-sOutputFile=" + png, job]))
            await gs.WaitForExitAsync();
        using var page = new Bitmap(png);
        Assert.Equal(new Size(300, 200), page.Size);
        // Rectangle.Empty contains no pixel, so this counts every dark pixel on the page.
        Assert.True(InkOutside(page, Rectangle.Empty) > 0);
    }

    [Fact]
    public void LabelInkStaysInsideItsBounds()
    {
        var renderer = new LabelRenderer();
        // Oversized values push the text against every edge: a six-digit number, a 60-character
        // buyer, a 41-character lot and a 30-word item.
        var auction = new AuctionEndedEvent
        {
            BuyerNumber = 123456, Buyer = new string('W', 60), LotNumber = "#" + new string('9', 40),
            Item = string.Join(' ', Enumerable.Repeat("Holographic", 30))
        };
        // The label sits at 40,30 on a 380 x 260 bitmap, leaving a margin on every side where any
        // spill would show.
        var bounds = new Rectangle(40, 30, 300, 200);
        foreach (var draw in new Action<Graphics>[]
        {
            g => renderer.DrawPrinterSafe(g, bounds, auction),
            g => renderer.DrawBasketLabelPrinterSafe(g, bounds, auction)
        })
        {
            using var bitmap = new Bitmap(380, 260);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                draw(graphics);
            }
            Assert.Equal(0, InkOutside(bitmap, bounds));
            // Ink in the top third and the bottom fifth: the number, and the lot or the username.
            Assert.True(InkOutside(bitmap, Rectangle.FromLTRB(0, 97, 380, 260)) > 0);
            // 97 is 30 + 200/3 rounded, and 190 is 230 - 200/5. Each rectangle excludes everything
            // but one band, so the ink counted is ink inside that band.
            Assert.True(InkOutside(bitmap, Rectangle.FromLTRB(0, 0, 380, 190)) > 0);
        }
    }

    private static string ShowFolder(CompanionProcess companion, string seller, string show) =>
        Path.Combine(companion.DataFolder, "Documents", "StreamTag", seller, show);

    private static async Task<JsonElement> SellAsync(
        CompanionProcess companion, string eventName, string id, string name, string buyer)
    {
        // Channel "commerce:show1" is why the sale files go under the "Seller show1" and "Show
        // show1" folders.
        object?[] frame =
        [
            null, null, "commerce:show1", eventName, new
            {
                product = new
                {
                    id, status = "SOLD", name, purchaserUser = new { username = buyer },
                    highestBid = new { priceCents = 500 }
                }
            }
        ];
        var response = await companion.Client.PostAsJsonAsync("/auction", frame);
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        // On failure the whole answer is shown as the assertion message.
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer;
    }

    private static string[] Jobs() =>
        Directory.Exists(JobFolder) ? Directory.GetFiles(JobFolder, "job-*.ps") : [];

    /// <summary>Waits until exactly <paramref name="count"/> new jobs have landed.</summary>
    private static async Task<string[]> WaitForJobsAsync(string[] before, int count)
    {
        var jobs = Jobs();
        // Polls every 200 ms up to 100 times, about 20 s, until at least count new files exist.
        for (var wait = 0; wait < 100 && jobs.Length < before.Length + count; wait++)
        {
            await Task.Delay(200);
            jobs = Jobs();
        }
        // Waits another half second and recounts, so one job too many also fails the exact count.
        await Task.Delay(500);
        jobs = Jobs();
        Assert.Equal(before.Length + count, jobs.Length);
        return jobs;
    }

    /// <summary>Counts the dark pixels outside <paramref name="inside"/>.</summary>
    private static int InkOutside(Bitmap bitmap, Rectangle inside)
    {
        var ink = 0;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (!inside.Contains(x, y) && bitmap.GetPixel(x, y).GetBrightness() < 0.5f) ink++;
        return ink;
    }
}
