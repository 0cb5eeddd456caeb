/*
 * Round-trips settings through SettingsRepository. A fresh folder yields defaults. Then the
 * language, contact address, ZeroSSL credentials, a per-provider account key and one domain's
 * settings are saved. A second repository on the same paths must read them all back. Secrets are
 * set and read only through repository methods, not through settings properties.
 */
using IisCertManager.Core.Models;
using IisCertManager.Core.Services;

namespace IisCertManager.Tests;

public class SettingsRepositoryTests
{
    [Fact]
    public async Task SavedSettingsSecretsAndDomainSettingsLoadBack()
    {
        AppPaths paths = new(Path.Combine(StandIn.TempFolder(), "app"));
        SettingsRepository repository = new(paths);
        AppSettings settings = await repository.LoadAsync();
        // Defaults for a folder with no saved settings are Polish and an empty contact address.
        Assert.Equal("pl", settings.Language);
        Assert.Empty(settings.ContactEmail);

        settings.Language = "en";
        settings.ContactEmail = "admin@example.test";
        repository.SetZeroSslApiKey(settings, "api-key");
        repository.SetZeroSslEab(settings, "kid-1", "hmac-key");
        // The account key is kept per provider, so the Let's Encrypt key read later stays empty.
        repository.SetAccountKeyPem(settings, CertificateProvider.ZeroSsl, "zerossl-pem");
        // The returned object is edited in place, and these edits must happen before SaveAsync to
        // be stored.
        DomainSettings domain = repository.GetDomainSettings(settings, "example.test");
        domain.Provider = CertificateProvider.ZeroSsl;
        domain.AutoRenew = true;
        domain.LastError = "failed";
        await repository.SaveAsync(settings);

        // A new repository instance shows the data came from disk rather than from state held by
        // the first one.
        AppSettings loaded = await new SettingsRepository(paths).LoadAsync();
        Assert.Equal("en", loaded.Language);
        Assert.Equal("admin@example.test", loaded.ContactEmail);
        // The first repository's getters are used on the loaded settings, so they work on any
        // AppSettings instance.
        Assert.Equal("api-key", repository.GetZeroSslApiKey(loaded));
        Assert.Equal("kid-1", repository.GetZeroSslEabKeyId(loaded));
        Assert.Equal("hmac-key", repository.GetZeroSslEabHmacKey(loaded));
        Assert.Equal("zerossl-pem", repository.GetAccountKeyPem(loaded, CertificateProvider.ZeroSsl));
        Assert.Empty(repository.GetAccountKeyPem(loaded, CertificateProvider.LetsEncrypt));
        DomainSettings loadedDomain = repository.GetDomainSettings(loaded, "example.test");
        Assert.Equal(CertificateProvider.ZeroSsl, loadedDomain.Provider);
        Assert.True(loadedDomain.AutoRenew);
        Assert.Equal("failed", loadedDomain.LastError);
    }
}
