/*
 * Keeps a per-user secret token and gives it out once in exchange for a six-digit pairing code.
 * The token is stored in the local application data folder, encrypted with Windows DPAPI for the
 * current user. CreatePairingCode issues a code that lasts five minutes. Exchange checks and
 * consumes that code, then returns the token. After that, each request is authorized by comparing
 * one header against the token. Pairing state is guarded by one lock, so a code must be created
 * before Exchange can succeed, each code works once, and five failed tries end it.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace WhatnotWatcher.Services;

public sealed record BridgePairRequest(string Code);

public sealed class BridgeAuthService
{
    public const string HeaderName = "X-StreamTag-Bridge";
    private readonly string _token;
    private readonly object _gate = new();
    private string? _pairingCode;
    private DateTimeOffset _pairingExpiresAt;
    private int _pairingFailures;

    public BridgeAuthService()
    {
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamTag");
        Directory.CreateDirectory(dataDirectory);
        var tokenFile = Path.Combine(dataDirectory, "bridge.dat");
        if (File.Exists(tokenFile))
        {
            try
            {
                _token = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(tokenFile), null, DataProtectionScope.CurrentUser));
                // A decrypted value shorter than 32 characters is discarded, and a new token is
                // generated and saved over it.
                if (_token.Length >= 32) return;
            }
            catch (CryptographicException) { }
        }
        // 32 random bytes become a 64-character uppercase hex token.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllBytes(
            tokenFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(_token), null, DataProtectionScope.CurrentUser));
    }

    public string CreatePairingCode()
    {
        lock (_gate)
        {
            // The upper bound is exclusive, so the code always has six digits, from 100000 to
            // 999999.
            _pairingCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            _pairingExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
            _pairingFailures = 0;
            return _pairingCode;
        }
    }

    public string? Exchange(string? code)
    {
        lock (_gate)
        {
            var actual = (code ?? "").Trim();
            // A missing code, a wrong length, an expired code or a content mismatch all return
            // null; the fifth failed try clears the current code, so it can't be guessed.
            if (_pairingCode is null
                || actual.Length != _pairingCode.Length
                || DateTimeOffset.UtcNow > _pairingExpiresAt
                || !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(_pairingCode), Encoding.UTF8.GetBytes(actual)))
            {
                if (++_pairingFailures >= 5) _pairingCode = null;
                return null;
            }
            // Clearing the code makes it single-use, so a repeated exchange returns null until a
            // new code is created.
            _pairingCode = null;
            return _token;
        }
    }

    public bool IsAuthorized(HttpRequest request)
    {
        // A missing header becomes an empty string, which fails the length check because the token
        // has at least 32 characters.
        var actual = request.Headers[HeaderName].FirstOrDefault() ?? "";
        return actual.Length == _token.Length && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(actual), Encoding.UTF8.GetBytes(_token));
    }
}
