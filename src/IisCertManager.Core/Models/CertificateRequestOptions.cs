/*
 * Describes one certificate request: which host, from which provider, and with which flags.
 */
namespace IisCertManager.Core.Models;

public sealed class CertificateRequestOptions
{
    public string DomainKey { get; init; } = string.Empty;
    public CertificateProvider Provider { get; init; }
    public bool AutoRenew { get; init; }
    public bool RequestWildcard { get; init; }
}
