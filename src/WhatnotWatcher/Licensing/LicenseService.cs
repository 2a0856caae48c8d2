/*
 * The licence as the rest of the program sees it. A stored lease that LicenseVerifier accepts for
 * this device makes the state Active, then Grace, then Expired; without one, the local trial of
 * TrialDays days from the stored trial start, then Unlicensed. Account calls go to the licensing
 * HTTP client (base address Licensing:ApiBaseUrl) as JSON POSTs carrying the device ID and refresh
 * token. A non-success answer is a refusal (its JSON `error`, else the status code); a failed
 * connection or timeout means unreachable, and only then may a sale fall back to the offline
 * licence. Anything signed that the service sends is used only once LicenseVerifier accepts it.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace WhatnotWatcher.Licensing;

public sealed class LicenseService
{
    private const int TrialDays = 14;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LicenseStateStore _store;
    private readonly LicenseVerifier _verifier;
    private readonly IHttpClientFactory _httpClients;
    private readonly LicenseOptions _options;
    private readonly ILogger<LicenseService> _logger;

    public LicenseService(
        LicenseStateStore store,
        LicenseVerifier verifier,
        IHttpClientFactory httpClients,
        IOptions<LicenseOptions> options,
        ILogger<LicenseService> logger)
    {
        _store = store;
        _verifier = verifier;
        _httpClients = httpClients;
        _options = options.Value;
        _logger = logger;
    }

    public LicenseSnapshot GetSnapshot()
    {
        var state = _store.Load();
        var now = DateTimeOffset.UtcNow;
        if (state.Lease is not null && _verifier.TryVerify(state.Lease, state.DeviceId, out LicenseLease? lease) && lease is not null)
        {
            var (leaseState, message) = now < lease.ExpiresAt
                ? (LicenseState.Active, $"Your {lease.Plan} licence is active until {lease.ExpiresAt.LocalDateTime:d}.")
                : now < lease.GraceUntil
                    ? (LicenseState.Grace, $"Your licence has run out; printing continues until {lease.GraceUntil.LocalDateTime:d}. Renew to keep printing.")
                    : (LicenseState.Expired, "Your licence has expired. Renew your subscription to keep printing.");
            return new LicenseSnapshot(leaseState, leaseState != LicenseState.Expired, lease.Plan, state.DeviceId,
                lease.ExpiresAt, lease.GraceUntil, null, state.AccountEmail, message, state.LastCheckedAt);
        }

        // A trial start in the future (a moved clock or an edited file) counts as no trial left.
        var trialEndsAt = state.TrialStartedAt.AddDays(TrialDays);
        var days = state.TrialStartedAt > now.AddMinutes(5) ? 0 : (int)Math.Ceiling((trialEndsAt - now).TotalDays);
        return days > 0
            ? new LicenseSnapshot(LicenseState.Trial, true, "trial", state.DeviceId, trialEndsAt, null, days,
                state.AccountEmail, $"Free trial: {days} day{(days == 1 ? "" : "s")} left.", state.LastCheckedAt)
            : new LicenseSnapshot(LicenseState.Unlicensed, false, "none", state.DeviceId, null, null, 0,
                state.AccountEmail, "The free trial has ended. Sign in and subscribe to keep printing.", state.LastCheckedAt);
    }

    public async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        var state = _store.Load();
        if (state.RefreshToken is null)
        {
            return false;
        }

        var reply = await PostAsync<DeviceTokenResponse>("license/refresh",
            new { state.DeviceId, state.RefreshToken }, cancellationToken);
        return reply.Value is not null && StoreSignIn(reply.Value);
    }

    public async Task<BeginActivationResponse?> BeginActivationAsync(CancellationToken cancellationToken)
    {
        var deviceId = _store.Load().DeviceId;
        var begin = (await PostAsync<BeginActivationResponse>("device/start", new { deviceId }, cancellationToken)).Value;
        if (begin is not null)
        {
            _ = Task.Run(() => PollActivationAsync(deviceId, begin));
        }
        return begin;
    }

    private async Task PollActivationAsync(string deviceId, BeginActivationResponse begin)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(begin.ExpiresInSeconds);
        try
        {
            while (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, begin.PollIntervalSeconds)));
                var reply = await PostAsync<DeviceTokenResponse>("device/token",
                    new { deviceId, begin.DeviceCode }, CancellationToken.None);
                if (reply.Value is not null)
                {
                    StoreSignIn(reply.Value);
                    return;
                }
                if (reply.Reached && reply.Error != "authorization_pending")
                {
                    _logger.LogWarning("Device sign-in ended: {Error}", reply.Error);
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Device sign-in failed.");
        }
    }

    public async Task<string?> BeginCheckoutAsync(CancellationToken cancellationToken)
    {
        var state = _store.Load();
        return state.RefreshToken is null
            ? null
            : (await PostAsync<CheckoutResponse>("billing/checkout", new { state.DeviceId, state.RefreshToken }, cancellationToken)).Value?.Url;
    }

    public async Task<string?> BeginPortalAsync(CancellationToken cancellationToken)
    {
        var state = _store.Load();
        var snapshot = GetSnapshot();
        return state.RefreshToken is null
            || snapshot.State != LicenseState.Active
            || snapshot.Plan is "trial" or "free" or "access-code"
            ? null
            : (await PostAsync<CheckoutResponse>("billing/portal", new { state.DeviceId, state.RefreshToken }, cancellationToken)).Value?.Url;
    }

    /// <summary>The account service's referral status, passed on as it sent it.</summary>
    public async Task<JsonElement?> GetReferralStatusAsync(CancellationToken cancellationToken)
    {
        var state = _store.Load();
        return state.RefreshToken is null
            ? null
            : (await PostAsync<JsonElement?>("referrals", new { state.DeviceId, state.RefreshToken }, cancellationToken)).Value;
    }

    public async Task<AccessCodeResponse> RedeemAccessCodeAsync(string code, CancellationToken cancellationToken)
    {
        var state = _store.Load();
        var reply = await PostAsync<RedeemReply>("access-codes/redeem",
            new { state.DeviceId, state.RefreshToken, code }, cancellationToken);
        if (reply.Value?.Lease is null)
        {
            return new AccessCodeResponse(false, reply.Error ?? "The account service sent no licence.", null);
        }
        if (!_verifier.TryVerify(reply.Value.Lease, state.DeviceId, out LicenseLease? _))
        {
            return new AccessCodeResponse(false, "The licence from the account service could not be verified.", null);
        }

        state = _store.Load();
        state.Lease = reply.Value.Lease;
        state.LastCheckedAt = DateTimeOffset.UtcNow;
        _store.Save(state);
        return new AccessCodeResponse(true, null, reply.Value.ExpiresAt);
    }

    public void SignOut()
    {
        var state = _store.Load();
        state.RefreshToken = null;
        state.AccountEmail = null;
        state.Lease = null;
        _store.Save(state);
    }

    public async Task<PrintAuthorizationResult> AuthorizePrintAsync(
        PrintEventAuthorizationRequest request,
        CancellationToken cancellationToken)
    {
        var state = _store.Load();
        var reply = await PostAsync<SignedPrintInstruction>("print-events/authorize",
            new { state.DeviceId, state.RefreshToken, request }, cancellationToken);
        if (!reply.Reached)
        {
            return new PrintAuthorizationResult(null, GetSnapshot().CanPrint,
                $"{reply.Error} This sale was checked against the licence on this device.");
        }
        if (reply.Value is null)
        {
            return new PrintAuthorizationResult(null, false, reply.Error);
        }
        return _verifier.TryVerify(reply.Value, state.DeviceId, out PrintInstruction? instruction)
            ? new PrintAuthorizationResult(instruction, false, null)
            : new PrintAuthorizationResult(null, false, "The print authorization could not be verified.");
    }

    public PrintInstruction? CreateOfflineInstruction(PrintEventAuthorizationRequest request, int buyerNumber, bool isNewBuyer)
    {
        var snapshot = GetSnapshot();
        if (!snapshot.CanPrint)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        return new PrintInstruction("", snapshot.DeviceId, request.ShowId, request.EventId, request.EventType,
            request.Buyer, buyerNumber, isNewBuyer, request.Item, request.FullItemName, request.LotNumber,
            request.Price, request.BidCount, request.ListingId,
            request.EndedAt == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(request.EndedAt),
            "offline", Guid.NewGuid().ToString("N"), now, now.AddMinutes(5));
    }

    /// <summary>Stores a sign-in; the lease only once it is verified for this device.</summary>
    private bool StoreSignIn(DeviceTokenResponse token)
    {
        var state = _store.Load();
        var verified = _verifier.TryVerify(token.Lease, state.DeviceId, out LicenseLease? _);
        state.RefreshToken = token.RefreshToken;
        state.AccountEmail = token.AccountEmail;
        state.Lease = verified ? token.Lease : null;
        state.LastCheckedAt = DateTimeOffset.UtcNow;
        _store.Save(state);
        return verified;
    }

    private async Task<ServiceReply<T>> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiBaseUrl))
        {
            return new ServiceReply<T>(default, false, "StreamTag account services are not configured.");
        }

        try
        {
            using var client = _httpClients.CreateClient("StreamTagLicensing");
            using var response = await client.PostAsJsonAsync(path, body, Json, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return new ServiceReply<T>(await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken), true,
                    "The account service sent an empty answer.");
            }

            string? error = null;
            try
            {
                var answer = await response.Content.ReadFromJsonAsync<JsonElement>(Json, cancellationToken);
                if (answer.ValueKind == JsonValueKind.Object
                    && answer.TryGetProperty("error", out var text)
                    && text.ValueKind == JsonValueKind.String)
                {
                    error = text.GetString();
                }
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
            }
            return new ServiceReply<T>(default, true,
                error ?? $"The account service refused the request ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("The account service could not be reached: {Message}", exception.Message);
            return new ServiceReply<T>(default, false, "The StreamTag account service could not be reached.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return new ServiceReply<T>(default, true, "The account service sent an answer that could not be read.");
        }
    }

    private sealed record ServiceReply<T>(T? Value, bool Reached, string? Error);

    private sealed record RedeemReply(DateTimeOffset? ExpiresAt, SignedLicenseLease? Lease);
}
