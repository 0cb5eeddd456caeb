/*
 * Modal error window that shows a message, its details and a log path. Static Show fills the
 * labels in the given language and blocks until the window closes.
 */
using System.Windows;
using IisCertManager.Core.Localization;

namespace IisCertManager.Gui;

public partial class ErrorDialog : Window
{
    /// <summary>
    /// Private, so the window is created only through Show.
    /// </summary>
    private ErrorDialog()
    {
        InitializeComponent();
    }

    public static void Show(Window owner, string title, string message, string details, string? logPath, string language)
    {
        var localizer = new Localizer(language);
        var dialog = new ErrorDialog
        {
            Owner = owner,
            Title = title
        };
        dialog.MessageText.Text = message;
        dialog.DetailsLabel.Text = localizer["ErrorDetails"];
        dialog.DetailsBox.Text = details;
        dialog.LogPathLabel.Text = localizer["ErrorLog"];
        // A null path leaves the box empty.
        dialog.LogPathBox.Text = logPath ?? string.Empty;
        dialog.CloseButton.Content = localizer["Close"];
        dialog.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
