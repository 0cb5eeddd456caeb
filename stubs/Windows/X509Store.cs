// Stand-in for the Windows machine certificate store: .NET on Linux refuses LocalMachine\My and writes to LocalMachine\CA.
// Compiled into IisCertManager.Core only when not building on Windows, where it shadows the framework's X509Store.
// Each store is a folder of certificate files (with their private keys in My) beside the IIS stand-in's
// applicationHost.config, in the folder named by IIS_STUB_ROOT (default /var/lib/iis-stub).
namespace System.Security.Cryptography.X509Certificates;

public sealed class X509Store(StoreName storeName, StoreLocation storeLocation) : IDisposable
{
    private readonly string _directory = Path.Combine(
        Environment.GetEnvironmentVariable("IIS_STUB_ROOT") ?? "/var/lib/iis-stub",
        storeLocation.ToString(),
        storeName.ToString());

    public X509Certificate2Collection Certificates
    {
        get
        {
            X509Certificate2Collection certificates = [];
            if (Directory.Exists(_directory))
            {
                foreach (string file in Directory.GetFiles(_directory))
                {
                    certificates.Add(file.EndsWith(".pfx", StringComparison.Ordinal)
                        ? X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable)
                        : X509CertificateLoader.LoadCertificateFromFile(file));
                }
            }

            return certificates;
        }
    }

    public void Open(OpenFlags flags)
    {
        if (flags.HasFlag(OpenFlags.ReadWrite))
        {
            Directory.CreateDirectory(_directory);
        }
    }

    public void Add(X509Certificate2 certificate)
    {
        string file = Path.Combine(_directory, certificate.Thumbprint);
        if (certificate.HasPrivateKey)
        {
            File.WriteAllBytes(file + ".pfx", certificate.Export(X509ContentType.Pkcs12));
        }
        else
        {
            File.WriteAllBytes(file + ".cer", certificate.Export(X509ContentType.Cert));
        }
    }

    public void Dispose()
    {
    }
}
