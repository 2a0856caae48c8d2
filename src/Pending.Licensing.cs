// TEMPORARY placeholder so the build links; replaced by the licensing work (issue 4).
using System.Text.Json;
namespace WhatnotWatcher.Licensing;
public sealed class LicenseOptions { public string ApiBaseUrl { get; set; } = ""; public string PublicKeyPem { get; set; } = ""; }
public sealed record SignedLicenseLease(string Payload, string Signature);
public sealed record LicenseLease(string DeviceId, string Plan, DateTimeOffset ExpiresAt, DateTimeOffset GraceUntil);
public static class Base64Url { public static byte[] Decode(string value) => System.Buffers.Text.Base64Url.DecodeFromChars(value); }
public sealed record PrintEventAuthorizationRequest(string ShowId, string EventId, string EventType, string Buyer, string Item, string FullItemName, string LotNumber, decimal Price, int BidCount, string ListingId, DateTime EndedAt, int LocalBuyerNumber);
public sealed class LicenseStateStore { }
public sealed class LicenseService
{
    public LicenseSnapshot GetSnapshot() => new(LicenseState.Trial, true, "trial", "", null, null, 14, null, "Trial", null);
    public Task<bool> RefreshAsync(CancellationToken cancellationToken) => Task.FromResult(false);
    public Task<PrintAuthorizationResult> AuthorizePrintAsync(PrintEventAuthorizationRequest request, CancellationToken cancellationToken) => Task.FromResult(new PrintAuthorizationResult(null, true, "offline"));
    public PrintInstruction? CreateOfflineInstruction(PrintEventAuthorizationRequest request, int buyerNumber, bool isNewBuyer) => null;
    public void SignOut() { }
    public Task<BeginActivationResponse?> BeginActivationAsync(CancellationToken cancellationToken) => Task.FromResult<BeginActivationResponse?>(null);
    public Task<string?> BeginCheckoutAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    public Task<string?> BeginPortalAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    public Task<JsonElement?> GetReferralStatusAsync(CancellationToken cancellationToken) => Task.FromResult<JsonElement?>(null);
    public Task<AccessCodeResponse> RedeemAccessCodeAsync(string code, CancellationToken cancellationToken) => Task.FromResult(new AccessCodeResponse(false, "x", null));
}
public sealed class LicenseRefreshWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
