/*
 * Runs the main window of a desktop tool that lists domains found by an IIS scan, edits stored
 * settings, requests certificates for a chosen domain and starts or stops a Windows service. Event
 * handlers call a small set of async helpers that share the window's fields: _settings holds the
 * loaded settings, _localizer is rebuilt from its language, and _serviceStatus holds the last
 * service query. Settings must be loaded before localization is applied, because the localizer
 * comes from the stored language. Long operations disable the controls through SetBusy, and
 * failures go through ShowError, which logs them and opens a dialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using IisCertManager.Core.Localization;
using IisCertManager.Core.Models;
using IisCertManager.Core.Services;

namespace IisCertManager.Gui;

public partial class MainWindow : Window
{
    private readonly SettingsRepository _settingsRepository = new();
    private readonly ErrorLogService _errorLogService = new();
    private readonly IisDiscoveryService _discoveryService;
    private readonly AcmeCertificateManager _certificateManager;
    private readonly WindowsServiceControlService _serviceControl = new();
    /// <summary>
    /// Starts as a "pl" localizer, so any text shown before the first load uses that language.
    /// </summary>
    private Localizer _localizer = new("pl");
    private AppSettings _settings = new();
    /// <summary>
    /// Stays null until the first status query; until then the toggle button is disabled.
    /// </summary>
    private ManagedServiceStatus? _serviceStatus;

    public ObservableCollection<DomainRow> Domains { get; } = [];
    public CertificateProvider[] ProviderValues { get; } =
    [
        CertificateProvider.LetsEncrypt,
        CertificateProvider.ZeroSsl
    ];

    public MainWindow()
    {
        InitializeComponent();
        // The discovery service needs the settings repository, and the certificate manager needs
        // both, so these two lines must run in this order.
        _discoveryService = new IisDiscoveryService(_settingsRepository);
        _certificateManager = new AcmeCertificateManager(_settingsRepository, _discoveryService);
        DataContext = this;
        // Each new grid selection shows that row's last error in the error box.
        DomainsGrid.SelectionChanged += (_, _) => UpdateLastError();
        Loaded += MainWindow_Loaded;
    }

    private string _brandUrl = "https://www.brand-pl.example";

    public DomainRow? SelectedDomain => DomainsGrid.SelectedItem as DomainRow;

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Loads settings before localizing, because the localizer's language comes from the loaded
        // settings.
        await LoadSettingsAsync();
        ApplyLocalization();
        await RefreshServiceStatusAsync();
        await RefreshDomainsAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshServiceStatusAsync();
        await RefreshDomainsAsync();
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveSettingsAsync();
        // Saving may change the language, so labels are re-applied and rows rebuilt with the new
        // localizer.
        ApplyLocalization();
        await RefreshDomainsAsync();
        StatusText.Text = _localizer["Saved"];
    }

    private async void ServiceToggleButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            // Re-queries first so the choice between stop and start uses the current state; with
            // no status or CanStop false, a start is attempted.
            await RefreshServiceStatusAsync();
            var result = _serviceStatus?.CanStop == true
                ? await _serviceControl.StopAsync()
                : await _serviceControl.StartAsync();

            if (!result.Success)
            {
                // The result message serves as both the dialog title and its text, and the details
                // fall back to the message when absent.
                ShowError(result.Message, result.Message, result.Details ?? result.Message);
            }

            await RefreshServiceStatusAsync();
            StatusText.Text = result.Success ? _localizer["Done"] : result.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            ShowError("Service control failed", ex.Message, ex.ToString());
        }
        finally
        {
            // Re-enabling recomputes the toggle from the refreshed _serviceStatus, so it stays
            // disabled if the service can neither start nor stop.
            SetBusy(false);
        }
    }

    private void BrandLogoButton_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_brandUrl)
        {
            UseShellExecute = true
        });
    }

    private async void IssueNowButton_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedDomain;
        if (row is null)
        {
            MessageBox.Show(_localizer["SelectDomain"], _localizer["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetBusy(true);
        try
        {
            // Saves first so the request sees the form's current email, API key and each row's
            // provider and auto-renew choice.
            await SaveSettingsAsync();
            // Created on the UI thread, so the Progress callback posts each message back to that
            // thread before it sets StatusText.
            var progress = new Progress<string>(message => StatusText.Text = message);
            var result = await _certificateManager.RequestCertificateAsync(
                new CertificateRequestOptions
                {
                    DomainKey = row.Key,
                    Provider = row.Provider,
                    AutoRenew = row.AutoRenew,
                    RequestWildcard = false
                },
                progress);

            if (result.Success)
            {
                // On success, any non-blank details appear after a blank line under the message.
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(result.Details)
                        ? result.Message
                        : $"{result.Message}{Environment.NewLine}{Environment.NewLine}{result.Details}",
                    _localizer["AppTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                ShowError(result.Message, result.Message, result.Details ?? result.Message);
            }

            // Reloads stored settings and rescans, so the grid shows the domain's state after the
            // request.
            await LoadSettingsAsync();
            await RefreshDomainsAsync();
            // Runs after the refresh, which had set StatusText to "Done", so the request's own
            // outcome is the final text.
            StatusText.Text = result.Success ? _localizer["Done"] : result.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            ShowError("Certificate operation failed", ex.Message, ex.ToString());
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task LoadSettingsAsync()
    {
        // Replaces the whole settings object, then pushes its values into the language, email and
        // API key controls.
        _settings = await _settingsRepository.LoadAsync();
        _localizer = new Localizer(_settings.Language);
        LanguageBox.SelectedValue = _settings.Language;
        ContactEmailBox.Text = _settings.ContactEmail;
        ZeroSslApiKeyBox.Password = _settingsRepository.GetZeroSslApiKey(_settings);
    }

    private async Task SaveSettingsAsync()
    {
        // Falls back to "pl" when no language is selected.
        _settings.Language = LanguageBox.SelectedValue as string ?? "pl";
        _settings.ContactEmail = ContactEmailBox.Text.Trim();
        // The ordinal comparison means the key is written back only when the password box differs
        // from the stored key, even by case.
        if (!string.Equals(_settingsRepository.GetZeroSslApiKey(_settings), ZeroSslApiKeyBox.Password, StringComparison.Ordinal))
        {
            _settingsRepository.SetZeroSslApiKey(_settings, ZeroSslApiKeyBox.Password);
        }

        // Copies each row's provider and auto-renew choice into that domain's stored settings, and
        // always forces wildcard requests off.
        foreach (var row in Domains)
        {
            var settings = _settingsRepository.GetDomainSettings(_settings, row.Key);
            settings.Provider = row.Provider;
            settings.AutoRenew = row.AutoRenew;
            settings.RequestWildcard = false;
        }

        await _settingsRepository.SaveAsync(_settings);
        // Rebuilt after saving because the language may have changed; callers apply the new text
        // afterwards.
        _localizer = new Localizer(_settings.Language);
    }

    private async Task RefreshDomainsAsync()
    {
        SetBusy(true);
        try
        {
            StatusText.Text = _localizer["Working"];
            var domains = await _discoveryService.GetDomainsAsync();
            // The collection is cleared only after the scan succeeds, so a failed scan leaves the
            // previous rows in place.
            Domains.Clear();
            foreach (var domain in domains)
            {
                // Each row is built with the current localizer, so its text follows the language
                // in effect at refresh time.
                Domains.Add(new DomainRow(domain, _localizer));
            }

            StatusText.Text = _localizer["Done"];
            UpdateLastError();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            ShowError("IIS scan failed", ex.Message, ex.ToString());
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RefreshServiceStatusAsync()
    {
        try
        {
            var status = await _serviceControl.GetStatusAsync();
            _serviceStatus = status;
            UpdateServiceStatusView();
        }
        catch (Exception ex)
        {
            // A failed query is stored as an Unknown status carrying the exception text, and the
            // toggle is disabled.
            _serviceStatus = new ManagedServiceStatus
            {
                State = ManagedServiceState.Unknown,
                Details = ex.ToString()
            };
            ServiceStatusValueText.Text = $"{_localizer.ServiceState(ManagedServiceState.Unknown)}: {ex.Message}";
            ServiceStatusValueText.Foreground = System.Windows.Media.Brushes.DimGray;
            ServiceToggleButton.Content = _localizer["ServiceStart"];
            ServiceToggleButton.IsEnabled = false;
        }
    }

    private void ApplyLocalization()
    {
        ApplyBranding();
        RefreshButton.Content = _localizer["Refresh"];
        IssueNowButton.Content = _localizer["IssueNow"];
        SaveSettingsButton.Content = _localizer["SaveSettings"];
        SettingsTitle.Text = _localizer["Settings"];
        LanguageLabel.Text = _localizer["Language"];
        ContactEmailLabel.Text = _localizer["ContactEmail"];
        ZeroSslApiKeyLabel.Text = _localizer["ZeroSslApiKey"];
        ServiceControlTitle.Text = _localizer["ServiceStatus"];
        // Re-renders the service state text and toggle caption in the new language.
        UpdateServiceStatusView();
        LetsEncryptInfoText.Text = _localizer["LetsEncryptInfo"];
        ZeroSslInfoText.Text = _localizer["ZeroSslInfo"];
        ServiceInfoText.Text = _localizer["ServiceInfo"];
        LastErrorTitle.Text = _localizer["LastError"];
        SiteColumn.Header = _localizer["Site"];
        HostColumn.Header = _localizer["Host"];
        StatusColumn.Header = _localizer["Status"];
        ExpiresColumn.Header = _localizer["Expires"];
        DaysColumn.Header = _localizer["DaysLeft"];
        ProviderColumn.Header = _localizer["Provider"];
        AutoRenewColumn.Header = _localizer["AutoRenew"];
        SubjectColumn.Header = _localizer["Subject"];
    }

    private void UpdateLastError()
    {
        LastErrorBox.Text = SelectedDomain?.LastError ?? string.Empty;
    }

    private void ApplyBranding()
    {
        Title = _localizer["AppTitle"];
        TitleText.Text = _localizer["AppTitle"];

        // Only the code "en", compared without regard to case, picks the English link and logo;
        // every other language uses the "pl" ones.
        var isEnglish = string.Equals(_settings.Language, "en", StringComparison.OrdinalIgnoreCase);
        _brandUrl = isEnglish ? "https://www.brand-en.example" : "https://www.brand-pl.example";
        var logoFile = isEnglish ? "logo-syrolin-net.png" : "logo-syrolin-pl.png";
        var logoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", logoFile);
        // A missing logo file is skipped, and the previous image stays.
        if (System.IO.File.Exists(logoPath))
        {
            BrandLogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath, UriKind.Absolute));
        }
    }

    private void UpdateServiceStatusView()
    {
        // With no status yet, the view shows Unknown in gray with a disabled Start button.
        if (_serviceStatus is null)
        {
            ServiceStatusValueText.Text = _localizer.ServiceState(ManagedServiceState.Unknown);
            ServiceStatusValueText.Foreground = System.Windows.Media.Brushes.DimGray;
            ServiceToggleButton.Content = _localizer["ServiceStart"];
            ServiceToggleButton.IsEnabled = false;
            return;
        }

        ServiceStatusValueText.Text = _localizer.ServiceState(_serviceStatus.State);
        // Running shows green, Stopped or Paused red, the two pending states orange, and any other
        // state gray.
        ServiceStatusValueText.Foreground = _serviceStatus.State switch
        {
            ManagedServiceState.Running => System.Windows.Media.Brushes.SeaGreen,
            ManagedServiceState.Stopped or ManagedServiceState.Paused => System.Windows.Media.Brushes.Firebrick,
            ManagedServiceState.StartPending or ManagedServiceState.StopPending => System.Windows.Media.Brushes.DarkOrange,
            _ => System.Windows.Media.Brushes.DimGray
        };
        // The caption says Stop whenever stopping is allowed, otherwise Start; the button is
        // enabled if either action is allowed.
        ServiceToggleButton.Content = _serviceStatus.CanStop ? _localizer["ServiceStop"] : _localizer["ServiceStart"];
        ServiceToggleButton.IsEnabled = _serviceStatus.CanStart || _serviceStatus.CanStop;
    }

    private void ShowError(string title, string message, string details)
    {
        // Blank details fall back to the message, so the log and dialog always have text.
        var fullDetails = string.IsNullOrWhiteSpace(details) ? message : details;
        string? logPath = null;

        try
        {
            // A log write failure is not rethrown; its exception is appended to the details, and
            // logPath stays null.
            logPath = _errorLogService.Write(title, message, fullDetails);
        }
        catch (Exception logException)
        {
            fullDetails += $"{Environment.NewLine}{Environment.NewLine}Log write failed: {logException}";
        }

        // The "Log:" line is added only when a log path was returned.
        LastErrorBox.Text = string.IsNullOrWhiteSpace(logPath)
            ? $"{message}{Environment.NewLine}{Environment.NewLine}{fullDetails}"
            : $"{message}{Environment.NewLine}{Environment.NewLine}{fullDetails}{Environment.NewLine}{Environment.NewLine}Log: {logPath}";

        ErrorDialog.Show(this, title, message, fullDetails, logPath, _settings.Language);
    }

    private void SetBusy(bool isBusy)
    {
        RefreshButton.IsEnabled = !isBusy;
        IssueNowButton.IsEnabled = !isBusy;
        SaveSettingsButton.IsEnabled = !isBusy;
        // Leaving busy mode does not blindly enable the toggle; it stays off unless the last
        // status allows a start or a stop.
        ServiceToggleButton.IsEnabled = !isBusy && (_serviceStatus?.CanStart == true || _serviceStatus?.CanStop == true);
        DomainsGrid.IsEnabled = !isBusy;
        // Only entering busy mode sets the status text; leaving it keeps whatever the caller
        // wrote.
        if (isBusy)
        {
            StatusText.Text = _localizer["Working"];
        }
    }
}
