/*
 * The settings and small records of licensing: the `Licensing` section (the account service's base
 * address and the public key that signs leases and print instructions; both ship empty), a signed
 * lease and its decoded fields, the sale that the account service is asked to authorize, and the
 * base64url decoding of signed payloads.
 */
namespace WhatnotWatcher.Licensing;

public sealed class LicenseOptions
{
    public string ApiBaseUrl { get; set; } = "";

    public string PublicKeyPem { get; set; } = "";
}

public sealed record SignedLicenseLease(string Payload, string Signature);

public sealed record LicenseLease(
    string DeviceId,
    string Plan,
    DateTimeOffset ExpiresAt,
    DateTimeOffset GraceUntil);

public sealed record PrintEventAuthorizationRequest(
    string ShowId,
    string EventId,
    string EventType,
    string Buyer,
    string Item,
    string FullItemName,
    string LotNumber,
    decimal Price,
    int BidCount,
    string ListingId,
    DateTime EndedAt,
    int LocalBuyerNumber);

public static class Base64Url
{
    public static byte[] Decode(string value) => System.Buffers.Text.Base64Url.DecodeFromChars(value);
}
