using System.Net;
using System.Net.Sockets;
using LorraVan.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraVan.Tests;

/// <summary>
/// A copy of the stub patch host's sample content served on a free loopback port, and an empty install
/// folder that AuraAppData.Root points at, as the launcher's own folder is.
/// </summary>
internal sealed class StubPatchHost : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "wellenix-tests", Guid.NewGuid().ToString("N"));

    public StubPatchHost(bool withNews = true)
    {
        Content = Path.Combine(_root, "host");
        Install = Path.Combine(_root, "install");
        CopyTree(Path.Combine(AppContext.BaseDirectory, "sample"), Content);
        if (!withNews)
            File.Delete(Path.Combine(Content, "news.json"));
        Directory.CreateDirectory(Install);
        AuraAppData.Root = Install;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new PatchServer(Content, port);
        Server.Start();
        ManifestUrl = $"http://127.0.0.1:{port}/patch/manifest.json";
        File.WriteAllText(AuraAppData.SettingsPath, "{\"ManifestUrl\": \"" + ManifestUrl + "\"}");
    }

    public string Content { get; }
    public string Install { get; }
    public string ManifestUrl { get; }
    public PatchServer Server { get; }

    public string ClientFile(string relative) => Path.Combine(Content, "client", relative);

    public string InstalledFile(string relative) => Path.Combine(Install, relative);

    /// <summary>The file requests (not manifest or news) the host has answered since the last call.</summary>
    public List<string> TakeFileRequests()
    {
        var taken = new List<string>();
        while (Server.Requests.TryDequeue(out var request))
        {
            if (!request.Contains("/manifest.json") && !request.Contains("/news.json"))
                taken.Add(request);
        }

        return taken;
    }

    /// <summary>PatchEngine.RunAsync on the install folder with the settings the launcher would load.</summary>
    public List<PatchProgress> Run(bool forceRepairAll = false)
    {
        var reports = new Reports();
        PatchEngine.RunAsync(Install, PatchEngine.LoadSettings(Install), reports, CancellationToken.None, forceRepairAll)
            .GetAwaiter().GetResult();
        return reports.All;
    }

    public void Dispose()
    {
        Server.Dispose();
        AuraAppData.Root = AppContext.BaseDirectory;
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>Collects reports as they are made; download tasks report from several threads.</summary>
    private sealed class Reports : IProgress<PatchProgress>
    {
        public List<PatchProgress> All { get; } = [];

        public void Report(PatchProgress value)
        {
            lock (All)
                All.Add(value);
        }
    }
}
