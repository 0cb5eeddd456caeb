using IisCertManager.Core.Models;
using IisCertManager.Core.Services;
using Microsoft.Web.Administration;

namespace IisCertManager.Tests;

// The requests that reach ACME need stubs/start-hosts.sh: pebble, and the sample site served on iiscm.test.
public class AcmeCertificateManagerTests
{
    /// <summary>
    /// The settings are saved before the manager reads them. configure runs after the contact email
    /// and directory are set, so it can override them, as the failing cases do with an empty email.
    /// The repository is returned so tests can reread settings from disk.
    /// </summary>
    private static async Task<(SettingsRepository, OperationResult)> RequestAsync(CertificateProvider provider, Action<SettingsRepository, AppSettings> configure, string host, params string[] sites)
    {
        SettingsRepository repository = StandIn.NewRoot(sites);
        await repository.UpdateAsync(settings =>
        {
            settings.ContactEmail = "admin@iiscm.test";
            settings.AcmeDirectoryUrl = "https://localhost:14000/dir";
            configure(repository, settings);
        });
        OperationResult result = await new AcmeCertificateManager(repository).RequestCertificateAsync(
            new CertificateRequestOptions { DomainKey = host, Provider = provider, AutoRenew = true });
        return (repository, result);
    }

    [Fact]
    public async Task IssuesAndInstallsCertificateForHostAndItsWwwName()
    {
        // Only an http binding on port 80 exists for iiscm.test. The manager is expected to add
        // https bindings for the host and its www name.
        var (repository, result) = await RequestAsync(CertificateProvider.LetsEncrypt, (_, _) => { }, "iiscm.test",
            StandIn.Site(1, StandIn.SampleSite, "http *:80:iiscm.test"));

        Assert.True(result.Success, result.Message + result.Details);
        using ServerManager serverManager = new();
        List<Binding> https = serverManager.Sites.Single().Bindings.Where(binding => binding.Protocol == "https").ToList();
        Assert.Equal(["iiscm.test", "www.iiscm.test"], https.Select(binding => binding.Host));
        // Each https binding must use SNI and the My store.
        Assert.All(https, binding => Assert.Equal((SslFlags.Sni, "My"), (binding.SslFlags, binding.CertificateStoreName)));
        string thumbprint = CertificateStoreService.ToThumbprint(https[0].CertificateHash!);
        // Both bindings must carry the same certificate.
        Assert.Equal(thumbprint, CertificateStoreService.ToThumbprint(https[1].CertificateHash!));
        // A certificate missing from the store gives null here, which fails the assertion like
        // false.
        Assert.True(new CertificateStoreService().FindByThumbprint(thumbprint)?.HasPrivateKey);
        // Success must be recorded in the settings file, which is reread from disk here.
        Assert.NotNull(repository.GetDomainSettings(await repository.LoadAsync(), "iiscm.test").LastSuccessUtc);
    }

    [Fact]
    public async Task ZeroSslRequestUsesTheEabCredentialsInSettings()
    {
        // A key id and HMAC key are stored beforehand, and no API key is set.
        var (_, result) = await RequestAsync(CertificateProvider.ZeroSsl,
            (repository, settings) => repository.SetZeroSslEab(settings, "iiscm-zerossl", "3kbs5Ye3h03A4Wy6INMFDWA3wuq0HoO3BIcrq7koLBY"),
            "iiscm.test", StandIn.Site(1, StandIn.SampleSite, "http *:80:iiscm.test"));

        Assert.True(result.Success, result.Message + result.Details);
    }

    /// <summary>
    /// Each row gives the contact email, site 1's binding, site 2's binding and the message
    /// expected from the failed pre-check. The rows cover no email, a host bound only over https,
    /// an IP address as host, and the www name bound on another site.
    /// </summary>
    [Theory]
    [InlineData("", "http *:80:a.example.test", "http *:80:other.example.test", "Set contact email in Settings before requesting a certificate.")]
    [InlineData("admin@iiscm.test", "https *:443:a.example.test", "http *:80:other.example.test", "HTTP-01 validation requires an IIS HTTP binding on port 80 for this host.")]
    [InlineData("admin@iiscm.test", "http *:80:198.51.100.2", "http *:80:other.example.test", "Domain DNS/IIS pre-check failed.")]
    [InlineData("admin@iiscm.test", "http *:80:a.example.test", "http *:80:www.a.example.test", "HTTP binding belongs to another IIS site.")]
    public async Task FailsBeforeAcmeAndKeepsTheError(string contactEmail, string binding, string otherSiteBinding, string expectedMessage)
    {
        // The host is the text after the last colon: "https *:443:a.example.test" gives
        // "a.example.test".
        string host = binding.Split(':')[^1];
        var (repository, result) = await RequestAsync(CertificateProvider.LetsEncrypt, (_, settings) => settings.ContactEmail = contactEmail, host,
            StandIn.Site(1, StandIn.TempFolder(), binding),
            StandIn.Site(2, StandIn.TempFolder(), otherSiteBinding));

        Assert.False(result.Success);
        Assert.Equal(expectedMessage, result.Message);
        // StartsWith allows the stored error to carry more text after the message.
        Assert.StartsWith(expectedMessage, repository.GetDomainSettings(await repository.LoadAsync(), host).LastError);
    }
}
