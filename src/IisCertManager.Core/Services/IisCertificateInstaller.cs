/*
 * Prepares and updates IIS bindings for certificate issuance through Microsoft.Web.Administration.
 * EnsureHttpBindingsAsync makes sure each host has an HTTP binding on the target site and that the
 * site is running, so HTTP-01 validation can reach it. InstallAsync points each host's HTTPS
 * binding at the issued certificate with SNI and restarts the site if it was running. Both work
 * synchronously inside one ServerManager and return completed tasks. Both refuse a host that
 * another site already binds for the same protocol, and neither saves anything when it fails
 * before CommitChanges.
 */
using System.Security.Cryptography.X509Certificates;
using IisCertManager.Core.Models;
using Microsoft.Web.Administration;

namespace IisCertManager.Core.Services;

public sealed class IisCertificateInstaller
{
    public Task<OperationResult> EnsureHttpBindingsAsync(
        IisDomainEndpoint endpoint,
        IEnumerable<string> hosts,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using ServerManager serverManager = new();
        Site? site = serverManager.Sites.FirstOrDefault(s => s.Id == endpoint.SiteId);
        if (site is null)
        {
            return Task.FromResult(OperationResult.Fail("IIS site was not found.", $"Site id: {endpoint.SiteId}"));
        }

        IReadOnlyList<string> normalizedHosts = NormalizeHosts(hosts);
        List<string> created = [];
        // New bindings reuse the IP from the endpoint's HTTP binding text, falling back to '*'
        // when that part is missing or empty.
        string httpIp = TryGetBindingPart(endpoint.HttpBindingInformation, 0) ?? "*";

        foreach (string host in normalizedHosts)
        {
            // Any existing HTTP binding for the host counts, whatever its port.
            Binding? httpBinding = FindBinding(site, "http", host);
            if (httpBinding is not null)
            {
                continue;
            }

            Site? existingSite = FindSiteWithBinding(serverManager, "http", host, endpoint.SiteId);
            if (existingSite is not null)
            {
                // Returning here skips CommitChanges, so bindings already added for earlier hosts
                // in this call are not saved.
                return Task.FromResult(OperationResult.Fail(
                    "HTTP binding belongs to another IIS site.",
                    $"Host {host} is already bound to site {existingSite.Name} ({existingSite.Id})."));
            }

            site.Bindings.Add($"{httpIp}:80:{host}", "http");
            created.Add(host);
        }

        if (created.Count > 0)
        {
            serverManager.CommitChanges();
        }

        if (site.State != ObjectState.Started)
        {
            // The start attempt and the wait share one catch, so an exception from either,
            // including a cancellation during the wait, becomes a failed result.
            try
            {
                site.Start();
                WaitForState(site, ObjectState.Started, TimeSpan.FromSeconds(20), cancellationToken);
            }
            catch (Exception ex)
            {
                return Task.FromResult(OperationResult.Fail(
                    "IIS site is not running.",
                    $"Site {site.Name} ({site.Id}) must be started for HTTP-01 validation. Start failed: {ex.Message}"));
            }

            // WaitForState returns quietly on timeout, so the state is checked again here.
            if (site.State != ObjectState.Started)
            {
                return Task.FromResult(OperationResult.Fail(
                    "IIS site is not running.",
                    $"Site {site.Name} ({site.Id}) did not reach Started state before HTTP-01 validation."));
            }
        }

        return Task.FromResult(OperationResult.Ok(
            "HTTP bindings are ready.",
            created.Count == 0 ? "No new HTTP bindings were needed." : $"Created HTTP bindings: {string.Join(", ", created)}"));
    }

