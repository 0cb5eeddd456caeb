/*
 * Requests a certificate for one IIS host through ACME HTTP-01 and installs it into the machine
 * stores and the site's HTTPS binding. RequestCertificateAsync records the attempt in settings,
 * checks the endpoint, prepares HTTP bindings and runs a DNS/IIS preflight. It then builds an ACME
 * account context, answers each authorization by writing a token file under the site's physical
 * path and fetching it locally before asking the server to validate, and finally generates the
 * certificate, imports it and installs it. Every failure path ends in FailAsync, which stores the
 * error text on the domain's settings and returns a failed OperationResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using IisCertManager.Core.Models;
using Microsoft.Web.Administration;

namespace IisCertManager.Core.Services;

public sealed class AcmeCertificateManager
{
    /// <summary>
    /// Directory used for the ZeroSsl provider when settings give no AcmeDirectoryUrl.
    /// </summary>
    private static readonly Uri ZeroSslDirectory = new("https://acme.zerossl.com/v2/DV90");
    /// <summary>
    /// Shared client for the local pre-check. Redirects are not followed, so a redirecting site
    /// yields a 3xx, which is not a success status, and its Location header is reported. The 15
    /// second timeout is also quoted in the timeout message.
    /// </summary>
    private static readonly HttpClient ChallengeHttpClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Written into the challenge folder. It turns off redirects, clears inherited handlers so only
    /// the static file handler serves GET/HEAD, and maps extensionless files (extension ".") to
    /// text/plain, since ACME token files have no extension.
    /// </summary>
    private const string ChallengeWebConfig = """
        <?xml version="1.0" encoding="utf-8"?>
        <configuration>
          <system.webServer>
            <validation validateIntegratedModeConfiguration="false" />
            <httpRedirect enabled="false" />
            <handlers>
              <clear />
              <add name="StaticFile" path="*" verb="GET,HEAD" modules="StaticFileModule" resourceType="Either" requireAccess="Read" />
            </handlers>
            <staticContent>
              <remove fileExtension="." />
              <mimeMap fileExtension="." mimeType="text/plain" />
            </staticContent>
          </system.webServer>
        </configuration>
        """;
    private readonly SettingsRepository _settingsRepository;
    private readonly IisDiscoveryService _discoveryService;
    private readonly CertificateStoreService _certificateStore;
    private readonly IisCertificateInstaller _installer;
    private readonly ZeroSslApiClient _zeroSslApiClient;
    private readonly DomainVisibilityPreflightService _visibilityPreflight;

    /// <summary>
    /// Every dependency is optional and falls back to a default instance.
    /// </summary>
    public AcmeCertificateManager(
        SettingsRepository? settingsRepository = null,
        IisDiscoveryService? discoveryService = null,
        CertificateStoreService? certificateStore = null,
        IisCertificateInstaller? installer = null,
        ZeroSslApiClient? zeroSslApiClient = null,
        DomainVisibilityPreflightService? visibilityPreflight = null)
    {
        _settingsRepository = settingsRepository ?? new SettingsRepository();
        _certificateStore = certificateStore ?? new CertificateStoreService();
        // Must come after the repository and store are chosen, because discovery is built from
        // those two instances.
        _discoveryService = discoveryService ?? new IisDiscoveryService(_settingsRepository, _certificateStore);
        _installer = installer ?? new IisCertificateInstaller();
        _zeroSslApiClient = zeroSslApiClient ?? new ZeroSslApiClient();
        _visibilityPreflight = visibilityPreflight ?? new DomainVisibilityPreflightService();
    }

    public async Task<OperationResult> RequestCertificateAsync(CertificateRequestOptions options, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The attempt is saved before any check runs, with LastError cleared and RequestWildcard
        // forced off, so the attempt time is stored even when a later step fails.
        var settings = await _settingsRepository.LoadAsync(cancellationToken);
        var domainSettings = _settingsRepository.GetDomainSettings(settings, options.DomainKey);
        domainSettings.Provider = options.Provider;
        domainSettings.AutoRenew = options.AutoRenew;
        domainSettings.RequestWildcard = false;
        domainSettings.LastAttemptUtc = DateTimeOffset.UtcNow;
        domainSettings.LastError = null;
        await _settingsRepository.SaveAsync(settings, cancellationToken);

        // Any exception in this block becomes a failed result through the catch below; the
        // explicit checks return more specific messages.
        try
        {
            var endpoint = await _discoveryService.FindDomainAsync(options.DomainKey, cancellationToken);
            if (endpoint is null)
            {
                return await FailAsync(options.DomainKey, "Domain is no longer present in IIS.", null, cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(settings.ContactEmail))
            {
                return await FailAsync(options.DomainKey, "Set contact email in Settings before requesting a certificate.", null, cancellationToken);
            }

            // Challenge files are written under this path, so it must exist before any ACME work
            // starts.
            if (string.IsNullOrWhiteSpace(endpoint.PhysicalPath) || !Directory.Exists(endpoint.PhysicalPath))
            {
                return await FailAsync(options.DomainKey, "IIS physical path does not exist.", endpoint.PhysicalPath, cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(endpoint.HttpBindingInformation))
            {
                return await FailAsync(options.DomainKey, "HTTP-01 validation requires an IIS HTTP binding on port 80 for this host.", "Add an HTTP binding for the domain or use a DNS-01 capable flow.", cancellationToken);
            }

            var identifiers = CertificateHostBuilder.Build(endpoint.HostName);
            progress?.Report("Preparing IIS HTTP bindings for validation.");
            var bindingResult = await _installer.EnsureHttpBindingsAsync(endpoint, identifiers, cancellationToken);
            if (!bindingResult.Success)
            {
                return await FailAsync(options.DomainKey, bindingResult.Message, bindingResult.Details, cancellationToken);
            }

            progress?.Report("Checking DNS and IIS visibility.");
            var visibilityResult = await _visibilityPreflight.CheckAsync(endpoint, identifiers, cancellationToken);
            if (!visibilityResult.Success)
            {
                return await FailAsync(options.DomainKey, visibilityResult.Message, visibilityResult.Details, cancellationToken);
            }

            progress?.Report("Preparing ACME account.");
            // Creates or re-registers the ACME account; this also saves the account key, and for
            // ZeroSsl the EAB credentials, into settings.
            var acme = await CreateAcmeContextAsync(settings, options.Provider, cancellationToken);

            progress?.Report("Creating certificate order.");
            var order = await acme.NewOrder(identifiers);
            // Returns only after every authorization has validated, or throws; the order cannot be
            // finalized before that.
            await CompleteHttpChallengesAsync(order, endpoint, progress, cancellationToken);

            progress?.Report("Finalizing certificate.");
            // A fresh 2048-bit RSA key for each certificate, separate from the account key.
            var certificateKey = KeyFactory.NewKey(KeyAlgorithm.RS256, 2048);
            var chain = await order.Generate(new CsrInfo { CommonName = identifiers[0] }, certificateKey);
            // 16 random bytes give a 32-character hex password that is used only to carry the PFX
            // into the store.
            var pfxPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var pfx = BuildServerCertificatePfx(chain, certificateKey, "IIS " + endpoint.HostName, pfxPassword);

            progress?.Report("Importing issuer certificates to LocalMachine\\CA.");
            // Issuers go to the intermediate store so Windows can build the chain for the
            // installed leaf.
            _certificateStore.ImportIssuerCertificates(chain.Issuers.Select(issuer => issuer.ToDer()));

            progress?.Report("Importing certificate to LocalMachine\\My.");
            var certificate = _certificateStore.ImportPfx(pfx, pfxPassword);

            progress?.Report("Updating IIS HTTPS binding and reloading the site.");
            var installResult = await _installer.InstallAsync(endpoint, certificate, identifiers, cancellationToken);
            if (!installResult.Success)
            {
                return await FailAsync(options.DomainKey, installResult.Message, installResult.Details, cancellationToken);
            }

            // Success is written through UpdateAsync, clearing any error text left by earlier
            // attempts.
            await _settingsRepository.UpdateAsync(s =>
            {
                var d = _settingsRepository.GetDomainSettings(s, options.DomainKey);
                d.LastSuccessUtc = DateTimeOffset.UtcNow;
                d.LastError = null;
            }, cancellationToken);

            return OperationResult.Ok(
                "Certificate issued, installed and IIS reloaded.",
                $"Hosts: {string.Join(", ", identifiers)}; provider: {options.Provider}; thumbprint: {certificate.Thumbprint}");
        }
        catch (Exception ex)
        {
            // AcmeRequestException errors are reduced to "type: detail"; other exceptions keep
            // their full text.
            return await FailAsync(options.DomainKey, "Certificate request failed.", BuildExceptionDetails(ex), cancellationToken);
        }
    }

    /// <summary>
    /// An explicit AcmeDirectoryUrl takes precedence for either provider; otherwise the provider
    /// picks its default directory. A stored account key PEM is reused, and a new key is generated
    /// only when none is stored.
    /// </summary>
    private async Task<AcmeContext> CreateAcmeContextAsync(AppSettings settings, CertificateProvider provider, CancellationToken cancellationToken)
    {
        var directory = !string.IsNullOrWhiteSpace(settings.AcmeDirectoryUrl)
            ? new Uri(settings.AcmeDirectoryUrl)
            : provider == CertificateProvider.LetsEncrypt
                ? WellKnownServers.LetsEncryptV2
                : ZeroSslDirectory;
        var keyPem = _settingsRepository.GetAccountKeyPem(settings, provider);
        var accountKey = string.IsNullOrWhiteSpace(keyPem) ? KeyFactory.NewKey(KeyAlgorithm.RS256, 2048) : KeyFactory.FromPem(keyPem);
        var acme = new AcmeContext(directory, accountKey);
        // ContactEmail was checked as non-blank by the caller before this runs.
        var contacts = new[] { "mailto:" + settings.ContactEmail.Trim() };

        // ZeroSsl requires external account binding. Stored EAB values are used if both are
        // present; otherwise they are fetched with the API key and written into settings, which
        // are persisted below.
        if (provider == CertificateProvider.ZeroSsl)
        {
            var keyId = _settingsRepository.GetZeroSslEabKeyId(settings);
            var hmacKey = _settingsRepository.GetZeroSslEabHmacKey(settings);
            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(hmacKey))
            {
                var apiKey = _settingsRepository.GetZeroSslApiKey(settings);
                var credentials = await _zeroSslApiClient.GetEabCredentialsAsync(apiKey, cancellationToken);
                keyId = credentials.KeyId;
                hmacKey = credentials.HmacKey;
                _settingsRepository.SetZeroSslEab(settings, keyId, hmacKey);
            }

            await acme.NewAccount(contacts, true, keyId, hmacKey);
        }
        else
        {
            await acme.NewAccount(contacts, termsOfServiceAgreed: true);
        }

        // The key is stored on every call, so a newly generated key is reused on the next request.
        _settingsRepository.SetAccountKeyPem(settings, provider, accountKey.ToPem());
        await _settingsRepository.SaveAsync(settings, cancellationToken);
        return acme;
    }

    /// <summary>
    /// Handles each authorization in turn: already valid ones are skipped, otherwise a token file
    /// is written, checked locally, submitted for validation and polled. Token files are removed in
    /// finally whether or not validation succeeds; the folder and its web.config are left in place.
    /// </summary>
    private async Task CompleteHttpChallengesAsync(IOrderContext order, IisDomainEndpoint endpoint, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var challengeFiles = new List<string>();
        try
        {
            var authorizations = await order.Authorizations();
            foreach (var authorization in authorizations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var authResource = await authorization.Resource();
                // Falls back to the endpoint's host when the authorization carries no identifier
                // value.
                var host = authResource.Identifier.Value ?? endpoint.HostName;
                if (authResource.Status == AuthorizationStatus.Valid)
                {
                    progress?.Report($"Authorization for {host} is already valid.");
                    continue;
                }

                var httpChallenge = await authorization.Http();
                if (httpChallenge is null)
                {
                    // Lists the challenge types that were offered, so the error shows what the
                    // server accepts instead.
                    var offered = authResource.Challenges is { Count: > 0 }
                        ? string.Join(", ", authResource.Challenges.Select(c => c.Type))
                        : "none";
                    throw new InvalidOperationException(
                        $"ACME server did not offer HTTP-01 challenge for {host}. " +
                        $"Authorization status: {authResource.Status}; offered challenges: {offered}. " +
                        "This app issues regular certificates for the domain and its www name through HTTP-01.");
                }

                var challengeDirectory = Path.Combine(endpoint.PhysicalPath, ".well-known", "acme-challenge");
                PrepareChallengeDirectory(challengeDirectory);
                var challengeFile = Path.Combine(challengeDirectory, httpChallenge.Token);
                await File.WriteAllTextAsync(challengeFile, httpChallenge.KeyAuthz, cancellationToken);
                // Recorded right after writing, so the finally block removes the file even if the
                // pre-check below throws.
                challengeFiles.Add(challengeFile);
                // A local fetch runs first, so a misconfigured site is reported with diagnostics
                // before the ACME server is asked to validate.
                await VerifyHttpChallengeAsync(endpoint, host, httpChallenge, challengeFile, cancellationToken);
                progress?.Report($"Validating {host} via HTTP-01.");
                await httpChallenge.Validate();
                await WaitForChallengeAsync(httpChallenge, host, cancellationToken);
            }
        }
        finally
        {
            foreach (var file in challengeFiles)
            {
                TryDelete(file);
            }
        }
    }

    /// <summary>
    /// Rewrites web.config on every call, replacing any earlier copy in the folder.
    /// </summary>
    private static void PrepareChallengeDirectory(string challengeDirectory)
    {
        Directory.CreateDirectory(challengeDirectory);
        File.WriteAllText(Path.Combine(challengeDirectory, "web.config"), ChallengeWebConfig);
    }

    /// <summary>
    /// Fetches the token over plain HTTP by host name, as the ACME server would. A non-success
    /// status or a body that differs from the key authorization (compared ordinally after trimming)
    /// throws with diagnostics attached.
    /// </summary>
    private static async Task VerifyHttpChallengeAsync(IisDomainEndpoint endpoint, string host, IChallengeContext challenge, string challengeFile, CancellationToken cancellationToken)
    {
        var url = "http://" + host + "/.well-known/acme-challenge/" + challenge.Token;
        try
        {
            using var response = await ChallengeHttpClient.GetAsync(url, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Caps the body quoted in error messages at 500 characters.
            var safeBody = body.Length > 500 ? body[..500] : body;
            var diagnostic = BuildChallengeDiagnostic(endpoint, host, url, challengeFile, response);
            if (!response.IsSuccessStatusCode)
            {
                var location = response.Headers.Location is null ? string.Empty : $"{Environment.NewLine}Redirect location: {response.Headers.Location}";
                throw new InvalidOperationException($"Local HTTP-01 pre-check failed for {host}. GET {url} returned HTTP {(int)response.StatusCode} {response.ReasonPhrase}. " +
                                                   $"IIS must serve the challenge file before ACME validation.{location}{Environment.NewLine}{diagnostic}{Environment.NewLine}Response body: {safeBody}");
            }

            if (!string.Equals(body.Trim(), challenge.KeyAuthz, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Local HTTP-01 pre-check failed for {host}. GET {url} returned different content than the ACME challenge token. " +
                                                   $"Expected: {challenge.KeyAuthz}.{Environment.NewLine}{diagnostic}{Environment.NewLine}Actual response body: {safeBody}");
            }
        }
        catch (TaskCanceledException timeoutException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"Local HTTP-01 pre-check timed out for {host}. GET {url} did not return within {ChallengeHttpClient.Timeout.TotalSeconds:N0} seconds.", timeoutException);
        }
        catch (HttpRequestException ex)
        {
            // Connection and DNS failures land here; no response exists, so the diagnostic omits
            // the Server header.
            throw new InvalidOperationException($"Local HTTP-01 pre-check failed for {host}. GET {url} could not be completed: {ex.Message}{Environment.NewLine}{BuildChallengeDiagnostic(endpoint, host, url, challengeFile, null)}", ex);
        }
    }

    /// <summary>
    /// Each lookup catches its own errors, so diagnostics can be built inside an error path without
    /// throwing again. It compares where the host resolves with this machine's addresses and shows
    /// which server answered.
    /// </summary>
    private static string BuildChallengeDiagnostic(IisDomainEndpoint endpoint, string host, string url, string challengeFile, HttpResponseMessage? response)
    {
        var dns = ResolveAddresses(host);
        var local = ResolveAddresses(Dns.GetHostName());
        var server = response?.Headers.Server.ToString();
        if (string.IsNullOrWhiteSpace(server))
        {
            server = "(not sent)";
        }

        return string.Join(Environment.NewLine,
            "Diagnostics:",
            $"URL: {url}",
            $"DNS for host: {dns}",
            $"Local machine IPs: {local}",
            $"HTTP Server header: {server}",
            $"IIS site: {endpoint.SiteName} ({endpoint.SiteId})",
            BuildIisSiteDiagnostic(endpoint),
            $"IIS host binding: {endpoint.HostName}",
            $"IIS physical path: {endpoint.PhysicalPath}",
            $"Challenge file: {challengeFile}",
            $"Challenge file exists: {File.Exists(challengeFile)}",
            $"If the HTTP Server header is not IIS or DNS points to a different IP than this Windows Server, HTTP-01 validation will fail.");
    }

    /// <summary>
    /// Reads live IIS configuration for the site ID and lists its http bindings; any failure
    /// becomes a text line instead of an exception.
    /// </summary>
    private static string BuildIisSiteDiagnostic(IisDomainEndpoint endpoint)
    {
        try
        {
            using var serverManager = new ServerManager();
            var site = serverManager.Sites.FirstOrDefault(s => s.Id == endpoint.SiteId);
            if (site is null)
            {
                return "IIS active state: site not found";
            }

            var bindings = site.Bindings
                .Where(binding => binding.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase))
                .Select(binding => binding.BindingInformation)
                .ToArray();

            var bindingText = bindings.Length == 0 ? "(none)" : string.Join(", ", bindings);
            return $"IIS active state: {site.State}; HTTP bindings: {bindingText}";
        }
        catch (Exception ex)
        {
            return "IIS active state: could not read IIS diagnostics: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns distinct addresses as a comma-separated list, "(none)", or the resolver's error
    /// text.
    /// </summary>
    private static string ResolveAddresses(string host)
    {
        try
        {
            var addresses = Dns.GetHostAddresses(host)
                .Select(address => address.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return addresses.Length == 0 ? "(none)" : string.Join(", ", addresses);
        }
        catch (Exception ex)
        {
            return "Could not resolve " + host + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Waits before each read: 2 s for the first 4 attempts, then 5 s, so 4×2 + 20×5 = 108 s at
    /// most before timing out. Pending or processing states keep the loop going; only Valid returns
    /// and only Invalid throws early.
    /// </summary>
    private static async Task WaitForChallengeAsync(IChallengeContext challenge, string host, CancellationToken cancellationToken)
    {
        const int maxAttempts = 24;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(attempt < 4 ? 2 : 5), cancellationToken);
            var resource = await challenge.Resource();
            if (resource.Status == ChallengeStatus.Valid)
            {
                return;
            }

            if (resource.Status == ChallengeStatus.Invalid)
            {
                var error = resource.Error is null ? "The ACME server rejected the challenge." : resource.Error.Type + ": " + resource.Error.Detail;
                throw new InvalidOperationException("HTTP-01 validation failed for " + host + ". " + error);
            }
        }

        throw new TimeoutException("HTTP-01 validation timed out for " + host + ".");
    }

    /// <summary>
    /// Joins the issued leaf with its private key and exports it as a password-protected PFX;
    /// issuers are not included and are imported separately.
    /// </summary>
    private static byte[] BuildServerCertificatePfx(
        CertificateChain certificateChain,
        IKey certificateKey,
        string friendlyName,
        string password)
    {
        var certificate = X509CertificateLoader.LoadCertificate(certificateChain.Certificate.ToDer());
        using var rsa = RSA.Create();
        rsa.ImportFromPem(certificateKey.ToPem().AsSpan());
        using var exportable = certificate.CopyWithPrivateKey(rsa);
        // Setting FriendlyName can throw on some platforms; the failure is ignored and only loses
        // the display name.
        try
        {
            exportable.FriendlyName = friendlyName;
        }
        catch
        {
        }

        return exportable.Export(X509ContentType.Pfx, password);
    }

    /// <summary>
    /// LastError holds just the message when details are blank; otherwise it holds message,
    /// newline, details.
    /// </summary>
    private async Task<OperationResult> FailAsync(string domainKey, string message, string? details, CancellationToken cancellationToken)
    {
        await _settingsRepository.UpdateAsync(settings =>
        {
            var domainSettings = _settingsRepository.GetDomainSettings(settings, domainKey);
            domainSettings.LastAttemptUtc = DateTimeOffset.UtcNow;
            domainSettings.LastError = string.IsNullOrWhiteSpace(details) ? message : message + Environment.NewLine + details;
        }, cancellationToken);
        return OperationResult.Fail(message, details);
    }

    /// <summary>
    /// Returns the ACME problem type and detail when the server sent one; otherwise the full
    /// exception text, including the stack trace.
    /// </summary>
    private static string? BuildExceptionDetails(Exception exception)
    {
        if (exception is AcmeRequestException { Error: not null } acmeException)
        {
            return acmeException.Error.Type + ": " + acmeException.Error.Detail;
        }

        return exception.ToString();
    }

    /// <summary>
    /// Best-effort delete; errors are ignored so cleanup in a finally block cannot replace the
    /// original exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
