/*
 * Stores AppSettings as indented JSON at the path that AppPaths gives, with enums written as
 * names. Secrets pass through SecretProtector on the way in and out. Callers load the whole
 * object, change it and save it whole; UpdateAsync does these three steps in order. The domain,
 * key and EAB helpers only change the settings object passed to them and never write the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IisCertManager.Core.Models;

namespace IisCertManager.Core.Services;

public sealed class SettingsRepository(AppPaths? paths = null, SecretProtector? protector = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppPaths _paths = paths ?? new AppPaths();
    private readonly SecretProtector _protector = protector ?? new SecretProtector();

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.SettingsFile))
        {
            // A missing file gives defaults instead of an error. A file holding JSON null also
            // gives defaults, while malformed JSON throws JsonException.
            return new AppSettings();
        }

        await using FileStream stream = File.OpenRead(_paths.SettingsFile);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions, cancellationToken) ?? new AppSettings();
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        _paths.Ensure();
        // File.Create truncates any existing file, so every save rewrites all settings.
        await using FileStream stream = File.Create(_paths.SettingsFile);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
    }

    public async Task UpdateAsync(Action<AppSettings> update, CancellationToken cancellationToken = default)
    {
        // Loads fresh from disk, so changes saved elsewhere since the caller's own load are kept
        // unless the update overwrites them.
        AppSettings settings = await LoadAsync(cancellationToken);
        update(settings);
        await SaveAsync(settings, cancellationToken);
    }

    public DomainSettings GetDomainSettings(AppSettings settings, string domainKey)
    {
        // Lookup is by exact key, as produced by IisDiscoveryService.NormalizeHost. An unknown key
        // gets a new default entry stored in the dictionary, so edits to the returned object are
        // saved with the settings.
        if (!settings.Domains.TryGetValue(domainKey, out DomainSettings? domainSettings))
        {
            domainSettings = new DomainSettings();
            settings.Domains[domainKey] = domainSettings;
        }

        return domainSettings;
    }

    /// <summary>
    /// An empty stored value gives an empty string.
    /// </summary>
    public string GetZeroSslApiKey(AppSettings settings) => _protector.Unprotect(settings.ProtectedZeroSslApiKey);

    public void SetZeroSslApiKey(AppSettings settings, string apiKey) => settings.ProtectedZeroSslApiKey = _protector.Protect(apiKey);

    public string GetZeroSslEabKeyId(AppSettings settings) => settings.ZeroSslEabKeyId;

    public string GetZeroSslEabHmacKey(AppSettings settings) => _protector.Unprotect(settings.ProtectedZeroSslEabHmacKey);

    public void SetZeroSslEab(AppSettings settings, string keyId, string hmacKey)
    {
        // The key id is stored in plain text; only the HMAC key is encrypted.
        settings.ZeroSslEabKeyId = keyId;
        settings.ProtectedZeroSslEabHmacKey = _protector.Protect(hmacKey);
    }

    public string GetAccountKeyPem(AppSettings settings, CertificateProvider provider)
    {
        // A provider with no stored key gives an empty string.
        return settings.ProtectedAccountKeys.TryGetValue(provider, out string? protectedPem)
            ? _protector.Unprotect(protectedPem)
            : string.Empty;
    }

    public void SetAccountKeyPem(AppSettings settings, CertificateProvider provider, string keyPem)
    {
        settings.ProtectedAccountKeys[provider] = _protector.Protect(keyPem);
    }
}
