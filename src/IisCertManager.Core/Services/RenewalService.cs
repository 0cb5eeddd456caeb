/*
 * Renews every certificate that is due. A domain is due when auto-renew is on and its certificate
 * expires within 30 days or is missing. Due domains are sent one at a time to
 * AcmeCertificateManager, and each OperationResult is collected in discovery order.
 */
using IisCertManager.Core.Models;

namespace IisCertManager.Core.Services;

public sealed class RenewalService
{
    private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromDays(30);

    private readonly IisDiscoveryService _discoveryService;
    private readonly AcmeCertificateManager _certificateManager;

    public RenewalService(
        SettingsRepository? settingsRepository = null,
        IisDiscoveryService? discoveryService = null,
        AcmeCertificateManager? certificateManager = null)
    {
        // Defaults built here share one SettingsRepository, so discovery and issuing read the same
        // settings file.
        settingsRepository ??= new SettingsRepository();
        _discoveryService = discoveryService ?? new IisDiscoveryService(settingsRepository);
        _certificateManager = certificateManager ?? new AcmeCertificateManager(settingsRepository, _discoveryService);
    }

    public async Task<IReadOnlyList<OperationResult>> RenewDueCertificatesAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        List<OperationResult> results = [];
        foreach (IisDomainEndpoint domain in await _discoveryService.GetDomainsAsync(cancellationToken))
        {
            // The lifted comparison is false when NotAfter is null, so an auto-renew host without
            // a certificate is requested. A certificate with 45 days left is skipped; one with 20
            // days left is renewed.
            if (!domain.DomainSettings.AutoRenew || domain.NotAfter > DateTime.Now + RenewBeforeExpiry)
            {
                continue;
            }

            progress?.Report($"Renewing the certificate of {domain.HostName} ({domain.DomainSettings.Provider}).");
            // Each request is awaited before the next starts. A failed result is added and the
            // loop moves on.
            results.Add(await _certificateManager.RequestCertificateAsync(
                new CertificateRequestOptions
                {
                    DomainKey = domain.Key,
                    Provider = domain.DomainSettings.Provider,
                    AutoRenew = true
                },
                progress,
                cancellationToken));
        }

        return results;
    }
}
