/*
 * Stand-in (a) for Windows DPAPI, compiled into the net10.0 build only. It hands on to ASP.NET Core
 * Data Protection with keys kept in the current user's local application data folder, so what one
 * user protects only that user's keys can unprotect. A value that does not unprotect throws
 * CryptographicException, as DPAPI does.
 */
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provider = new(() =>
        DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamTag",
            "keys"))));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        CreateProtector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        CreateProtector(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector CreateProtector(byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.Value.CreateProtector(
            "ProtectedData", scope.ToString(), Convert.ToBase64String(optionalEntropy ?? []));
}
