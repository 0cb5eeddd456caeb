/*
 * Looks up, installs and checks certificates in the local machine's Windows certificate stores.
 * ImportPfx loads a PKCS#12 blob with a persisted, exportable machine key and adds it to
 * LocalMachine\My. It then rereads the certificate through FindByThumbprint to confirm a private
 * key is reachable. ImportIssuerCertificates adds chain certificates to the intermediate authority
 * store, and ToThumbprint renders a hash as hex text that the lookups accept.
 */
using System.Security.Cryptography.X509Certificates;

namespace IisCertManager.Core.Services;

public sealed class CertificateStoreService
{
    public X509Certificate2? FindByThumbprint(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Spaces are stripped so a thumbprint copied with grouping spaces still matches. Passing
        // validOnly false returns expired or untrusted certificates too.
        X509Certificate2Collection matches = store.Certificates.Find(
            X509FindType.FindByThumbprint,
            thumbprint.Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase),
            validOnly: false);

        return matches.Count > 0 ? matches[0] : null;
    }

    public X509Certificate2 ImportPfx(byte[] pfxBytes, string password)
    {
        X509Certificate2 imported = X509CertificateLoader.LoadPkcs12(
            pfxBytes,
            password,
            X509KeyStorageFlags.MachineKeySet |
            X509KeyStorageFlags.Exportable |
            X509KeyStorageFlags.PersistKeySet);

        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(imported);

        // The store copy is reread so the private-key check reflects what Windows persisted. If
        // the lookup finds nothing, the in-memory object is checked instead.
        X509Certificate2 installed = FindByThumbprint(imported.Thumbprint) ?? imported;
        if (!installed.HasPrivateKey)
        {
            throw new InvalidOperationException(
                $"Certificate {imported.Thumbprint} was imported to LocalMachine\\My, but Windows does not report an accessible private key.");
        }

        return installed;
    }

    public void ImportIssuerCertificates(IEnumerable<byte[]> certificates)
    {
        using X509Store store = new(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        foreach (byte[] rawCertificate in certificates)
        {
            X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(rawCertificate);
            // Duplicates are detected by thumbprint, so running again with the same chain adds
            // nothing.
            bool exists = store.Certificates
                .Find(X509FindType.FindByThumbprint, certificate.Thumbprint, validOnly: false)
                .Count > 0;
            if (!exists)
            {
                store.Add(certificate);
            }
        }
    }

    public static string ToThumbprint(byte[] hash)
    {
        // Produces uppercase hex with no separators; for example, bytes 0x0A and 0xFF give "0AFF".
        return Convert.ToHexString(hash);
    }
}
