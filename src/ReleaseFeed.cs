/*
 * Finds the release to install and fetches its files. Open tries, in order, a cached signed index
 * on disk, the signed index from the update server sent as a conditional request with the cached
 * ETag, the cached release again if the server is unreachable, and finally a signed manifest in a
 * local releases folder. Every source passes through Verify, which checks an RSA signature over
 * the manifest bytes before parsing them. Remember caches a freshly downloaded index. Stage then
 * produces each file from the local folder, a delta against the installed copy or a full gzip
 * download, and checks its hash against the release entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class ReleaseFeed
{
    /// <summary>
    /// An UpdateUrl app setting, if present, replaces the built-in address. It is the base for the
    /// index, file and delta URLs, so it needs a trailing slash, or relative resolution drops its
    /// last segment.
    /// </summary>
    private static readonly string StableUrl =
        System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"] ?? "https://updates.example/client-updates/";
    private const string IndexName = "stable.bin";
    /// <summary>
    /// 3 MiB caps both the cached index file and the decompressed downloaded index.
    /// </summary>
    private const int IndexLimit = 3 * 1024 * 1024;

    /// <summary>
    /// Set only for the local fallback release, in which case Stage copies files from it instead of
    /// downloading them.
    /// </summary>
    private readonly string localDirectory;
    /// <summary>
    /// Set only when a fresh index was downloaded; Remember writes it to the cache, so a 304 or a
    /// cached result leaves the cache file as it is.
    /// </summary>
    private readonly Envelope index;
    /// <summary>
    /// Null for the local fallback, which builds no server URLs.
    /// </summary>
    private readonly Uri remoteDirectory;
    internal readonly Release Release;

    private ReleaseFeed(Release release, string localDirectory, Uri remoteDirectory, Envelope index)
    {
        Release = release;
        this.localDirectory = localDirectory;
        this.remoteDirectory = remoteDirectory;
        this.index = index;
    }

    private static string CachePath
    {
        get { return ClientFiles.Safe(ClientFiles.Root, "Data/DrareNix/online-release.json"); }
    }

    /// <summary>
    /// With refresh false, any failure reading or verifying the cache propagates. With refresh
    /// true, a bad cache is discarded and the server is tried.
    /// </summary>
    internal static ReleaseFeed Open(bool refresh, Action<string> progress)
    {
        var remote = new Uri(StableUrl);
        var cache = CachePath;
        Envelope cached = null;
        Release cachedRelease = null;
        if (System.IO.File.Exists(cache))
        {
            try
            {
                if (new System.IO.FileInfo(cache).Length > IndexLimit) throw new System.IO.InvalidDataException("Invalid update cache size.");
                cached = ReadIndex(System.IO.File.ReadAllText(cache));
                cachedRelease = Verify(cached);
            }
            catch (System.IO.IOException)
            {
                if (!refresh) throw;
            }
            catch (System.IO.InvalidDataException)
            {
                if (!refresh) throw;
            }
            catch (ArgumentException)
            {
                if (!refresh) throw;
            }
            catch (FormatException)
            {
                if (!refresh) throw;
            }
            catch (InvalidOperationException)
            {
                if (!refresh) throw;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                if (!refresh) throw;
            }
            if (cachedRelease == null)
            {
                // Dropping the envelope also drops its ETag, so the next request asks for the full
                // index rather than a 304.
                cached = null;
                progress("Refreshing the local update index");
            }
        }
        if (refresh)
        {
            progress("Checking for online updates");
            try
            {
                Envelope current;
                using (var response = Request(new Uri(remote, IndexName), cached == null ? null : cached.entityTag))
                {
                    // On 304 the cached release is reused and index stays null, so Remember
                    // rewrites nothing.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotModified && cachedRelease != null)
                        return new ReleaseFeed(cachedRelease, null, remote, null);
                    using (var webStream = response.GetResponseStream())
                    using (var decoded = new System.IO.Compression.GZipStream(webStream, System.IO.Compression.CompressionMode.Decompress))
                    using (var output = new System.IO.MemoryStream())
                    {
                        // The limit applies to decompressed bytes, so a small compressed body
                        // cannot expand past 3 MiB.
                        CopyLimited(decoded, output, IndexLimit);
                        current = ReadIndex(System.Text.Encoding.UTF8.GetString(output.ToArray()));
                        // The ETag is kept in the envelope, so Remember caches it for the next
                        // conditional request.
                        current.entityTag = response.Headers[System.Net.HttpResponseHeader.ETag];
                    }
                }
                var release = Verify(current);
                // Rejects a validly signed index whose version is lower than the cached one, so an
                // older signed index cannot roll back the cached release; an unparsable version
                // throws.
                if (cachedRelease != null && Version.Parse(release.version) < Version.Parse(cachedRelease.version))
                    throw new System.IO.InvalidDataException("The update server returned an older signed release.");
                return new ReleaseFeed(release, null, remote, current);
            }
            catch (System.Net.WebException)
            {
                // A recently verified local index should keep the game usable when the public CDN is unavailable.
                progress("Update server unavailable. Checking installed files");
            }
        }
        // Reached when refresh was false or the server was unreachable; the cached release wins
        // over the local fallback.
        if (cachedRelease != null) return new ReleaseFeed(cachedRelease, null, remote, null);
        var launcherDirectory = new System.IO.DirectoryInfo(ClientFiles.Root);
        var releaseProject = launcherDirectory.Parent;
        // When the launcher sits in Client under "DalnoTec 1.0", step up one more level to reach
        // the release project.
        if (releaseProject != null && launcherDirectory.Name.Equals("Client", StringComparison.OrdinalIgnoreCase) &&
            releaseProject.Name.Equals("DalnoTec 1.0", StringComparison.OrdinalIgnoreCase)) releaseProject = releaseProject.Parent;
        if (releaseProject == null) throw new System.IO.IOException("Unable to reach the DalnoTec update server.");
        var fallbackDirectory = System.IO.Path.Combine(releaseProject.FullName, "Releases", "GRAND MU", "Client");
        var fallbackManifest = System.IO.Path.Combine(fallbackDirectory, "stable.json");
        if (!System.IO.File.Exists(fallbackManifest)) throw new System.IO.IOException("Unable to reach the DalnoTec update server. Reconnect and try again.");
        // The raw manifest bytes are base64-encoded so Verify can treat them exactly like a
        // downloaded envelope.
        var fallback = Verify(new Envelope
        {
            manifest = Convert.ToBase64String(System.IO.File.ReadAllBytes(fallbackManifest)),
            signature = System.IO.File.ReadAllText(System.IO.Path.Combine(fallbackDirectory, "stable.sig"))
        });
        // Files are then copied from a subfolder named after the release version, and the remote
        // directory stays null.
        return new ReleaseFeed(fallback, ClientFiles.Safe(fallbackDirectory, fallback.version), null, null);
    }

    internal void Remember()
    {
        if (index == null) return;
        var cache = CachePath;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cache));
        // Writing to a uniquely named temporary file first and then swapping it in with Replace or
        // Move means a failed write does not leave a partial cache file; the finally removes the
        // temporary file if the swap did not happen, and File.Delete ignores a missing file.
        var replacement = cache + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            System.IO.File.WriteAllText(replacement, ClientFiles.Json.Serialize(index));
            if (System.IO.File.Exists(cache)) System.IO.File.Replace(replacement, cache, null);
            else System.IO.File.Move(replacement, cache);
        }
        finally { System.IO.File.Delete(replacement); }
    }

    internal void Stage(ReleaseFile file, string basis, string basisHash, string destination)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
        // File.Copy without overwrite throws if the destination already exists.
        if (localDirectory != null) System.IO.File.Copy(ClientFiles.Safe(localDirectory, file.path), destination);
        else
        {
            // Very large changed files usually retain a valid compressed range for small edits. Use it only
            // for such files: the full archive remains smaller for ordinary small-file updates.
            if (basisHash != null && new System.IO.FileInfo(basis).Length >= FileDelta.MinimumSize && TryStageDelta(file, basis, basisHash, destination)) return;
            // Full files are addressed by their own hash and may decompress to at most
            // FileDelta.MaximumSize, 512 MiB.
            var url = new Uri(remoteDirectory, "files/" + file.sha256 + ".bin");
            // CreateNew fails if the destination exists, which is why TryStageDelta deletes its
            // partial output before returning false.
            using (var response = Request(url))
            using (var stream = response.GetResponseStream())
            using (var decoded = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
            using (var output = new System.IO.FileStream(destination, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                CopyLimited(decoded, output, FileDelta.MaximumSize);
        }
        // Final check for local copies and full downloads; the delta path returns earlier after
        // its own identical check.
        if (!string.Equals(ClientFiles.Hash(destination), file.sha256, StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("Update file failed verification: " + file.path);
    }

    private bool TryStageDelta(ReleaseFile file, string basis, string basisHash, string destination)
    {
        // The delta is keyed by both the target and the basis hashes, so it is only fetched for
        // the exact installed version.
        var url = new Uri(remoteDirectory, "deltas/" + file.sha256 + "/" + basisHash + ".bin");
        try
        {
            using (var response = Request(url))
            using (var stream = response.GetResponseStream())
            using (var delta = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
            using (var input = System.IO.File.OpenRead(basis))
            using (var output = new System.IO.FileStream(destination, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                FileDelta.Apply(input, delta, output);
            if (string.Equals(ClientFiles.Hash(destination), file.sha256, StringComparison.Ordinal)) return true;
        }
        catch (System.Net.WebException) { }
        catch (System.IO.IOException) { }
        catch (System.IO.InvalidDataException) { }
        // Any failed attempt, including a hash mismatch, removes the destination so Stage can
        // create it anew for the full download; exception types other than these three propagate.
        System.IO.File.Delete(destination);
        return false;
    }

    private static System.Net.HttpWebResponse Request(Uri uri, string entityTag = null)
    {
        // The OR adds TLS 1.2 while keeping protocols already enabled.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
        // Redirects are not followed, so a 3xx status other than an expected 304 ends as an error.
        request.AllowAutoRedirect = false;
        // 12 seconds to get the response and 20 seconds for each read or write on the response
        // stream.
        request.Timeout = 12000;
        request.ReadWriteTimeout = 20000;
        request.UserAgent = "DalnoTec-Launcher/2";
        // Only index requests ask caches to revalidate, since file and delta URLs are addressed by
        // hash.
        if (uri.AbsolutePath.EndsWith(IndexName, StringComparison.Ordinal)) request.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
        if (!string.IsNullOrEmpty(entityTag)) request.Headers[System.Net.HttpRequestHeader.IfNoneMatch] = entityTag;
        try
        {
            var response = (System.Net.HttpWebResponse)request.GetResponse();
            // Accepts 200, and accepts 304 only when an ETag was sent; any other status becomes a
            // WebException, so callers' WebException handling applies.
            if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                (response.StatusCode == System.Net.HttpStatusCode.NotModified && entityTag != null)) return response;
            response.Dispose();
            throw new System.Net.WebException("Unexpected response from the DalnoTec update server.");
        }
        catch (System.Net.WebException exception)
        {
            // HttpWebRequest can report a 304 as a WebException, so the same 304 rule is applied
            // to the error response; other error responses are disposed before rethrowing.
            var response = exception.Response as System.Net.HttpWebResponse;
            if (response != null && response.StatusCode == System.Net.HttpStatusCode.NotModified && entityTag != null) return response;
            if (response != null) response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Counts down from limit on each read and throws once the total exceeds it, before writing the
    /// excess chunk, so exactly limit bytes are allowed. Example: with 3 MiB, 48 reads of 64 KiB
    /// bring remaining to 0, and any further byte throws.
    /// </summary>
    private static void CopyLimited(System.IO.Stream input, System.IO.Stream output, int limit)
    {
        var buffer = new byte[65536];
        int count;
        var remaining = limit;
        while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
        {
            remaining -= count;
            if (remaining < 0) throw new System.IO.InvalidDataException("Update download exceeds the allowed size.");
            output.Write(buffer, 0, count);
        }
    }

    private static Envelope ReadIndex(string json)
    {
        var parsed = ClientFiles.Json.Deserialize<Envelope>(json);
        // A JSON literal null deserializes to null, which is rejected here.
        if (parsed == null) throw new System.IO.InvalidDataException("Invalid update index.");
        return parsed;
    }

    private static Release Verify(Envelope envelope)
    {
        // The signature covers the exact decoded manifest bytes, so the manifest travels as base64
        // and is only parsed after verification; malformed base64 throws FormatException, which
        // Open handles.
        var manifest = Convert.FromBase64String(envelope.manifest);
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
        using (var key = typeof(ClientFiles).Assembly.GetManifestResourceStream("GrandReleasePublicKey"))
        using (var reader = new System.IO.StreamReader(key))
        {
            // Keeps the imported key out of the Windows key container store.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(reader.ReadToEnd());
            // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the SHA-256
            // hash of the manifest bytes.
            if (!rsa.VerifyData(manifest, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),
                    Convert.FromBase64String(envelope.signature)))
                throw new System.IO.InvalidDataException("The DalnoTec update signature is invalid.");
        }
        return ClientFiles.ValidateRelease(ClientFiles.Json.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(manifest)));
    }

    internal sealed class Envelope
    {
        public string manifest { get; set; }
        public string signature { get; set; }
        /// <summary>
        /// Not part of the signed data; it holds the server's ETag so a cached index can be
        /// revalidated.
        /// </summary>
        public string entityTag { get; set; }
    }
}
