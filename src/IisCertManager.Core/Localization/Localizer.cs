/*
 * Gives the Polish or English text of a UI string key. The language passed to the constructor is
 * fixed for the instance's lifetime. Every key maps to a two-element array, and the array index is
 * picked once from that language. ServiceState reuses the same table for service states by
 * building its key from the enum member's name.
 */
using IisCertManager.Core.Models;

namespace IisCertManager.Core.Localization;

public sealed class Localizer(string language)
{
    // Each key: Polish text, then English text.
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["AppTitle"] = ["IIS Certificate Manager", "IIS Certificate Manager"],
        ["Refresh"] = ["Odśwież", "Refresh"],
        ["IssueNow"] = ["Wystaw teraz", "Issue now"],
        ["SaveSettings"] = ["Zapisz ustawienia", "Save settings"],
        ["Settings"] = ["Ustawienia", "Settings"],
        ["Language"] = ["Język", "Language"],
        ["ContactEmail"] = ["E-mail kontaktowy ACME", "ACME contact email"],
        ["ZeroSslApiKey"] = ["Klucz API ZeroSSL", "ZeroSSL API key"],
        ["ServiceStatus"] = ["Usługa odnawiania", "Renewal service"],
        ["ServiceStart"] = ["Uruchom usługę", "Start service"],
        ["ServiceStop"] = ["Zatrzymaj usługę", "Stop service"],
        ["LetsEncryptInfo"] = [
            "Let's Encrypt: bezpłatne certyfikaty na 90 dni, wystarczy e-mail kontaktowy.",
            "Let's Encrypt: free 90-day certificates; only a contact email is needed."],
        ["ZeroSslInfo"] = [
            "ZeroSSL: wymaga klucza API z konta ZeroSSL; dane EAB są pobierane automatycznie.",
            "ZeroSSL: needs the API key of a ZeroSSL account; EAB credentials are fetched automatically."],
        ["ServiceInfo"] = [
            "Usługa Windows \"IIS Cert Manager\" co 6 godzin odnawia certyfikaty z włączonym autoodnawianiem, 30 dni przed wygaśnięciem.",
            "The \"IIS Cert Manager\" Windows service renews certificates with auto-renew on every 6 hours, 30 days before they expire."],
        ["LastError"] = ["Ostatni błąd", "Last error"],
        ["Site"] = ["Witryna", "Site"],
        ["Host"] = ["Host", "Host"],
        ["Status"] = ["Stan", "Status"],
        ["Expires"] = ["Wygasa", "Expires"],
        ["DaysLeft"] = ["Pozostało dni", "Days left"],
        ["Provider"] = ["Dostawca", "Provider"],
        ["AutoRenew"] = ["Autoodnawianie", "Auto-renew"],
        ["Subject"] = ["Podmiot", "Subject"],
        ["Saved"] = ["Zapisano ustawienia.", "Settings saved."],
        ["Done"] = ["Gotowe.", "Done."],
        ["Working"] = ["Trwa praca...", "Working..."],
        ["SelectDomain"] = ["Wybierz domenę z listy.", "Select a domain in the list."],
        ["StatusMissing"] = ["Brak certyfikatu", "No certificate"],
        ["StatusValid"] = ["Ważny", "Valid"],
        ["StatusExpiring"] = ["Wygasa wkrótce", "Expiring soon"],
        ["StatusExpired"] = ["Wygasł", "Expired"],
        ["ErrorDetails"] = ["Szczegóły", "Details"],
        ["ErrorLog"] = ["Plik dziennika", "Log file"],
        ["Close"] = ["Zamknij", "Close"],
        ["ServiceUnknown"] = ["Stan nieznany", "Unknown state"],
        ["ServiceStopped"] = ["Zatrzymana", "Stopped"],
        ["ServiceStartPending"] = ["Uruchamianie", "Starting"],
        ["ServiceStopPending"] = ["Zatrzymywanie", "Stopping"],
        ["ServiceRunning"] = ["Działa", "Running"],
        ["ServiceContinuePending"] = ["Wznawianie", "Resuming"],
        ["ServicePausePending"] = ["Wstrzymywanie", "Pausing"],
        ["ServicePaused"] = ["Wstrzymana", "Paused"]
    };

    /// <summary>
    /// Only "en", in any letter case, selects English (index 1). Any other value, such as "pl",
    /// "en-US" or null, selects Polish.
    /// </summary>
    private readonly int _index = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

    /// <summary>
    /// A key missing from the table is returned unchanged, so an unknown key shows as raw text
    /// instead of throwing.
    /// </summary>
    public string this[string key] => Texts.TryGetValue(key, out string[]? texts) ? texts[_index] : key;

    /// <summary>
    /// The key is built from the enum member's name: StartPending becomes "ServiceStartPending",
    /// which gives "Uruchamianie" or "Starting". Every named ManagedServiceState member has an
    /// entry here. An unnamed value such as (ManagedServiceState)9 gives "Service9", which falls
    /// back to the key itself.
    /// </summary>
    public string ServiceState(ManagedServiceState state) => this["Service" + state];
}
