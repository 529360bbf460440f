// Stand-in for the game's patch host, a static file host. It serves a content folder on
// http://127.0.0.1:<port>/patch/ only: client/ (the files as they are installed), an optional news.json,
// an optional tiers.txt ("<path> <tier>" a line; other files are tier 1) and an optional WelleNix.exe (a
// launcher build offered as the manifest's patcher). manifest.json is made from the folder at each request.
// Usage: mono PatchServer.exe <contentDir> <port>
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorraVan.Stubs;

public sealed class PatchServer : IDisposable
{
    private const string Prefix = "/patch/";
    private const string PatcherName = "WelleNix.exe";
    private const int GzipFromBytes = 1024;

    private readonly string _contentDir;
    private readonly HttpListener _listener = new();
    private volatile bool _stopped;

    public PatchServer(string contentDir, int port)
    {
        _contentDir = Path.GetFullPath(contentDir);
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}{Prefix}");
    }

    public int Port { get; }

    /// <summary>"METHOD path [range]" of every request answered, oldest first.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public static void Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: PatchServer.exe <contentDir> <port>");
            Environment.ExitCode = 2;
            return;
        }

        using var server = new PatchServer(args[0], port);
        server.Start();
        Console.WriteLine($"Serving {server._contentDir} on http://127.0.0.1:{port}{Prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "PatchServer" }.Start();
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Close();
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception) when (_stopped)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var range = request.Headers["Range"];
            var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            Requests.Enqueue($"{request.HttpMethod} {path} {range}".TrimEnd());
            Console.WriteLine($"{request.HttpMethod} {path} {range}".TrimEnd());

            var body = request.HttpMethod is "GET" or "HEAD" && path.StartsWith(Prefix, StringComparison.Ordinal)
                ? Find(path.Substring(Prefix.Length))
                : null;
            if (body == null)
            {
                response.StatusCode = 404;
                return;
            }

            long start = 0;
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith("-", StringComparison.Ordinal) &&
                long.TryParse(range.Substring(6, range.Length - 7), out start))
            {
                if (start >= body.Length)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{body.Length}";
                    return;
                }

                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{body.Length - 1}/{body.Length}";
            }

            response.ContentType = path.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
            response.ContentLength64 = body.Length - start;
            if (request.HttpMethod == "GET")
                response.OutputStream.Write(body, (int)start, (int)(body.Length - start));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            response.StatusCode = 500;
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>The bytes served at /patch/{relative}, or null for 404.</summary>
    private byte[]? Find(string relative)
    {
        if (relative.Split('/').Any(segment => segment is "" or "." or ".."))
            return null;
        switch (relative)
        {
            case "manifest.json":
                return BuildManifest();
            case "news.json":
            case PatcherName:
                return ReadIfExists(Path.Combine(_contentDir, relative));
        }

        var client = Path.Combine(_contentDir, "client");
        var plain = ReadIfExists(Path.Combine(client, relative));
        if (plain != null)
            return plain;
        if (!relative.EndsWith(".gz", StringComparison.Ordinal))
            return null;
        var source = ReadIfExists(Path.Combine(client, relative.Substring(0, relative.Length - 3)));
        return source == null ? null : Gzip(source);
    }

    private byte[] BuildManifest()
    {
        var client = Path.Combine(_contentDir, "client");
        var tiers = ReadTiers();
        var files = new List<Dictionary<string, object>>();
        var tagLines = new List<string>();
        var paths = Directory.Exists(client) ? Directory.GetFiles(client, "*", SearchOption.AllDirectories) : [];
        foreach (var full in paths.OrderBy(p => p, StringComparer.Ordinal))
        {
            var relative = full.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            var bytes = File.ReadAllBytes(full);
            var entry = Describe(relative, bytes);
            entry["tier"] = tiers.TryGetValue(relative, out var tier) ? tier : 1;
            if (bytes.Length >= GzipFromBytes)
            {
                entry["encoding"] = "gzip";
                entry["compressedSize"] = Gzip(bytes).Length;
            }

            files.Add(entry);
            tagLines.Add(relative + " " + entry["sha256"]);
        }

        tagLines.Sort(StringComparer.Ordinal);
        var manifest = new Dictionary<string, object>
        {
            ["_meta"] = new Dictionary<string, string> { ["patch_tag"] = Sha256(Encoding.UTF8.GetBytes(string.Join("\n", tagLines))).Substring(0, 16) },
            ["files"] = files,
        };
        var patcher = ReadIfExists(Path.Combine(_contentDir, PatcherName));
        if (patcher != null)
            manifest["patcher"] = Describe(PatcherName, patcher);
        return JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
    }

    private static Dictionary<string, object> Describe(string path, byte[] bytes) => new()
    {
        ["path"] = path,
        ["size"] = bytes.LongLength,
        ["sha256"] = Sha256(bytes),
    };

    private Dictionary<string, int> ReadTiers()
    {
        var tiers = new Dictionary<string, int>(StringComparer.Ordinal);
        var path = Path.Combine(_contentDir, "tiers.txt");
        if (!File.Exists(path))
            return tiers;
        foreach (var line in File.ReadAllLines(path))
        {
            var cut = line.Trim().LastIndexOf(' ');
            if (cut > 0 && int.TryParse(line.Trim().Substring(cut + 1), out var tier))
                tiers[line.Trim().Substring(0, cut).Trim()] = tier;
        }

        return tiers;
    }

    private static byte[]? ReadIfExists(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;

    private static byte[] Gzip(byte[] bytes)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            gzip.Write(bytes, 0, bytes.Length);
        return output.ToArray();
    }

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }
}
