/*
 * The licence jobs through the real program: the trial of a new user and the account calls that
 * cannot run without a service, the refusing account-service stand-in, and an ended trial (the
 * sale on the offline licence is in PrintingTests). Then what LicenseVerifier refuses, signed with
 * a key made here.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using WhatnotWatcher.Licensing;
using static System.Buffers.Text.Base64Url;

namespace WhatnotWatcher.Tests;

/// <summary>
/// Most tests drive a started program over HTTP and read its JSON answers. The last test checks
/// LicenseVerifier directly with a P-256 key made inside it. Sign is shared with UpdateTests.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// Has the same shape that PrintingTests.SellAsync builds: two nulls, the channel
    /// "commerce:show1", the event name, and a payload with a SOLD product whose highest bid is 500
    /// cents.
    /// </summary>
    private static readonly JsonElement SaleFrame = JsonDocument.Parse("""
        [null, null, "commerce:show1", "auction_ended", {"product": {"id":"p1","status":"SOLD","name":"Card #12",
         "purchaserUser":{"username":"alice"},"highestBid":{"priceCents":500}}}]
        """).RootElement;

    [Fact]
    public async Task NewUserIsOnTheTrialAndAccountCallsSayWhatIsMissing()
    {
        // A fresh data folder means no stored licence, so the program starts a trial.
        await using var companion = await CompanionProcess.StartAsync();
        await companion.PairAsync();
        var status = await companion.Client.GetFromJsonAsync<JsonElement>("/license/status");
        Assert.Equal("Trial", status.GetProperty("state").GetString());
        Assert.Equal(14, status.GetProperty("trialDaysRemaining").GetInt32());

        // Pins each account route's status code when called on a fresh trial: activate 503,
        // checkout and portal 400, referrals 401.
        foreach (var (path, code) in new[] { ("activate", 503), ("checkout", 400), ("portal", 400), ("referrals", 401) })
        {
            Assert.Equal(code, (int)(await companion.Client.PostAsync("/license/" + path, null)).StatusCode);
        }
        var redeem = await companion.Client.PostAsJsonAsync("/license/redeem", new { code = "GIFT-1" });
        Assert.Equal(HttpStatusCode.BadRequest, redeem.StatusCode);
        // Signing out answers with the state, which stays Trial.
        var signOut = await companion.Client.PostAsync("/license/signout", null);
        Assert.Equal("Trial", (await signOut.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
    }

    [Fact]
    public async Task RefusingAccountServiceStopsRedeemAndSales()
    {
        // Runs the refusing Python account service on its own free port.
        var port = CompanionProcess.FreePort();
        var stub = Path.Combine(CompanionProcess.RepositoryRoot, "stubs", "account-service", "refusing_account_service.py");
        using var standIn = Process.Start(new ProcessStartInfo("python3", [stub, port.ToString()])
        {
            RedirectStandardOutput = true
        })!;
        try
        {
            // Reading the script's first output line waits for it to start before the program is
            // pointed at it.
            await standIn.StandardOutput.ReadLineAsync();
            await using var companion = await CompanionProcess.StartAsync(null, $"--Licensing:ApiBaseUrl=http://127.0.0.1:{port}/");
            await companion.PairAsync();

            var refresh = await companion.Client.PostAsync("/license/refresh", null);
            // A refresh reports refreshed false instead of failing the request.
            Assert.False((await refresh.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("refreshed").GetBoolean());
            var redeem = await companion.Client.PostAsJsonAsync("/license/redeem", new { code = "GIFT-1" });
            Assert.Equal(HttpStatusCode.BadRequest, redeem.StatusCode);
            Assert.Contains("refuses every request",
                (await redeem.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
            var sale = await companion.Client.PostAsJsonAsync("/auction", SaleFrame);
            // The sale is refused with 402 and licenseRequired true.
            Assert.Equal(HttpStatusCode.PaymentRequired, sale.StatusCode);
            Assert.True((await sale.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("licenseRequired").GetBoolean());
        }
        finally
        {
            // Runs even when an assertion above fails, so the script never outlives the test.
            standIn.Kill();
        }
    }

    [Fact]
    public async Task EndedTrialStopsSalesAndTestPrints()
    {
        string dataFolder, file;
        // The first run leaves license.json in its state folder. Its data folder and that path are
        // kept after disposal for the second run.
        await using (var first = await CompanionProcess.StartAsync())
        {
            await first.PairAsync();
            await first.Client.GetAsync("/license/status");
            dataFolder = first.DataFolder;
            file = Path.Combine(first.StateFolder, "license.json");
        }
        var state = JsonNode.Parse(File.ReadAllText(file))!;
        // Moves the trial start back 15 days, one past the 14 that a new trial reports. The "O"
        // format round-trips the offset.
        state["trialStartedAt"] = DateTimeOffset.UtcNow.AddDays(-15).ToString("O");
        File.WriteAllText(file, state.ToJsonString());

        // Reusing the folder makes the program load the edited licence state.
        await using var companion = await CompanionProcess.StartAsync(dataFolder);
        await companion.PairAsync();
        Assert.Equal(HttpStatusCode.PaymentRequired, (await companion.Client.PostAsJsonAsync("/auction", SaleFrame)).StatusCode);
        // An ended trial refuses both a sale and a test print with 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await companion.Client.PostAsync("/print-test", null)).StatusCode);
    }

    [Fact]
    public void VerifierRefusesAnotherDeviceAnExpiredInstructionAndAChangedPayload()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The verifier gets the key's public half as SubjectPublicKeyInfo PEM.
        var verifier = new LicenseVerifier(Options.Create(new LicenseOptions { PublicKeyPem = key.ExportSubjectPublicKeyInfoPem() }));
        var now = DateTimeOffset.UtcNow;
        // Bound to device-1 and valid for five minutes from now.
        var instruction = new PrintInstruction("account", "device-1", "show1", "p1", "auction", "alice", 1, true,
            "Card", "Card #12", "#12", 5m, 1, "", now, "v1", "nonce", now, now.AddMinutes(5));
        var (payload, signature) = Sign(key, instruction);
        var signed = new SignedPrintInstruction(payload, signature);

        // A correct signature checked for another device is refused.
        Assert.False(verifier.TryVerify(signed, "device-2", out PrintInstruction? _));
        // Re-signed with the same key, so the past expiry alone causes the refusal.
        var (expired, expiredSignature) = Sign(key, instruction with { ExpiresAt = now.AddMinutes(-1) });
        Assert.False(verifier.TryVerify(new SignedPrintInstruction(expired, expiredSignature), "device-1", out PrintInstruction? _));
        // Pairs a payload with price 0 with the original signature, so the signature no longer
        // matches the bytes.
        var changed = signed with { Payload = Sign(key, instruction with { Price = 0m }).Payload };
        Assert.False(verifier.TryVerify(changed, "device-1", out PrintInstruction? _));
        // A verifier with no public key refuses even the untouched instruction.
        Assert.False(new LicenseVerifier(Options.Create(new LicenseOptions())).TryVerify(signed, "device-1", out PrintInstruction? _));
    }

    /// <summary>Signs a payload as the account and update services do; UpdateTests signs with it too.</summary>
    internal static (string Payload, string Signature) Sign<T>(ECDsa key, T value)
    {
        // The payload is the value's UTF-8 JSON. The payload and its ECDSA SHA-256 signature, in
        // .NET's default fixed-size r||s form, are each encoded as base64url.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        return (EncodeToString(payload), EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256)));
    }
}
