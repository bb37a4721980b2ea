// Stand-in for the Unity engine: Debug writes to the console, WWW makes real http and file requests,
// Resources and Application are the game's ./Resources and ./StreamingAssets folders, and Caching
// keeps the loaded AssetBundles in memory for the run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }

    public class TextAsset
    {
        public byte[] bytes { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>
        /// The file under ./Resources whose path without extension is path, or null.
        /// </summary>
        public static object Load(string path)
        {
            // Unlike Unity, which loads assets packed into the build, this reads straight from
            // ./Resources under the current directory and wraps the bytes of any matching file as
            // a TextAsset.
            string dir = Path.Combine("Resources", Path.GetDirectoryName(path));
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string file = Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault();
            return file == null ? null : new TextAsset { bytes = File.ReadAllBytes(file) };
        }
    }

    public static class Application
    {
        public static string streamingAssetsPath
        {
            // Unlike Unity's fixed folder of the player, this is resolved against the current
            // directory at each call.
            get { return Path.GetFullPath("StreamingAssets"); }
        }
    }

    public class WWW
    {
        static readonly HttpClient client = new HttpClient();

        public byte[] bytes { get; private set; }

        // Fetches an http or file address with the headers; a failed request throws.
        internal static async Task<WWW> Fetch(string url, Dictionary<string, string> headers,
            IProgress<float> progress, CancellationToken token)
        {
            var uri = new Uri(url);
            Stream stream;
            long length;
            if (uri.IsFile)
            {
                stream = File.OpenRead(uri.LocalPath);
                length = stream.Length;
            }
            else
            {
                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                if (!response.IsSuccessStatusCode)
                {
                    response.Dispose();
                    throw new HttpRequestException(url + " : " + response.StatusCode);
                }
                stream = await response.Content.ReadAsStreamAsync(token);
                length = response.Content.Headers.ContentLength ?? 0;
            }

            var output = new MemoryStream();
            using (stream)
            {
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer, token)) > 0)
                {
                    output.Write(buffer, 0, read);
                    if (output.Length < length)
                    {
                        progress?.Report((float)output.Length / length);
                    }
                }
            }
            progress?.Report(1f);
            return new WWW { bytes = output.ToArray() };
        }

        // The bundle of url at version from the cache, else fetched into the cache.
        internal static async Task<AssetBundle> LoadFromCacheOrDownload(string url, int version,
            IProgress<float> progress, CancellationToken token)
        {
            string key = Caching.Key(url, version);
            AssetBundle bundle;
            if (Caching.bundles.TryGetValue(key, out bundle))
            {
                progress?.Report(1f);
                return bundle;
            }
            WWW www = await Fetch(url, new Dictionary<string, string>(), progress, token);
            bundle = new AssetBundle { name = Path.GetFileName(new Uri(url).LocalPath), bytes = www.bytes };
            return Caching.bundles[key] = bundle;
        }
    }

    public class AssetBundle
    {
        public string name { get; internal set; }

        internal byte[] bytes;
    }

    public static class Caching
    {
        /// <summary>
        /// Unlike Unity's cache, which stays on disk between runs, this one lasts only for the
        /// process.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, AssetBundle> bundles =
            new ConcurrentDictionary<string, AssetBundle>();

        internal static string Key(string url, int version)
        {
            return version + " " + url;
        }

        public static bool IsVersionCached(string url, int version)
        {
            return bundles.ContainsKey(Key(url, version));
        }
    }
}
