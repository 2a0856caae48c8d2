/*
 * Data shapes for licensing: an immutable snapshot of license status, a mutable state holder with
 * settable properties, and records for device activation, checkout and access-code requests and
 * responses.
 */
namespace WhatnotWatcher.Licensing;

/// <summary>
/// Every nullable field may simply be absent, and CanPrint is stored separately from State rather
/// than derived from it here.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseState State,
    bool CanPrint,
    string Plan,
    string DeviceId,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil,
    int? TrialDaysRemaining,
    string? AccountEmail,
    string? Message,
    DateTimeOffset? LastCheckedAt);

public sealed class StoredLicenseState
{
    /// <summary>
    /// Starts as an empty string, so a new instance never holds a null device id.
    /// </summary>
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// This is not nullable, so an unset value is default(DateTimeOffset) rather than null.
    /// </summary>
    public DateTimeOffset TrialStartedAt { get; set; }
    public string? RefreshToken { get; set; }
    public string? AccountEmail { get; set; }
    public SignedLicenseLease? Lease { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
}

public sealed record DeviceTokenResponse(string RefreshToken, string AccountEmail, SignedLicenseLease Lease);

public sealed record BeginActivationResponse(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    int ExpiresInSeconds,
    int PollIntervalSeconds);

public sealed record CheckoutResponse(string Url);

public sealed record AccessCodeResponse(
    bool Success,
    string? Error,
    DateTimeOffset? ExpiresAt);

public sealed record RedeemAccessCodeRequest(string Code);
