/*
 * One host name of an IIS site as found by discovery. It carries the HTTPS certificate bound to
 * it, if any, and the host's stored DomainSettings.
 */
namespace IisCertManager.Core.Models;

public sealed class IisDomainEndpoint
{
    public string Key { get; init; } = string.Empty;
    public long SiteId { get; init; }
    public string SiteName { get; init; } = string.Empty;
    public string HostName { get; init; } = string.Empty;
    public string PhysicalPath { get; init; } = string.Empty;
    /// <summary>
    /// Empty when the host has no http binding on port 80.
    /// </summary>
    public string HttpBindingInformation { get; init; } = string.Empty;
    public string? Thumbprint { get; init; }
    public string? Subject { get; init; }
    public DateTime? NotAfter { get; init; }
    public DomainSettings DomainSettings { get; init; } = new();
}
