/*
 * Checks ECDSA SHA-256 signatures over Base64Url payloads with the configured PEM public key, and
 * only then deserializes the JSON into a lease, print instruction or update manifest. Leases and
 * print instructions must also name the expected device, and print instructions must fall inside
 * their time window. Bad encodings, keys or JSON make the methods return false instead of
 * throwing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace WhatnotWatcher.Licensing;

public sealed class LicenseVerifier
{
    private readonly LicenseOptions _options;

    public LicenseVerifier(IOptions<LicenseOptions> options)
    {
        _options = options.Value;
    }

    public bool TryVerify(SignedLicenseLease signedLease, string expectedDeviceId, out LicenseLease? lease)
    {
        lease = null;

        // With no public key configured, every lease is rejected.
        if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return false;
        }

        try
        {
            var payload = Base64Url.Decode(signedLease.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_options.PublicKeyPem);

            var valid = ecdsa.VerifyData(payload, Base64Url.Decode(signedLease.Signature), HashAlgorithmName.SHA256);
            if (!valid)
            {
                return false;
            }

            // The JSON is parsed only after the signature over these exact decoded bytes has been
            // accepted.
            lease = JsonSerializer.Deserialize<LicenseLease>(payload);
            // A correctly signed lease issued for another device still fails.
            return lease is not null && lease.DeviceId == expectedDeviceId;
        }
        catch (Exception exception) when (
            exception is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }

    public bool TryVerify(SignedPrintInstruction signed, string expectedDeviceId, out PrintInstruction? instruction)
    {
        instruction = null;

        if (!TryVerifyPayload(signed.Payload, signed.Signature, out var payloadBytes))
        {
            return false;
        }

        try
        {
            // The out value stays set even when the checks below fail and false is returned.
            instruction = JsonSerializer.Deserialize<PrintInstruction>(payloadBytes);
            var now = DateTimeOffset.UtcNow;

            // IssuedAt may run up to one minute ahead of this clock: at 12:00:00, an instruction
            // issued at 12:00:50 passes but one issued at 12:01:30 fails, as does any past its
            // ExpiresAt.
            return instruction is not null &&
                instruction.DeviceId == expectedDeviceId &&
                instruction.IssuedAt <= now.AddMinutes(1) &&
                instruction.ExpiresAt >= now;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public bool TryVerify(SignedUpdateManifest signed, out UpdateManifest? manifest)
    {
        manifest = null;

        if (!TryVerifyPayload(signed.Payload, signed.Signature, out var payloadBytes))
        {
            return false;
        }

        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(payloadBytes);
            // Manifests have no device or time check, so a valid signature and non-null JSON are
            // enough.
            return manifest is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Used by the print instruction and manifest overloads; on true, payloadBytes holds the
    /// verified decoded payload.
    /// </summary>
    private bool TryVerifyPayload(string payload, string signature, out byte[] payloadBytes)
    {
        payloadBytes = Array.Empty<byte>();

        if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return false;
        }

        try
        {
            payloadBytes = Base64Url.Decode(payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_options.PublicKeyPem);
            return ecdsa.VerifyData(payloadBytes, Base64Url.Decode(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            // Cleared again because the payload may already be decoded when decoding the signature
            // or importing the key fails.
            payloadBytes = Array.Empty<byte>();
            return false;
        }
    }
}

public enum LicenseState
{
    Unlicensed,
    Trial,
    Active,
    Grace,
    Expired,
}
