/*
 * Turns an IisDomainEndpoint and its settings into a display row. Certificate expiry becomes a
 * local short date, a count of whole days left, and a localized status text.
 */
using IisCertManager.Core.Localization;

namespace IisCertManager.Core.Models;

public sealed class DomainRow
{
    private const int ExpiringWithinDays = 30;

    public DomainRow(IisDomainEndpoint endpoint, Localizer localizer)
    {
        Key = endpoint.Key;
        SiteName = endpoint.SiteName;
        Host = endpoint.HostName;
        Subject = endpoint.Subject;
        LastError = endpoint.DomainSettings.LastError;
        Provider = endpoint.DomainSettings.Provider;
        AutoRenew = endpoint.DomainSettings.AutoRenew;
        Expires = endpoint.NotAfter?.ToLocalTime().ToShortDateString();
        // Days are floored against local now, so 30.9 days gives 30, 0.4 gives 0, and -0.2 gives
        // -1. With no certificate the value stays null.
        DaysLeft = endpoint.NotAfter is { } notAfter ? (int)Math.Floor((notAfter - DateTime.Now).TotalDays) : null;
        // The cases are checked in order. Null means no certificate, a negative count means
        // expired, 0 to 30 means expiring, and 31 or more means valid.
        Status = localizer[DaysLeft switch
        {
            null => "StatusMissing",
            < 0 => "StatusExpired",
            <= ExpiringWithinDays => "StatusExpiring",
            _ => "StatusValid"
        }];
    }

    public string Key { get; }
    public string SiteName { get; }
    public string Host { get; }
    public string Status { get; }
    public string? Expires { get; }
    public int? DaysLeft { get; }
    public string? Subject { get; }
    public string? LastError { get; }
    public CertificateProvider Provider { get; set; }
    public bool AutoRenew { get; set; }
}