    public Task<OperationResult> InstallAsync(
        IisDomainEndpoint endpoint,
        X509Certificate2 certificate,
        IEnumerable<string> hosts,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using ServerManager serverManager = new();
        Site? site = serverManager.Sites.FirstOrDefault(s => s.Id == endpoint.SiteId);
        if (site is null)
        {
            return Task.FromResult(OperationResult.Fail("IIS site was not found.", $"Site id: {endpoint.SiteId}"));
        }

        string ip = TryGetBindingPart(endpoint.HttpBindingInformation, 0) ?? "*";
        List<string> updated = [];
        // If normalization leaves no hosts, the endpoint's own host name is used as given.
        IEnumerable<string> targetHosts = NormalizeHosts(hosts).DefaultIfEmpty(endpoint.HostName);

        foreach (string host in targetHosts)
        {
            // An HTTPS binding for the host on any port is reused. A new one on port 443 is
            // created only when none exists.
            Binding? httpsBinding = FindBinding(site, "https", host);
            if (httpsBinding is null)
            {
                Site? existingSite = FindSiteWithBinding(serverManager, "https", host, endpoint.SiteId);
                if (existingSite is not null)
                {
                    return Task.FromResult(OperationResult.Fail(
                        "HTTPS binding belongs to another IIS site.",
                        $"Host {host} is already bound to site {existingSite.Name} ({existingSite.Id})."));
                }

                httpsBinding = site.Bindings.Add($"{ip}:443:{host}", "https");
            }

            httpsBinding.CertificateHash = certificate.GetCertHash();
            httpsBinding.CertificateStoreName = StoreName.My.ToString();
            // Assigning Sni replaces any other SSL flags the binding had.
            httpsBinding.SslFlags = SslFlags.Sni;
            updated.Add(host);
        }

        // The state is read before committing, so only a site that was already running gets
        // restarted.
        bool wasRunning = site.State == ObjectState.Started;
        serverManager.CommitChanges();

        if (wasRunning)
        {
            site.Stop();
            try
            {
                WaitForState(site, ObjectState.Stopped, TimeSpan.FromSeconds(20), cancellationToken);
            }
            finally
            {
                // Start is in finally so the site is started again even if the wait for Stopped is
                // cancelled.
                site.Start();
            }

            WaitForState(site, ObjectState.Started, TimeSpan.FromSeconds(20), cancellationToken);
            if (site.State != ObjectState.Started)
            {
                return Task.FromResult(OperationResult.Fail(
                    "IIS site did not start after the certificate was installed.",
                    $"Site {site.Name} ({site.Id}) did not reach Started state. Thumbprint: {certificate.Thumbprint}"));
            }
        }

        return Task.FromResult(OperationResult.Ok(
            "Certificate installed and IIS site reloaded.",
            $"Site: {endpoint.SiteName}, hosts: {string.Join(", ", updated)}, thumbprint: {certificate.Thumbprint}"));
    }

    private static Binding? FindBinding(Site site, string protocol, string hostName)
    {
        return site.Bindings.FirstOrDefault(binding =>
            binding.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase) &&
            binding.Host.Equals(hostName, StringComparison.OrdinalIgnoreCase));
    }

    private static Site? FindSiteWithBinding(ServerManager serverManager, string protocol, string hostName, long excludedSiteId)
    {
        // Any other site with a binding of the same protocol and host, on any port, counts as a
        // conflict.
        return serverManager.Sites.FirstOrDefault(site =>
            site.Id != excludedSiteId &&
            FindBinding(site, protocol, hostName) is not null);
    }

    private static IReadOnlyList<string> NormalizeHosts(IEnumerable<string> hosts)
    {
        return hosts
            .Select(IisDiscoveryService.NormalizeHost)
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? TryGetBindingPart(string bindingInformation, int index)
    {
        if (string.IsNullOrWhiteSpace(bindingInformation))
        {
            return null;
        }

        string[] parts = bindingInformation.Split(':', 3);
        return parts.Length <= index || string.IsNullOrWhiteSpace(parts[index])
            ? null
            : parts[index];
    }

    private static void WaitForState(
        Site site,
        ObjectState expectedState,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Polls every 500 ms on the calling thread until the state matches or the timeout passes.
        // Reaching the deadline is not an error; only cancellation throws.
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
        while (site.State != expectedState && DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Thread.Sleep(500);
        }
    }
}
