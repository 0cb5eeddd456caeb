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
            List<Binding> bindings = site.Bindings
                .Where(binding => (binding.Protocol is "http" or "https") && !string.IsNullOrWhiteSpace(binding.Host))
                .ToList();
            string physicalPath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);

            foreach (string host in bindings.Select(binding => NormalizeHost(binding.Host)).Distinct().Order(StringComparer.Ordinal))
            {
                Binding? httpBinding = bindings.FirstOrDefault(binding =>
                    binding.Protocol == "http" && NormalizeHost(binding.Host) == host && binding.BindingInformation.Split(':')[1] == "80");
                byte[]? hash = bindings.FirstOrDefault(binding =>
                    binding.Protocol == "https" && NormalizeHost(binding.Host) == host && binding.CertificateHash is { Length: > 0 })?.CertificateHash;
                X509Certificate2? certificate = hash is null ? null : _certificateStore.FindByThumbprint(CertificateStoreService.ToThumbprint(hash));

                domains.Add(new IisDomainEndpoint
                {
                    Key = host,
                    SiteId = site.Id,
                    SiteName = site.Name,
                    HostName = host,
                    PhysicalPath = physicalPath,
                    HttpBindingInformation = httpBinding?.BindingInformation ?? string.Empty,
                    Thumbprint = certificate?.Thumbprint,
                    Subject = certificate?.Subject,
                    NotAfter = certificate?.NotAfter,
                    DomainSettings = settingsRepository.GetDomainSettings(settings, host)
                });
            }
        }

        return domains;
    }

    public async Task<IisDomainEndpoint?> FindDomainAsync(string key, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<IisDomainEndpoint> domains = await GetDomainsAsync(cancellationToken);
        return domains.FirstOrDefault(domain => domain.Key == NormalizeHost(key));
    }

    public static string NormalizeHost(string host)
    {
        return host.Trim().TrimEnd('.').ToLowerInvariant();
    }
}
