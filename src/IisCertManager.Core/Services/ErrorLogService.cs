/*
 * Writes one error report as a text file in the application's logs directory and returns its path.
 * The file name joins a local timestamp, to the second, with a sanitized form of the title.
 */
using IisCertManager.Core.Models;

namespace IisCertManager.Core.Services;

public sealed class ErrorLogService(AppPaths? paths = null)
{
    private const int MaxTitleLength = 80;

    private readonly AppPaths _paths = paths ?? new AppPaths();

    public string Write(string title, string message, string details)
    {
        _paths.Ensure();
        // Invalid file-name characters become single underscores, and a run of them collapses
        // because empty pieces are dropped; for example, "install/failed" gives "install_failed".
        string safeTitle = string.Join("_", title.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safeTitle))
        {
            safeTitle = "error";
        }
        else if (safeTitle.Length > MaxTitleLength)
        {
            // Trailing dots and spaces left by the cut are trimmed, because Windows file names
            // cannot end with them.
            safeTitle = safeTitle[..MaxTitleLength].TrimEnd('.', ' ');
        }
        string fileName = $"{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{safeTitle}.log";
        string filePath = Path.Combine(_paths.LogsDirectory, fileName);

        File.WriteAllText(filePath, BuildLog(title, message, details));
        return filePath;
    }

    public string Write(Exception exception, string title = "Unhandled error")
    {
        return Write(title, exception.Message, exception.ToString());
    }

    private static string BuildLog(string title, string message, string details)
    {
        string[] lines =
        [
            $"Time: {DateTimeOffset.Now:O}",
            $"Title: {title}",
            $"Message: {message}",
            string.Empty,
            "Details:",
            details ?? string.Empty
        ];

        return string.Join(Environment.NewLine, lines);
    }
}
