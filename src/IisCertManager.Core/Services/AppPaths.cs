/*
 * Computes the app's data folder, by default IisCertManager under CommonApplicationData, with
 * settings.json and a logs folder inside; Ensure creates both folders.
 */
using System.IO;

namespace IisCertManager.Core.Services;

public sealed class AppPaths
{
    public AppPaths(string? baseDirectory = null)
    {
        BaseDirectory = baseDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IisCertManager");
        SettingsFile = Path.Combine(BaseDirectory, "settings.json");
        LogsDirectory = Path.Combine(BaseDirectory, "logs");
    }

    public string BaseDirectory { get; }
    public string SettingsFile { get; }
    public string LogsDirectory { get; }

    public void Ensure()
    {
        Directory.CreateDirectory(BaseDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
