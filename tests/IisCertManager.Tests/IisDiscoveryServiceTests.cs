/*
 * Reads host names from the site bindings in a generated applicationHost.config. Two sites are
 * written, and a certificate is bound to the first one. Discovery must return one endpoint per
 * host, with site 1's host first even though site 2 is written first. The lookup by name is also
 * checked to ignore spaces, case and a trailing dot.
 */
using IisCertManager.Core.Models;
using IisCertManager.Core.Services;

namespace IisCertManager.Tests;

public class IisDiscoveryServiceTests
{
    [Fact]
    public async Task ListsEachBoundHostWithItsSiteBindingAndCertificate()
    {
        string shopFolder = StandIn.TempFolder();
        SettingsRepository repository = StandIn.NewRoot(
            StandIn.Site(2, shopFolder, "http *:80:Shop.Example.Test.", "http *:8080:", "net.tcp 808:*"),
            StandIn.Site(1, "%TEMP_SITE%", "https *:443:secure.example.test"));
        // Site 1's physical path is written as %TEMP_SITE%, and the endpoint is expected to report
        // this value, so the path goes through environment-variable expansion.
        Environment.SetEnvironmentVariable("TEMP_SITE", "/srv/secure");
        var certificate = StandIn.ImportCertificate("secure.example.test", 60);
        using (var serverManager = new Microsoft.Web.Administration.ServerManager())
        {
            // Setting the hash on the https binding lets discovery find the certificate and report
            // its thumbprint and expiry.
            serverManager.Sites.Single(site => site.Id == 1).Bindings.Single().CertificateHash = certificate.GetCertHash();
            serverManager.CommitChanges();
        }

        IReadOnlyList<IisDomainEndpoint> domains = await new IisDiscoveryService(repository).GetDomainsAsync();

        Assert.Collection(domains,
            secure =>
            {
                Assert.Equal(("secure.example.test", 1L, "Site 1", "/srv/secure", ""), (secure.Key, secure.SiteId, secure.SiteName, secure.PhysicalPath, secure.HttpBindingInformation));
                Assert.Equal(certificate.Thumbprint, secure.Thumbprint);
                Assert.Equal(certificate.NotAfter, secure.NotAfter);
            },
            shop =>
            {
                // The key is lower-cased without the trailing dot, while the binding information
                // keeps its original form.
                Assert.Equal(("shop.example.test", 2L, "Site 2", shopFolder, "*:80:Shop.Example.Test."), (shop.Key, shop.SiteId, shop.SiteName, shop.PhysicalPath, shop.HttpBindingInformation));
                Assert.Null(shop.NotAfter);
            });
        Assert.Equal("shop.example.test", (await new IisDiscoveryService(repository).FindDomainAsync(" SHOP.example.test. "))?.HostName);
    }
}
