// Plain stand-in for Microsoft.Web.Administration, IIS's own API, which is not served here and needs IIS.
// It reads and writes applicationHost.config, in IIS's format, in the folder named by IIS_STUB_ROOT
// (default /var/lib/iis-stub). Serving the sites is left to whatever serves their folders.
using System.Collections;
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

/// <summary>
/// Wraps applicationHost.config as XML: ServerManager loads it once, Site, Application, Binding and
/// the others read and write attributes of that in-memory document, and CommitChanges saves it
/// back. In IIS, State is the site's running state. Here State is read from the serverAutoStart
/// attribute, which Start and Stop write both to this document and straight to the file.
/// </summary>
public enum ObjectState
{
    Started = 1,
    Stopped = 3
}

[Flags]
public enum SslFlags
{
    None = 0,
    Sni = 1
}

public sealed class ServerManager : IDisposable
{
    internal static string ConfigFile => Path.Combine(Environment.GetEnvironmentVariable("IIS_STUB_ROOT") ?? "/var/lib/iis-stub", "applicationHost.config");

    private readonly XDocument _document = XDocument.Load(ConfigFile);

    public ServerManager()
    {
        Sites = _document.Descendants("site").Select(element => new Site(element)).ToList();
    }

    public IReadOnlyList<Site> Sites { get; }

    public void CommitChanges() => _document.Save(ConfigFile);

    public void Dispose()
    {
    }
}

public sealed class Site(XElement element)
{
    public long Id => (long)element.Attribute("id")!;
    public string Name => (string?)element.Attribute("name") ?? string.Empty;
    public ObjectState State => (bool?)element.Attribute("serverAutoStart") == false ? ObjectState.Stopped : ObjectState.Started;

    public BindingCollection Bindings
    {
        get
        {
            if (element.Element("bindings") is null)
            {
                element.Add(new XElement("bindings"));
            }

            return new BindingCollection(element.Element("bindings")!);
        }
    }

    public Dictionary<string, Application> Applications => element.Elements("application")
        .ToDictionary(application => (string)application.Attribute("path")!, application => new Application(application));

    public void Start() => SetState(true);

    public void Stop() => SetState(false);

    // IIS starts and stops a site at once and keeps its state, apart from uncommitted changes.
    private void SetState(bool started)
    {
        element.SetAttributeValue("serverAutoStart", started);
        XDocument document = XDocument.Load(ServerManager.ConfigFile);
        document.Descendants("site").First(site => (long)site.Attribute("id")! == Id).SetAttributeValue("serverAutoStart", started);
        document.Save(ServerManager.ConfigFile);
    }
}

public sealed class Application(XElement element)
{
    public Dictionary<string, VirtualDirectory> VirtualDirectories => element.Elements("virtualDirectory")
        .ToDictionary(directory => (string)directory.Attribute("path")!, directory => new VirtualDirectory(directory));
}

public sealed class VirtualDirectory(XElement element)
{
    public string PhysicalPath => (string?)element.Attribute("physicalPath") ?? string.Empty;
}

public sealed class BindingCollection(XElement element) : IEnumerable<Binding>
{
    public Binding Add(string bindingInformation, string protocol)
    {
        XElement binding = new("binding", new XAttribute("protocol", protocol), new XAttribute("bindingInformation", bindingInformation));
        element.Add(binding);
        return new Binding(binding);
    }

    public IEnumerator<Binding> GetEnumerator() => element.Elements("binding").Select(binding => new Binding(binding)).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Binding(XElement element)
{
    public string Protocol => (string?)element.Attribute("protocol") ?? string.Empty;
    public string BindingInformation => (string?)element.Attribute("bindingInformation") ?? string.Empty;
    public string Host => BindingInformation.Split(':', 3).ElementAtOrDefault(2) ?? string.Empty;

    public byte[]? CertificateHash
    {
        get => element.Attribute("certificateHash") is { } hash ? Convert.FromHexString(hash.Value) : null;
        set => element.SetAttributeValue("certificateHash", value is null ? null : Convert.ToHexString(value));
    }

    public string? CertificateStoreName
    {
        get => (string?)element.Attribute("certificateStoreName");
        set => element.SetAttributeValue("certificateStoreName", value);
    }

    public SslFlags SslFlags
    {
        get => (SslFlags)((int?)element.Attribute("sslFlags") ?? 0);
        set => element.SetAttributeValue("sslFlags", (int)value);
    }
}
