/*
 * Tests the patch manager against a local HTTP server that serves the example's server folder,
 * with the example's ui bundle copied into a fresh game folder. Each test first loads a list, from
 * the server through Download or from the shipped Resources file. It then checks the manager's
 * queries, or loads bundles through LoadAll, which records every callback in events. PatchServer
 * logs requests and can fail chosen names once so the retry paths can be checked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xunit;
using TypeFlag = patch.PatchManager.TypeFlag;

namespace patch.Tests
{
    // Each test: a new game folder (new cache addresses) and patch server, with the example's data.
    public class PatchManagerTests : IDisposable
    {
        static readonly string examples = Path.Combine(AppContext.BaseDirectory, "../../../../examples/");

        /// <summary>
        /// This shared instance, like the process-wide current directory set below, relies on xUnit
        /// running one class's tests one at a time.
        /// </summary>
        readonly PatchManager manager = PatchManager.Instance;
        readonly PatchServer server = new PatchServer(examples + "server/");
        /// <summary>
        /// A new folder gives the built-in bundle a new file address, and the new server port gives
        /// the others new http addresses, so the in-memory cache, keyed by version and address,
        /// holds nothing from an earlier test.
        /// </summary>
        readonly string game = Directory.CreateTempSubdirectory().FullName;
        readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        public PatchManagerTests()
        {
            Environment.CurrentDirectory = game;
            Directory.CreateDirectory("StreamingAssets");
            File.Copy(examples + "StreamingAssets/ui", "StreamingAssets/ui");
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(game, true);
        }

        static string[] Names(IEnumerable<PatchFileInfo> infos)
        {
            return infos.Select(info => info.name).ToArray();
        }

        async Task<List<PatchFileInfo>> Download()
        {
            // The timeout turns an endless retry into a failed test instead of a hang.
            return await manager.DownloadInfoUncompress(server.BaseUrl).Timeout(TimeSpan.FromSeconds(20));
        }

        async Task LoadAll(IEnumerable<PatchFileInfo> infos)
        {
            var done = new TaskCompletionSource();
            Assert.True(manager.LoadFromCacheOrDownloadAll(infos,
                (info, fraction) => events.Enqueue(info.name + " " + fraction),
                bundle => events.Enqueue("success " + bundle.name),
                () =>
                {
                    events.Enqueue("allsuccess");
                    done.SetResult();
                },
                info => events.Enqueue("retry " + info.name)));
            // Throws TimeoutException if the all-success callback has not run within 20 seconds.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }

        [Fact]
        public async Task DownloadInfoUncompress_RetriesUntilTheListArrives_SortedAndStamped()
        {
            // The first list request gets a 500, so the list arrives only through the retry.
            server.FailOnce.Add("bundleinfo");

            List<PatchFileInfo> list = await Download();

            Assert.Equal(new[] { "ui", "characters", "sounds" }, Names(list));
            Assert.Equal(2, list[1].version);
            // BaseUrl is stamped without its trailing slash because PatchFileInfo.Url adds one
            // between it and the name.
            Assert.All(list, info => Assert.Equal(server.BaseUrl.TrimEnd('/'), info.BaseUrl));
            Assert.Equal(new[] { "bundleinfo no-cache", "bundleinfo no-cache" }, server.Requests);
        }

        [Fact]
        public async Task ResourcesInfoUncompress_ReadsTheShippedList_OrFalseWhenMissing()
        {
            await Download();

            // The fresh folder has no Resources, so the call returns false and empties the list
            // loaded just before.
            Assert.False(manager.ResourcesInfoUncompress());
            Assert.Empty(manager.ListPatchFileInfo);

            Directory.CreateDirectory("Resources/Bundleinfo");
            File.Copy(examples + "Resources/Bundleinfo/bundleinfo.json", "Resources/Bundleinfo/bundleinfo.json");
            Assert.True(manager.ResourcesInfoUncompress());
            Assert.Equal(new[] { "ui", "characters" }, Names(manager.ListPatchFileInfo));
            Assert.Null(manager.ListPatchFileInfo[0].BaseUrl);
        }

        [Fact]
        public async Task GetTypeList_SelectsByBuiltinAndCachedState()
        {
            await Download();
            Func<TypeFlag, bool, string[]> select = (flag, or) => Names(manager.GetTypeList(flag, or));
            // This is built before anything is cached but enumerated after the load below, which
            // shows the result is evaluated on enumeration.
            IEnumerable<PatchFileInfo> cachedLater = manager.GetTypeList(TypeFlag.Cached, false);

            // With or false an entry must match every flag, so Builtin with NoneBuiltin matches
            // nothing and no flags match all; with or true one flag is enough.
            Assert.Equal(new[] { "ui" }, select(TypeFlag.Builtin | TypeFlag.NoneCached, false));
            Assert.Empty(select(TypeFlag.Builtin | TypeFlag.NoneBuiltin, false));
            Assert.Equal(3, select(TypeFlag.Builtin | TypeFlag.NoneBuiltin, true).Length);
            Assert.Equal(3, select(0, false).Length);
            Assert.Equal(new[] { "characters", "sounds" }, select(TypeFlag.Cached | TypeFlag.NoneBuiltin, true));

            await LoadAll(new[] { manager.GetPatchFileInfo("ui"), manager.GetPatchFileInfo("characters") });

            Assert.Equal(new[] { "ui", "characters" }, Names(cachedLater));
            Assert.Equal(new[] { "ui" }, select(TypeFlag.Builtin | TypeFlag.Cached, false));
            Assert.Equal(new[] { "sounds" }, Names(manager.GetIsVersionCachedList(false)));
        }

        [Fact]
        public async Task GetPatchFileInfo_FindsTheEntry_OrNull()
        {
            List<PatchFileInfo> list = await Download();

            // The lookup returns the list's own object, and an unknown name gives null.
            Assert.Same(list[1], manager.GetPatchFileInfo("characters"));
            Assert.Null(manager.GetPatchFileInfo("maps"));
        }

        [Fact]
        public async Task GetNeedDownloadByte_LeavesOutBuiltinAndCachedEntries()
        {
            await Download();
            // 143 is characters and sounds together, leaving out the built-in ui; caching
            // characters drops its 60 bytes, leaving 83.
            Assert.Equal(143, manager.GetNeedDownloadByte());

            await LoadAll(new[] { manager.GetPatchFileInfo("characters") });

            Assert.Equal(83, manager.GetNeedDownloadByte());
        }

        [Fact]
        public async Task LoadFromCacheOrDownloadAll_LoadsEveryBundleInOrder_RetryingAFailedOne()
        {
            manager.ResourcesInfoUncompress();
            // An empty list returns false at once, and null callbacks are accepted then.
            Assert.False(manager.LoadFromCacheOrDownloadAll(new PatchFileInfo[0], null, null, null, null));

            await Download();
            server.FailOnce.Add("characters");
            // The need-download list includes the uncached built-in ui, so three bundles load.
            await LoadAll(manager.GetNeedDownloadList());

            List<string> lines = events.ToList();
            // Each bundle's final progress ends in " 1", so this shows the bundles load one after
            // another in list order, and the retry of characters comes before sounds starts.
            Assert.Equal(new[] { "ui 1", "retry characters", "characters 1", "sounds 1" },
                lines.Where(line => line.EndsWith(" 1") || line.StartsWith("retry")));
            Assert.Equal(new[] { "success ui", "success characters", "success sounds", "allsuccess" },
                lines.Where(line => line.Contains("success")));
        }

        [Fact]
        public async Task IsDonePatch_TrueOnlyAfterTheLoad()
        {
            await Download();
            Assert.False(manager.IsDonePatch);

            await LoadAll(manager.GetNeedDownloadList());

            Assert.True(manager.IsDonePatch);
        }
    }

    // A static file host on 127.0.0.1 at a free port; a name in FailOnce gets one 500 first.
    sealed class PatchServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly HashSet<string> FailOnce = new HashSet<string>();
        public readonly List<string> Requests = new List<string>();
        public readonly string BaseUrl;

        public PatchServer(string root)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system pick a free port, which is then released for HttpListener.
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    string name = context.Request.Url.AbsolutePath.TrimStart('/');
                    Requests.Add(name + " " + context.Request.Headers["Cache-Control"]);
                    // Remove succeeds only the first time, so each listed name fails exactly once.
                    if (FailOnce.Remove(name))
                    {
                        context.Response.StatusCode = 500;
                    }
                    else
                    {
                        context.Response.OutputStream.Write(File.ReadAllBytes(root + name));
                    }
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
