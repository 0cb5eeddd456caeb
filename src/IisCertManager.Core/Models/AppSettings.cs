/*
 * Settings saved to the settings file by SettingsRepository. The Protected* strings hold
 * SecretProtector output and are read through the repository's getters.
 */
namespace IisCertManager.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Localizer treats anything but "en" as Polish.
    /// </summary>
    public string Language { get; set; } = "pl";
    public string ContactEmail { get; set; } = string.Empty;
    public string AcmeDirectoryUrl { get; set; } = string.Empty;
    public Dictionary<string, DomainSettings> Domains { get; set; } = [];
    public string ProtectedZeroSslApiKey { get; set; } = string.Empty;
    public string ZeroSslEabKeyId { get; set; } = string.Empty;
    public string ProtectedZeroSslEabHmacKey { get; set; } = string.Empty;
    /// <summary>
    /// Holds one encrypted account key PEM per provider.
    /// </summary>
    public Dictionary<CertificateProvider, string> ProtectedAccountKeys { get; set; } = [];
}

public sealed class DomainSettings
{
    public CertificateProvider Provider { get; set; }
    public bool AutoRenew { get; set; }
    public bool RequestWildcard { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public string? LastError { get; set; }
}
