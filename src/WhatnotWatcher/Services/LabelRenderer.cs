/*
 * Draws the two labels, black on white, inside the bounds it is given and in the units of those
 * bounds, so the same layout serves a printer page and a bitmap. The item label follows the
 * /preview layout: buyer number (GIVVY for a giveaway without one) large at the top, username, a
 * rule, the item name in up to three lines, the lot number. The basket label holds the buyer number
 * as large as fits and the username. Each text shrinks until it fits its box; what still does not
 * fit at the smallest size ends in an ellipsis. The label is laid out on a bitmap at the target's
 * resolution, and that bitmap is drawn into the bounds.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using WhatnotWatcher.Models;

namespace WhatnotWatcher.Services;

public sealed class LabelRenderer
{
    public void DrawPrinterSafe(Graphics graphics, Rectangle bounds, AuctionEndedEvent auction) =>
        DrawThroughBitmap(graphics, bounds, (canvas, inner) =>
        {
            var headerHeight = inner.Height * 0.4f;
            var rule = Math.Max(1f, inner.Height * 0.01f);
            var numberText = auction.BuyerNumber > 0
                ? auction.BuyerNumber.ToString()
                : auction.IsGiveaway ? "GIVVY" : "";
            DrawFitted(canvas, numberText, Box(inner, 0, headerHeight * 0.7f), 1);
            DrawFitted(canvas, auction.Buyer, Box(inner, headerHeight * 0.7f, headerHeight * 0.3f - rule), 1);
            canvas.FillRectangle(Brushes.Black, inner.X, inner.Y + headerHeight - rule, inner.Width, rule);

            // Without a lot number the item name takes the whole lower area.
            var itemTop = headerHeight + rule * 2;
            var lotHeight = string.IsNullOrWhiteSpace(auction.LotNumber) ? 0 : (inner.Height - itemTop) * 0.3f;
            DrawFitted(canvas, auction.Item, Box(inner, itemTop, inner.Height - itemTop - lotHeight), 3);
            DrawFitted(canvas, auction.LotNumber, Box(inner, inner.Height - lotHeight, lotHeight), 1);
        });

    public void DrawBasketLabelPrinterSafe(Graphics graphics, Rectangle bounds, AuctionEndedEvent auction) =>
        DrawThroughBitmap(graphics, bounds, (canvas, inner) =>
        {
            DrawFitted(canvas, auction.BuyerNumber.ToString(), Box(inner, 0, inner.Height * 0.75f), 1);
            DrawFitted(canvas, auction.Buyer, Box(inner, inner.Height * 0.75f, inner.Height * 0.25f), 1);
        });

    /// <summary>
    /// Lays the label out on a white bitmap at the target's resolution and draws that bitmap into
    /// the bounds. Text is measured and drawn on the bitmap only: printer graphics do not always
    /// draw text at the size they measure it (libgdiplus on Linux does not).
    /// </summary>
    private static void DrawThroughBitmap(Graphics graphics, Rectangle bounds, Action<Graphics, RectangleF> layout)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        float unitsPerInch = graphics.PageUnit switch
        {
            GraphicsUnit.Display => 100,
            GraphicsUnit.Point => 72,
            GraphicsUnit.Inch => 1,
            GraphicsUnit.Document => 300,
            GraphicsUnit.Millimeter => 25.4f,
            _ => graphics.DpiX
        };
        var scale = Math.Max(1f, graphics.DpiX / unitsPerInch / graphics.PageScale);
        using var bitmap = new Bitmap(
            (int)Math.Ceiling(bounds.Width * scale), (int)Math.Ceiling(bounds.Height * scale));
        using (var canvas = Graphics.FromImage(bitmap))
        {
            canvas.PageUnit = GraphicsUnit.Pixel;
            canvas.Clear(Color.White);
            canvas.SmoothingMode = SmoothingMode.None;
            // Solid black pixels only: thermal label printers turn grey edges into noise.
            canvas.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            var margin = Math.Max(1f, Math.Min(bitmap.Width, bitmap.Height) * 0.05f);
            layout(canvas, RectangleF.Inflate(new RectangleF(0, 0, bitmap.Width, bitmap.Height), -margin, -margin));
        }

        var state = graphics.Save();
        graphics.SetClip(bounds);
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.DrawImage(bitmap, bounds);
        graphics.Restore(state);
    }

    private static RectangleF Box(RectangleF inner, float top, float height) =>
        new(inner.X, inner.Y + top, inner.Width, Math.Max(0, height));

    /// <summary>
    /// Draws the text centred in the box in the largest size, from one that fills the box's
    /// height down to 30% of that, at which it fits in maxLines lines. At the smallest size the
    /// text is cut to the longest start that fits with an ellipsis.
    /// </summary>
    private static void DrawFitted(Graphics canvas, string? text, RectangleF box, int maxLines)
    {
        if (string.IsNullOrWhiteSpace(text) || box.Width < 1 || box.Height < 1) return;
        text = text.Trim();
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = maxLines == 1 ? StringFormatFlags.NoWrap : 0
        };

        // A line is about 1.15 em high; 1.2 leaves a little room, so maxLines lines fill the box.
        var size = box.Height / maxLines / 1.2f;
        var smallest = size * 0.3f;
        while (true)
        {
            using var font = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold, GraphicsUnit.Pixel);
            var lineHeight = canvas.MeasureString("X", font).Height;
            bool Fits(string value)
            {
                var needed = maxLines == 1
                    ? canvas.MeasureString(value, font, PointF.Empty, format)
                    : canvas.MeasureString(value, font, (int)box.Width, format);
                return needed.Width <= box.Width && needed.Height <= box.Height
                    && needed.Height < lineHeight * (maxLines + 0.5f);
            }

            var fits = Fits(text);
            if (fits || size <= smallest)
            {
                if (!fits)
                {
                    // Binary search for the longest start of the text that fits with "…".
                    int shortest = 0, longest = text.Length - 1;
                    while (shortest < longest)
                    {
                        var middle = (shortest + longest + 1) / 2;
                        if (Fits(text[..middle].TrimEnd() + "…")) shortest = middle;
                        else longest = middle - 1;
                    }
                    text = text[..shortest].TrimEnd() + "…";
                }
                canvas.DrawString(text, font, Brushes.Black, box, format);
                return;
            }
            size *= 0.9f;
        }
    }
}
