using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IisCertManager.Core.Services;

// The IIS and certificate store stand-ins read IIS_STUB_ROOT, which each test points at a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IisCertManager.Tests;

/// <summary>
/// Helpers that build a throwaway IIS configuration and import test certificates.
/// </summary>
internal static class StandIn
{
    // The sample site that stubs/start-hosts.sh serves on iiscm.test and www.iiscm.test.
    public static readonly string SampleSite = Path.Combine(Environment.GetEnvironmentVariable("IIS_STUB_ROOT") ?? "/var/lib/iis-stub", "sites", "sample");

    // Makes SampleSite read IIS_STUB_ROOT on the first call into StandIn, before NewRoot changes it.
    static StandIn()
    {
    }

    // Bindings are written "protocol bindingInformation", e.g. "http *:80:example.test".
    public static string Site(long id, string physicalPath, params string[] bindings)
    {
        // Only the first two space-separated parts are used, so bindingInformation cannot itself
        // contain a space.
        string xml = string.Concat(bindings.Select(binding => binding.Split(' ')).Select(parts =>
            $"""<binding protocol="{parts[0]}" bindingInformation="{parts[1]}" />"""));
        // Site names are always "Site {id}", with one root application pointing at physicalPath.
        return $"""<site name="Site {id}" id="{id}"><application path="/"><virtualDirectory path="/" physicalPath="{physicalPath}" /></application><bindings>{xml}</bindings></site>""";
    }

    public static SettingsRepository NewRoot(params string[] sites)
    {
        string root = Directory.CreateTempSubdirectory("iiscm-").FullName;
        File.WriteAllText(Path.Combine(root, "applicationHost.config"),
            $"<configuration><system.applicationHost><sites>{string.Concat(sites)}</sites></system.applicationHost></configuration>");
        // This is process-wide: every later stub call uses this root until the next NewRoot.
        Environment.SetEnvironmentVariable("IIS_STUB_ROOT", root);
        // Settings live under the new root, so each test starts with none.
        return new SettingsRepository(new AppPaths(Path.Combine(root, "app")));
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("iiscm-site-").FullName;

    public static X509Certificate2 ImportCertificate(string host, int daysLeft)
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new($"CN={host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(daysLeft).AddHours(1));
        // The password only has to match between export and import. The returned certificate is
        // the imported one, not the disposed local copy.
        return new CertificateStoreService().ImportPfx(certificate.Export(X509ContentType.Pfx, "test"), "test");
    }
}
