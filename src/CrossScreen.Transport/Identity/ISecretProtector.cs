namespace CrossScreen.Transport.Identity;

/// <summary>
/// Protects/unprotects local at-rest secret material.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Output of Protect must be accepted back by Unprotect.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}
