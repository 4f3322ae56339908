// Stand-in for the launcher's update server, which can't be had here. "publish" writes a signed
// release folder (the layout of the launcher's local release fallback) with the stand-in's private
// key, the pair of the launcher's embedded GrandReleasePublicKey; "serve" answers the launcher's
// requests for that folder on 127.0.0.1, with patches made by the launcher's own FileDelta.Write.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Main either runs Publish once or starts Serve and sleeps until the process is stopped, and any
/// other arguments print the usage and return 2. Serve's background thread takes each request and
/// answers it on the thread pool through Answer, which reads the path after the prefix. stable.bin
/// gives gzipped JSON holding stable.json in base64 with stable.sig, tagged by its SHA-256 so that
/// a matching If-None-Match gets 304. files/HASH.bin gives the gzipped published file with that
/// hash, and deltas/TARGET/BASIS.bin gives a gzipped FileDelta from basis to target. An unmatched
/// path or hash gets 404 and an exception gets 500. Published searches every version folder and
/// shares the Hashes cache across request threads, hashing a file again only when its last write
/// time changes.
/// </summary>
public static class UpdateServer
{
    static readonly string[] CoreNames = { "main.exe", "A27.dll", "MUCollectData.exe" };

    static int Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "publish")
        {
            Publish(args[1], args[2], args[3]);
            Console.WriteLine("Published release " + args[2] + " in " + args[3]);
            return 0;
        }
        if (args.Length == 3 && args[0] == "serve")
        {
            using (Serve(args[1], args[2]))
            {
                Console.WriteLine("Serving " + args[1] + " at " + args[2] + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
        Console.Error.WriteLine("Usage: UpdateServer publish CLIENT-FOLDER VERSION RELEASE-FOLDER\n" +
            "       UpdateServer serve RELEASE-FOLDER http://127.0.0.1:PORT/PATH/");
        return 2;
    }

    /// <summary>
    /// Copies every file of client into release/version and writes stable.json and stable.sig. The
    /// three core names go to coreFiles, the paths the launcher lists in ArchiveBasePaths to
    /// baseFiles, the rest to files.
    /// </summary>
    public static void Publish(string client, string version, string release)
    {
        var basePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = new StreamReader(typeof(FileDelta).Assembly.GetManifestResourceStream("ArchiveBasePaths")))
            for (string line; (line = reader.ReadLine()) != null; ) basePaths.Add(line);
        var files = new List<object>();
        var baseFiles = new List<object>();
        var coreFiles = new List<object>();
        string root = Path.GetFullPath(client).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string path = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            var entry = new Dictionary<string, string> { { "path", path }, { "sha256", ClientFiles.Hash(file) } };
            (CoreNames.Contains(path, StringComparer.OrdinalIgnoreCase) ? coreFiles
                : basePaths.Contains(path) ? baseFiles : files).Add(entry);
            string copy = Path.Combine(release, version, path);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy, true);
        }
        byte[] manifest = Encoding.UTF8.GetBytes(ClientFiles.Json.Serialize(new Dictionary<string, object> {
            { "realm", "GRAND MU X100" }, { "version", version }, { "files", files },
            { "baseFiles", baseFiles.Count == 0 ? null : baseFiles },
            { "coreFiles", coreFiles.Count == 0 ? null : coreFiles } }));
        File.WriteAllBytes(Path.Combine(release, "stable.json"), manifest);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-private-key.xml")));
            File.WriteAllText(Path.Combine(release, "stable.sig"), Convert.ToBase64String(rsa.SignData(manifest, "SHA256")));
        }
    }

    /// <summary>Answers requests under prefix from the release folder until the listener is disposed.</summary>
    public static IDisposable Serve(string release, string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var path = new Uri(prefix).AbsolutePath;
        new Thread(delegate ()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context, release, context.Request.Url.AbsolutePath.Substring(path.Length)); });
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Answer(HttpListenerContext context, string release, string name)
    {
        var response = context.Response;
        try
        {
            byte[] body = null;
            string[] parts = name.Split('/');
            if (name == "stable.bin")
            {
                body = Gzip(Encoding.UTF8.GetBytes(ClientFiles.Json.Serialize(new Dictionary<string, string> {
                    { "manifest", Convert.ToBase64String(File.ReadAllBytes(Path.Combine(release, "stable.json"))) },
                    { "signature", File.ReadAllText(Path.Combine(release, "stable.sig")).Trim() } })));
                string tag = "\"" + BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", "") + "\"";
                response.AddHeader("ETag", tag);
                if (context.Request.Headers["If-None-Match"] == tag) { response.StatusCode = 304; body = null; }
            }
            else if (parts.Length == 2 && parts[0] == "files" && parts[1].EndsWith(".bin"))
            {
                string file = Published(release, parts[1].Substring(0, parts[1].Length - 4));
                if (file != null) body = Gzip(File.ReadAllBytes(file));
            }
            else if (parts.Length == 3 && parts[0] == "deltas" && parts[2].EndsWith(".bin"))
            {
                string target = Published(release, parts[1]), basis = Published(release, parts[2].Substring(0, parts[2].Length - 4));
                if (target != null && basis != null)
                    using (var basisStream = File.OpenRead(basis))
                    using (var targetStream = File.OpenRead(target))
                    using (var delta = new MemoryStream())
                    {
                        FileDelta.Write(basisStream, targetStream, delta);
                        body = Gzip(delta.ToArray());
                    }
            }
            if (body == null && response.StatusCode != 304) response.StatusCode = 404;
            Console.WriteLine(response.StatusCode + " " + context.Request.Url.AbsolutePath);
            if (body != null)
            {
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            response.StatusCode = 500;
        }
        finally { response.Close(); }
    }

    /// <summary>Each published copy's hash, kept until the copy is written again.</summary>
    static readonly ConcurrentDictionary<string, KeyValuePair<DateTime, string>> Hashes =
        new ConcurrentDictionary<string, KeyValuePair<DateTime, string>>();

    /// <summary>A file with that SHA-256 from any published version, or null.</summary>
    static string Published(string release, string sha256)
    {
        foreach (string version in Directory.GetDirectories(release))
            foreach (string file in Directory.GetFiles(version, "*", SearchOption.AllDirectories))
            {
                DateTime written = File.GetLastWriteTimeUtc(file);
                KeyValuePair<DateTime, string> known;
                if (!Hashes.TryGetValue(file, out known) || known.Key != written)
                    Hashes[file] = known = new KeyValuePair<DateTime, string>(written, ClientFiles.Hash(file));
                if (string.Equals(known.Value, sha256, StringComparison.OrdinalIgnoreCase)) return file;
            }
        return null;
    }

    static byte[] Gzip(byte[] data)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }
}
