using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace ZalveRex.Api.Tills;

/// <summary>
/// This server's identity on the till channel: a self-signed certificate (ECDSA P-256,
/// digitalSignature key usage, serverAuth EKU), kept as a PFX with no password.
/// </summary>
public static class TillCertificate
{
    private const string FileName = "tills-certificate.pfx";

    /// <summary>
    /// If the stored file can't be read, a new certificate is made. Its fingerprint changes, so
    /// every till has to pair again.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(ILogger logger = null)
    {
        var file = FilePath();

        if (File.Exists(file))
        {
            try
            {
                return X509CertificateLoader.LoadPkcs12FromFile(file, null, KeyStorage);
            }
            catch (CryptographicException ex)
            {
                logger?.LogWarning(ex, "The tills certificate {Path} can't be read; making a new one. Tills must pair again.", file);
            }
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ZalveRex " + Environment.MachineName,
            key, HashAlgorithmName.SHA256);
        // Marks the certificate as a non-CA end certificate (critical), so it can't sign other
        // certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));

        // Valid from one day back so a slightly slow clock doesn't reject it as not yet valid, and
        // for 20 years so tills stay paired for a long time.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));

        var pfx = created.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, pfx);
        // Runs after the write, so the file sits briefly with the folder's inherited access.
        LockDown(file, logger);

        logger?.LogInformation("Made the tills certificate {Path}", file);

        // Serve it back the same way a reload would, so the two handshakes agree.
        return X509CertificateLoader.LoadPkcs12(pfx, null, KeyStorage);
    }

    /// <summary>
    /// Where the key lives: the user key store on Windows, a throwaway key elsewhere.
    /// </summary>
    private static X509KeyStorageFlags KeyStorage => OperatingSystem.IsWindows()
        ? X509KeyStorageFlags.UserKeySet
        : X509KeyStorageFlags.EphemeralKeySet;

    /// <summary>The cert holds the branch's private key - restrict it to SYSTEM (the service) and Administrators.</summary>
    private static void LockDown(string path, ILogger logger)
    {
        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Only files under the Windows shared data folder get their rights narrowed. A per-user
        // copy keeps what it inherits.
        if (!OperatingSystem.IsWindows() || !path.StartsWith(commonData, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var icacls = new ProcessStartInfo
            {
                FileName = "icacls.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            icacls.ArgumentList.Add(path);
            // Drops inherited rights and replaces the grants, leaving full access for the two
            // well-known SIDs only.
            icacls.ArgumentList.Add("/inheritance:r");
            icacls.ArgumentList.Add("/grant:r");
            icacls.ArgumentList.Add("*S-1-5-18:(F)");
            icacls.ArgumentList.Add("*S-1-5-32-544:(F)");
            using var process = Process.Start(icacls);
            // Waits up to 10 seconds. A timeout or a non-zero exit is not checked, and an
            // exception is only logged, so startup goes on either way.
            process?.WaitForExit(10_000);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not restrict access to {Path}", path);
        }
    }

    /// <summary>The SHA-256 of the certificate's bytes - how a till checks it's on the right branch.</summary>
    public static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.RawData));

    /// <summary>Where the certificate lives: the shared folder if this process can use it, else a
    /// personal one per user.</summary>
    private static string FilePath()
    {
        var shared = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Daltano");

        var sharedFile = Path.Combine(shared, FileName);

        // An existing shared file only needs to be readable. Without one, the shared folder must
        // be writable so the file can be made there.
        if (File.Exists(sharedFile) ? CanRead(sharedFile) : CanWrite(shared))
        {
            return sharedFile;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Daltano", FileName);
    }

    /// <summary>Whether this process can read an existing file.</summary>
    private static bool CanRead(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>Whether this process can create a file in the folder, proven by making the folder
    /// and writing and deleting a probe file.</summary>
    private static bool CanWrite(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A random name keeps two processes probing at once from touching the same file.
            var probe = Path.Combine(folder, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
