/*
 * Records for print orders and software update notices; each signed record pairs a payload string
 * with a signature string, while the plain records hold the decoded fields.
 */
namespace WhatnotWatcher.Licensing;
public sealed record SignedPrintInstruction(string Payload, string Signature);
public sealed record PrintInstruction(string AccountId, string DeviceId, string ShowId, string EventId, string EventType, string Buyer, int BuyerNumber, bool NewBuyer, string Item, string FullItemName, string LotNumber, decimal Price, int BidCount, string ListingId, DateTimeOffset EndedAt, string TemplateVersion, string Nonce, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);
/// <summary>
/// Only Version, Url, Sha256 and Mandatory are required: MinimumSupportedVersion defaults to
/// "0.0.0" and the other two to null.
/// </summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256, bool Mandatory, string MinimumSupportedVersion = "0.0.0", string[]? BlockedVersions = null, string? Message = null);
public sealed record SignedUpdateManifest(string Payload, string Signature);
public sealed record PrintAuthorizationResult(PrintInstruction? Instruction, bool OfflineEligible, string? Error);
