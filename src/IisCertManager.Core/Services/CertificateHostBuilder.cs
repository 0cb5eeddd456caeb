/*
 * Turns an IIS host name into the apex/www name pair that the certificate covers.
 */
namespace IisCertManager.Core.Services;

public static class CertificateHostBuilder
{
    public static List<string> Build(string hostName)
    {
        var normalized = NormalizeCertificateHost(hostName);
        var apex = normalized.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? normalized[4..]
            : normalized;
        var www = "www." + apex;

        var hosts = new[]
        {
            normalized.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? www : apex,
            normalized.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? apex : www
        }.Where(host => !string.IsNullOrWhiteSpace(host))
         .Distinct(StringComparer.OrdinalIgnoreCase)
         .ToList();

        return hosts;
    }

    public static string NormalizeCertificateHost(string hostName)
    {
        var normalized = IisDiscoveryService.NormalizeHost(hostName);
        // Strips repeated leading "*.", so "*.*.example.com" becomes "example.com".
        while (normalized.StartsWith("*.", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        return normalized;
    }
}
