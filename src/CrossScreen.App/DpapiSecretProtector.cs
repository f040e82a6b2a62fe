/*
 * Encrypts and decrypts identity secrets with Windows DPAPI in current-user scope, so only the
 * same Windows user account can unprotect the stored bytes.
 */
using System.Security.Cryptography;
using CrossScreen.Transport.Identity;

namespace CrossScreen.App;

/// <summary>DPAPI-backed implementation of the identity long-term secret protector.</summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedData) => ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
}
