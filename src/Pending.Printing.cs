// TEMPORARY placeholder so the build links; replaced by the printing work (issue 3).
using System.Drawing;
using WhatnotWatcher.Models;
namespace WhatnotWatcher.Services;
public sealed class LabelRenderer
{
    public void DrawPrinterSafe(Graphics graphics, Rectangle bounds, AuctionEndedEvent auction) => throw new NotImplementedException();
    public void DrawBasketLabelPrinterSafe(Graphics graphics, Rectangle bounds, AuctionEndedEvent auction) => throw new NotImplementedException();
}
public sealed record ShowFolders(string SellerFolderName, string ShowFolderName);
public sealed class ShowStorageService
{
    public ShowFolders EnsureShowFolders(string showId, string? sellerUsername, string? showName) => throw new NotImplementedException();
    public string SaveScreenshot(string showId, string username, string lotNumber, string imageDataUrl, string? sellerUsername, string? showName) => throw new NotImplementedException();
    public void RecordBuyer(string showId, int number, string buyer, string? sellerUsername, string? showName) => throw new NotImplementedException();
    public void LogAuction(AuctionEndedEvent auction, bool isNewBuyer, bool basketLabelPrinted, bool itemLabelPrinted, string? sellerUsername, string? showName, string? printError) => throw new NotImplementedException();
}
