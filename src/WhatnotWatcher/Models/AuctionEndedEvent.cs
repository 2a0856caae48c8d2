namespace WhatnotWatcher.Models;

/// <summary>
/// One sale or giveaway as it is labelled, logged and previewed.
/// </summary>
public sealed class AuctionEndedEvent
{
    public bool IsGiveaway { get; set; }
    public string ShowId { get; set; } = "";
    public string Buyer { get; set; } = "";
    public int BuyerNumber { get; set; }
    public string Item { get; set; } = "";
    public string FullItemName { get; set; } = "";
    public string LotNumber { get; set; } = "";
    public decimal Price { get; set; }
    public int BidCount { get; set; }
    public string AuctionId { get; set; } = "";
    public string ListingId { get; set; } = "";
    public DateTime AuctionEnd { get; set; }
}
