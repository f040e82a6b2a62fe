/*
 * Gives a device a lasting identity: a GUID device id plus a self-signed ECDSA P-256 certificate,
 * with the certificate's fingerprint exposed as bytes and hex. DeviceIdentityFactory builds each
 * certificate as an in-memory PKCS#12 blob, loads it, and zeroes the blob afterwards. LoadOrCreate
 * reuses a stored identity when the JSON metadata and the protector-encrypted PKCS#12 file both
 * exist and the certificate is still usable. Otherwise it makes a new id and certificate and
 * rewrites both files, certificate first. CreateEphemeral makes an identity that is never written
 * to disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CrossScreen.Transport.Identity;

public sealed class DeviceIdentity : IDisposable
{
    public DeviceIdentity(string deviceId, string deviceName, X509Certificate2 certificate)
    {
        DeviceId = deviceId;
        // A name longer than 64 characters keeps only its first 64; shorter names pass unchanged.
        DeviceName = deviceName.Length > 64 ? deviceName[..64] : deviceName;
        Certificate = certificate;
        // The fingerprint and its hex form are computed once here from the certificate's raw
        // bytes, so they stay fixed for this instance.
        Fingerprint = CrossScreen.Core.Protocol.PairingCrypto.CertificateFingerprint(certificate.RawData);
        FingerprintHex = CrossScreen.Core.Protocol.PairingCrypto.ToHex(Fingerprint);
    }

    public string DeviceId { get; }
    public string DeviceName { get; }
    public X509Certificate2 Certificate { get; }
    public byte[] Fingerprint { get; }
    public string FingerprintHex { get; }
    /// <summary>
    /// The identity owns the certificate, so disposing the identity disposes the certificate too.
    /// </summary>
    public void Dispose() => Certificate.Dispose();
}

public static class DeviceIdentityFactory
{
    private const string MetadataFile = "identity.json";
    private const string CertificateFile = "identity.pfx.protected";
    private static byte[] CreateSelfSignedPkcs12(string deviceId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN=CrossScreen Sender {deviceId}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var now = DateTimeOffset.UtcNow;
        // Backdating NotBefore by one day keeps the certificate valid for a peer whose clock runs
        // slightly behind; it expires ten years from now.
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        // The export has no password, so callers zero the returned bytes once they have loaded
        // them.
        return certificate.Export(X509ContentType.Pfx);
    }

    public static X509Certificate2 CreateSelfSignedCertificate(string deviceId)
    {
        var pkcs12 = CreateSelfSignedPkcs12(deviceId);
        try
        {
            return X509CertificateLoader.LoadPkcs12(pkcs12, password: null, X509KeyStorageFlags.UserKeySet);
        }
        finally
        {
            // Zeroing in finally wipes the key material even when loading throws.
            CryptographicOperations.ZeroMemory(pkcs12);
        }
    }

    public static DeviceIdentity CreateEphemeral(string deviceName)
    {
        var deviceId = Guid.NewGuid().ToString();
        return new DeviceIdentity(deviceId, deviceName, CreateSelfSignedCertificate(deviceId));
    }

    public static DeviceIdentity LoadOrCreate(string directory, string deviceName, ISecretProtector protector)
    {
        Directory.CreateDirectory(directory);
        var metadataPath = Path.Combine(directory, MetadataFile);
        var certificatePath = Path.Combine(directory, CertificateFile);
        if (File.Exists(metadataPath) && File.Exists(certificatePath))
        {
            // Malformed JSON makes Deserialize throw, so a corrupt metadata file fails the whole
            // call instead of causing regeneration. A JSON null or a non-GUID id falls through to
            // creating a new identity.
            var metadata = JsonSerializer.Deserialize<IdentityMetadata>(File.ReadAllText(metadataPath));
            if (metadata is not null && Guid.TryParse(metadata.DeviceId, out _))
            {
                // Exceptions from Unprotect or LoadPkcs12 also propagate to the caller.
                var decryptedPkcs12 = protector.Unprotect(File.ReadAllBytes(certificatePath));
                try
                {
                    var certificate = X509CertificateLoader.LoadPkcs12(
                        decryptedPkcs12,
                        password: null,
                        X509KeyStorageFlags.UserKeySet);
                    // A certificate with no private key, or one past NotAfter, is disposed and
                    // replaced by a new identity. The device name always comes from the caller and
                    // is never read from disk.
                    if (certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now)
                    {
                        return new DeviceIdentity(metadata.DeviceId, deviceName, certificate);
                    }
                    certificate.Dispose();
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(decryptedPkcs12);
                }
            }
        }

        var deviceId = Guid.NewGuid().ToString();
        var pkcs12 = CreateSelfSignedPkcs12(deviceId);
        X509Certificate2 newCertificate;
        try
        {
            // The encrypted certificate is written before the metadata. The same plaintext blob is
            // then loaded for use and zeroed afterwards.
            WriteAtomic(certificatePath, protector.Protect(pkcs12));
            newCertificate = X509CertificateLoader.LoadPkcs12(pkcs12, password: null, X509KeyStorageFlags.UserKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs12);
        }
        WriteAtomic(metadataPath, JsonSerializer.SerializeToUtf8Bytes(new IdentityMetadata(deviceId, DateTimeOffset.UtcNow)));
        return new DeviceIdentity(deviceId, deviceName, newCertificate);
    }

    /// <summary>
    /// Writes <paramref name="content"/> to a temp file and moves it over
    /// <paramref name="path"/> on the same volume with a plain overwrite move.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] content)
    {
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, content);
        File.Move(tempPath, path, overwrite: true);
    }

    private sealed record IdentityMetadata(string DeviceId, DateTimeOffset CreatedUtc);
}
