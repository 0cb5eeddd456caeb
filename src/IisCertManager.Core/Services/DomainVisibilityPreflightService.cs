/*
 * Checks, before an ACME HTTP-01 attempt, whether each requested host resolves in DNS to an
 * address of this server and reaches the given IIS site through an HTTP port-80 binding.
 * CheckAsync normalizes and deduplicates the hosts and gathers the server's own addresses once.
 * For each host it then resolves DNS, finds matching bindings, and records a detail line plus any
 * blocking issue. Problems are collected rather than stopping at the first, and the full report
 * goes into the result whether it passes or fails; only a missing site ends the check early. The
 * private helpers parse IIS binding strings and compare addresses in a normalized text form.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using IisCertManager.Core.Models;
using Microsoft.Web.Administration;

namespace IisCertManager.Core.Services;

public sealed class DomainVisibilityPreflightService
{
    public async Task<OperationResult> CheckAsync(
        IisDomainEndpoint endpoint,
        IEnumerable<string> hosts,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> normalizedHosts = hosts
            .Select(CertificateHostBuilder.NormalizeCertificateHost)
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Read once and reused for every host. It holds the addresses of interfaces that are up,
        // plus whatever the machine's own host name resolves to.
        IReadOnlyList<IPAddress> localAddresses = GetLocalAddresses();
        List<string> issues = [];
        List<string> details =
        [
            "DNS/IIS pre-check before ACME validation.",
            $"IIS site: {endpoint.SiteName} ({endpoint.SiteId})",
            $"IIS physical path: {endpoint.PhysicalPath}",
            $"Local server IPs: {FormatAddresses(localAddresses)}",
            string.Empty
        ];

        using ServerManager serverManager = new();
        Site? site = serverManager.Sites.FirstOrDefault(s => s.Id == endpoint.SiteId);
        if (site is null)
        {
            return OperationResult.Fail("Domain DNS/IIS pre-check failed.", $"IIS site was not found. Site id: {endpoint.SiteId}");
        }

        details.Add($"IIS site state: {site.State}");
        // A stopped site is recorded as an issue, but the host checks still run so that the report
        // lists every problem at once.
        if (site.State != ObjectState.Started)
        {
            issues.Add($"{endpoint.HostName}: IIS site {site.Name} ({site.Id}) is not started.");
        }

        foreach (string host in normalizedHosts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            IReadOnlyList<IPAddress> resolvedAddresses = await ResolveHostAsync(host, cancellationToken);
            List<Binding> httpBindings = FindHttpBindings(site, host).ToList();

            details.Add($"Host: {host}");
            details.Add($"DNS A/AAAA: {FormatAddresses(resolvedAddresses)}");
            details.Add($"IIS HTTP bindings: {FormatBindings(httpBindings)}");

            if (resolvedAddresses.Count == 0)
            {
                issues.Add($"{host}: DNS has no A or AAAA records.");
            }

            if (httpBindings.Count == 0)
            {
                issues.Add($"{host}: IIS site has no HTTP binding on port 80 for this host.");
            }

            // Each resolved address is checked on its own, so a host with one local record and one
            // foreign record still fails on the foreign one.
            foreach (IPAddress address in resolvedAddresses)
            {
                if (!ContainsAddress(localAddresses, address))
                {
                    issues.Add($"{host}: DNS points to {address}, but this IP is not assigned to this Windows Server.");
                }

                // This check is skipped when there are no bindings, because that case already
                // produced its own issue.
                if (httpBindings.Count > 0 &&
                    !httpBindings.Any(binding => BindingCoversAddress(binding, address)))
                {
                    issues.Add($"{host}: DNS points to {address}, but IIS HTTP binding is not bound to this IP or '*'.");
                }
            }

            details.Add(string.Empty);
        }

        if (issues.Count > 0)
        {
            details.Add("Blocking issues:");
            details.AddRange(issues.Select(issue => $"- {issue}"));
            return OperationResult.Fail("Domain DNS/IIS pre-check failed.", string.Join(Environment.NewLine, details));
        }

        return OperationResult.Ok("Domain DNS/IIS pre-check passed.", string.Join(Environment.NewLine, details));
    }

    private static async Task<IReadOnlyList<IPAddress>> ResolveHostAsync(string host, CancellationToken cancellationToken)
    {
        // A lookup failure other than a requested cancellation becomes an empty list, which
        // CheckAsync reports as missing A/AAAA records. After cancellation, the exception
        // propagates.
        try
        {
            return (await Dns.GetHostAddressesAsync(host, cancellationToken))
                .Where(IsRoutableAddress)
                .DistinctBy(NormalizeAddress)
                .ToList();
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<IPAddress>();
        }
    }

    private static IReadOnlyList<IPAddress> GetLocalAddresses()
    {
        List<IPAddress> addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(info => info.Address)
            .Where(IsRoutableAddress)
            .ToList();

        // The host-name lookup only adds extra addresses. If it throws, the interface list is used
        // alone.
        try
        {
            addresses.AddRange(Dns.GetHostAddresses(Dns.GetHostName()).Where(IsRoutableAddress));
        }
        catch
        {
        }

        return addresses.DistinctBy(NormalizeAddress).ToList();
    }

    /// <summary>
    /// Loopback is excluded in both families. Every other IPv4 address counts, private ranges
    /// included, while IPv6 link-local, multicast and site-local addresses, and all other families,
    /// are rejected.
    /// </summary>
    private static bool IsRoutableAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return true;
        }

        return address.AddressFamily == AddressFamily.InterNetworkV6 &&
               !address.IsIPv6LinkLocal &&
               !address.IsIPv6Multicast &&
               !address.IsIPv6SiteLocal;
    }

    private static IEnumerable<Binding> FindHttpBindings(Site site, string host)
    {
        // The host must match exactly, so a binding with an empty host header does not count for a
        // named host.
        return site.Bindings.Where(binding =>
            binding.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase) &&
            BindingPort(binding.BindingInformation) == 80 &&
            binding.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
    }

    private static bool BindingCoversAddress(Binding binding, IPAddress address)
    {
        string bindingIp = BindingIp(binding.BindingInformation);
        // An empty or '*' IP in the binding covers every address.
        if (string.IsNullOrWhiteSpace(bindingIp) || bindingIp == "*")
        {
            return true;
        }

        // Brackets are removed so that IPv6 binding text such as [2001:db8::1] parses.
        return IPAddress.TryParse(bindingIp.Trim('[', ']'), out IPAddress? boundAddress) &&
               NormalizeAddress(boundAddress).Equals(NormalizeAddress(address), StringComparison.OrdinalIgnoreCase);
    }

    private static int? BindingPort(string bindingInformation)
    {
        return int.TryParse(ParseBindingInformation(bindingInformation).port, out int port) ? port : null;
    }

    private static string BindingIp(string bindingInformation)
    {
        return ParseBindingInformation(bindingInformation).ip;
    }

    private static (string ip, string port, string host) ParseBindingInformation(string bindingInformation)
    {
        int lastColon = bindingInformation.LastIndexOf(':');
        if (lastColon < 0)
        {
            return (bindingInformation, string.Empty, string.Empty);
        }

        string left = bindingInformation[..lastColon];
        string host = bindingInformation[(lastColon + 1)..];
        int portColon = left.LastIndexOf(':');

        return portColon < 0
            ? (left, string.Empty, host)
            : (left[..portColon], left[(portColon + 1)..], host);
    }

    private static bool ContainsAddress(IEnumerable<IPAddress> addresses, IPAddress address)
    {
        string normalized = NormalizeAddress(address);
        return addresses.Any(candidate => NormalizeAddress(candidate).Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeAddress(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4().ToString() : address.ToString();
    }

    private static string FormatAddresses(IReadOnlyList<IPAddress> addresses)
    {
        return addresses.Count == 0 ? "(none)" : string.Join(", ", addresses.Select(NormalizeAddress));
    }

    private static string FormatBindings(IReadOnlyList<Binding> bindings)
    {
        return bindings.Count == 0 ? "(none)" : string.Join(", ", bindings.Select(binding => binding.BindingInformation));
    }
}
