/*
 * Lists each host name bound on the local IIS sites and pairs it with its HTTPS certificate and
 * stored settings. GetDomainsAsync loads the settings once and reads IIS through ServerManager. It
 * then walks the sites in name order and merges each site's http and https bindings per normalized
 * host. FindDomainAsync reruns the whole discovery and matches on a normalized key. Defaults added
 * to the settings for new hosts are not saved here.
 */
using System.Security.Cryptography.X509Certificates;
using IisCertManager.Core.Models;
using Microsoft.Web.Administration;

namespace IisCertManager.Core.Services;

public sealed class IisDiscoveryService(SettingsRepository settingsRepository, CertificateStoreService? certificateStore = null)
{
    private readonly CertificateStoreService _certificateStore = certificateStore ?? new CertificateStoreService();

    public async Task<IReadOnlyList<IisDomainEndpoint>> GetDomainsAsync(CancellationToken cancellationToken = default)
    {
        AppSettings settings = await settingsRepository.LoadAsync(cancellationToken);
        using ServerManager serverManager = new();
        List<IisDomainEndpoint> domains = [];

        foreach (Site site in serverManager.Sites.OrderBy(site => site.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Bindings with an empty host (catch-all) are skipped. Hosts differing only in case,
            // spaces or trailing dots, such as "Example.com." and "example.com", merge into one
            // entry.
            IEnumerable<IGrouping<string, Binding>> hosts = site.Bindings
                .Where(binding => (binding.Protocol is "http" or "https") && !string.IsNullOrWhiteSpace(binding.Host))
                .GroupBy(binding => NormalizeHost(binding.Host))
                .OrderBy(host => host.Key, StringComparer.Ordinal);
            // Takes the physical path of the root application's root virtual directory, with
            // variables such as %SystemDrive% expanded.
            string physicalPath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);

            foreach (IGrouping<string, Binding> host in hosts)
            {
                // BindingInformation is "ip:port:host", so element 1 is the port. "*:80:a.test"
                // matches; "*:8080:a.test" does not.
                Binding? httpBinding = host.FirstOrDefault(binding =>
                    binding.Protocol == "http" && binding.BindingInformation.Split(':')[1] == "80");
                // The first https binding that carries a certificate hash is used; hashes on
                // further https bindings of the same host are not read.
                byte[]? hash = host.FirstOrDefault(binding =>
                    binding.Protocol == "https" && binding.CertificateHash is { Length: > 0 })?.CertificateHash;
                // A hash whose certificate is no longer in the store gives null, so the endpoint
                // reads as having no certificate.
                X509Certificate2? certificate = hash is null ? null : _certificateStore.FindByThumbprint(CertificateStoreService.ToThumbprint(hash));

                domains.Add(new IisDomainEndpoint
                {
                    Key = host.Key,
                    SiteId = site.Id,
                    SiteName = site.Name,
                    HostName = host.Key,
                    PhysicalPath = physicalPath,
                    HttpBindingInformation = httpBinding?.BindingInformation ?? string.Empty,
                    Thumbprint = certificate?.Thumbprint,
                    Subject = certificate?.Subject,
                    NotAfter = certificate?.NotAfter,
                    DomainSettings = settingsRepository.GetDomainSettings(settings, host.Key)
                });
            }
        }

        return domains;
    }

    public async Task<IisDomainEndpoint?> FindDomainAsync(string key, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<IisDomainEndpoint> domains = await GetDomainsAsync(cancellationToken);
        // The lookup key is normalized the same way, so " Example.COM. " finds "example.com".
        return domains.FirstOrDefault(domain => domain.Key == NormalizeHost(key));
    }

    public static string NormalizeHost(string host)
    {
        return host.Trim().TrimEnd('.').ToLowerInvariant();
    }
}
