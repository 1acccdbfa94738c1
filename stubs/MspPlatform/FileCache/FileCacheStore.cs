// Replacement of the maker's file cache service (the cache itself): files are fetched into the
// cache folder (the cacheBasePath setting) and kept by id, as <cacheBasePath>/<id>/content with the
// URL they came from in <cacheBasePath>/<id>/url. A local path or file:// URL is copied; http(s) on
// 127.0.0.1 or localhost is downloaded (through the proxy of the updateServerUrl setting when one is
// set); any other URL is not fetched from the internet but looked up by its file name in the
// repository source, the sisServerUrl setting (a folder, a file:// URL or an http URL on
// 127.0.0.1). Settings: the cache agent's settings file (PME_CACHE_AGENT_SETTINGS, see
// CacheAgentSettings.cs).
using System;
using System.IO;
using System.Net;
using FileCacheServiceAgent.Administration.Client;

namespace FileCacheServiceAgent.Interface.Client
{
    /// <summary>
    /// The cache folder and the fetching of files into it.
    /// </summary>
    internal static class FileCacheStore
    {
        /// <summary>
        /// The cached file of an id, whether or not it is there.
        /// </summary>
        public static string ContentPath(CacheAgentSettings settings, string id) =>
            Path.Combine(settings.CacheBasePath, id, "content");

        public static bool IsCached(CacheAgentSettings settings, string id) => File.Exists(ContentPath(settings, id));

        /// <summary>
        /// The URL the id was last submitted with, or null.
        /// </summary>
        public static string RememberedUrl(CacheAgentSettings settings, string id)
        {
            var path = Path.Combine(settings.CacheBasePath, id, "url");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Fetches the URL into the cache under the id and, unless told not to, remembers the URL;
        /// throws when it can't.
        /// </summary>
        public static void Fetch(CacheAgentSettings settings, string id, string url, bool remember = true)
        {
            var folder = Path.Combine(settings.CacheBasePath, id);
            Directory.CreateDirectory(folder);
            if (remember)
            {
                File.WriteAllText(Path.Combine(folder, "url"), url);
            }
            // Fetched to a part file first, so the id never shows a half-written file.
            var part = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
            try
            {
                if (IsLocalOrLoopback(url))
                {
                    FetchLocalOrLoopback(settings, url, part);
                }
                else
                {
                    var name = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                        ? Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath))
                        : Path.GetFileName(url);
                    FetchLocalOrLoopback(settings, InSource(settings, name), part);
                }
                var content = ContentPath(settings, id);
                if (File.Exists(content))
                {
                    File.Delete(content);
                }
                try
                {
                    File.Move(part, content);
                }
                catch (IOException) when (File.Exists(content))
                {
                    // Another fetch of the same id finished first.
                }
            }
            finally
            {
                if (File.Exists(part))
                {
                    File.Delete(part);
                }
            }
        }

        /// <summary>
        /// Fetches the file of that name from the repository source into the cache under the id.
        /// Its place in the source is not remembered, so a later fetch looks in the source as it
        /// is set then.
        /// </summary>
        public static void FetchFromSource(CacheAgentSettings settings, string id, string name) =>
            Fetch(settings, id, InSource(settings, name), false);

        /// <summary>
        /// Where a file of that name sits in the repository source.
        /// </summary>
        private static string InSource(CacheAgentSettings settings, string name)
        {
            var source = settings.SisServerUrl;
            if (string.IsNullOrEmpty(source))
            {
                throw new InvalidOperationException("No repository source (sisServerUrl) is set");
            }
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return source.TrimEnd('/') + "/" + Uri.EscapeDataString(name);
            }
            if (source.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                source = new Uri(source).LocalPath;
            }
            return Path.Combine(source, name);
        }

        private static bool IsLocalOrLoopback(string url)
        {
            if (Path.IsPathRooted(url))
            {
                return true;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }
            return uri.IsFile || ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.IsLoopback);
        }

        /// <summary>
        /// Copies a local file, or downloads from 127.0.0.1 or localhost; anything else is refused.
        /// </summary>
        private static void FetchLocalOrLoopback(CacheAgentSettings settings, string url, string destination)
        {
            if (Path.IsPathRooted(url))
            {
                File.Copy(url, destination, true);
                return;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                throw new ArgumentException($"[{url}] is neither a full path nor a URL");
            }
            if (uri.IsFile)
            {
                File.Copy(uri.LocalPath, destination, true);
                return;
            }
            if ((uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || !uri.IsLoopback)
            {
                throw new NotSupportedException($"[{url}] is not on this machine; only local files and http on 127.0.0.1 are fetched");
            }
            using (var client = new WebClient())
            {
                client.Proxy = Proxy(settings);
                client.DownloadFile(uri, destination);
            }
        }

        /// <summary>
        /// The proxy of the updateServerUrl setting ("user:password@host:port"), or none.
        /// </summary>
        private static IWebProxy Proxy(CacheAgentSettings settings)
        {
            CacheAgentSettings.ParseProxy(settings.UpdateServerUrl, out var host, out var port, out var user, out var password);
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }
            var proxy = new WebProxy(string.IsNullOrEmpty(port) ? host : host + ":" + port);
            if (!string.IsNullOrEmpty(user))
            {
                proxy.Credentials = new NetworkCredential(user, password);
            }
            return proxy;
        }
    }
}
