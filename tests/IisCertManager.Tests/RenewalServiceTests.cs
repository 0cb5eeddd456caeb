/*
 * Checks that renewal picks only domains that are due. Both hosts are set to auto-renew. The host
 * whose certificate is 60 days from expiry is skipped, and the host with no certificate is
 * attempted. The outcome is read from the result count and from LastAttemptUtc in the saved
 * settings.
 */
using IisCertManager.Core.Models;
using IisCertManager.Core.Services;

namespace IisCertManager.Tests;

public class RenewalServiceTests
{
    [Fact]
    public async Task RenewsOnlyAutoRenewDomainsWithoutCertificateOrExpiringSoon()
    {
        SettingsRepository repository = StandIn.NewRoot(
            StandIn.Site(1, StandIn.TempFolder(), "http *:80:missing.example.test"),
            StandIn.Site(2, StandIn.TempFolder(), "http *:80:good.example.test", "https *:443:good.example.test"));
        var certificate = StandIn.ImportCertificate("good.example.test", 60);
        using (var serverManager = new Microsoft.Web.Administration.ServerManager())
        {
            // Sites[1] is the second site, id 2, and its last binding is the https one, so the
            // good host gets the certificate.
            serverManager.Sites[1].Bindings.Last().CertificateHash = certificate.GetCertHash();
            serverManager.CommitChanges();
        }

        // The flags are changed inside UpdateAsync so they are stored before RenewalService reads
        // them through the same repository.
        await repository.UpdateAsync(settings =>
        {
            repository.GetDomainSettings(settings, "missing.example.test").AutoRenew = true;
            repository.GetDomainSettings(settings, "good.example.test").AutoRenew = true;
        });

        IReadOnlyList<OperationResult> results = await new RenewalService(repository).RenewDueCertificatesAsync(null, CancellationToken.None);

        Assert.Single(results);
        AppSettings saved = await repository.LoadAsync();
        // An attempt shows as a set LastAttemptUtc; the skipped domain keeps it null.
        Assert.NotNull(saved.Domains["missing.example.test"].LastAttemptUtc);
        Assert.Null(saved.Domains["good.example.test"].LastAttemptUtc);
    }
}
