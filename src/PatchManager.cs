/*
 * Holds the list of patch bundle descriptions and drives fetching and loading those bundles. The
 * list comes either from a remote LZMA-compressed JSON info file or from a JSON text asset under
 * Resources, and is sorted with SortBySize. Query methods filter it by builtin flag and
 * version-cached state. LoadFromCacheOrDownloadAll chains the per-bundle load observables so they
 * run one after another. Two flags, set by the info download and by completion of that chain, feed
 * IsDonePatch together with the remaining download size.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using Newtonsoft.Json;
using System.Text;

namespace patch
{
    /// <summary>
    /// Instance creates the single object on first access with a plain null check; all callers
    /// share one ListPatchFileInfo.
    /// </summary>
    public class PatchManager
    {
        /// <summary>
        /// Bits can be combined; GetTypeList decides whether a combination means any-of or all-of.
        /// </summary>
        [Flags]
        public enum TypeFlag
        {
            Builtin = (1 << 0),
            NoneBuiltin = (1 << 1),
            Cached = (1 << 2),
            NoneCached = (1 << 3),
            All = (Builtin | NoneBuiltin | Cached | NoneCached),
        }

        static PatchManager _instance = null;

        public List<PatchFileInfo> ListPatchFileInfo = new List<PatchFileInfo>();

        /// <summary>
        /// Set only when a full LoadFromCacheOrDownloadAll chain completes, and cleared when a new
        /// chain starts.
        /// </summary>
        bool _loadFromCacheOrDownloadAll = false;
        /// <summary>
        /// Set only by a successful remote info download; ResourcesInfoUncompress never sets it.
        /// </summary>
        bool _downloadinfo = false;

        private PatchManager()
        {
        }

        public static PatchManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PatchManager();
                }
                return _instance;
            }
        }

        public bool IsDonePatch
        {
            get
            {
                // Because only DownloadInfo sets _downloadinfo, a list loaded only from Resources
                // never makes this true.
                return GetNeedDownloadByte() == 0 && _loadFromCacheOrDownloadAll && _downloadinfo;
            }
        }

        IObservable<WWW> DownloadInfo(string url, int timeoutsec)
        {
            // Cleared first so IsDonePatch reads false while a new fetch is in flight.
            _downloadinfo = false;

            //如果不加Cache-Control：no-cache，有可能会读到缓存，导致更新出问题。
            Dictionary<string, string> headers =
                new Dictionary<string, string> { { "Cache-Control", "no-cache" } };

            // A failed or timed-out attempt is logged and resubscribed after one second, with no
            // retry count given, so each attempt gets its own timeout. Do marks the info as
            // downloaded only on a successful response.
            var downloadInfo = ObservableWWW.GetWWW(url, headers)
                                .Timeout(TimeSpan.FromSeconds(timeoutsec))
                                .OnErrorRetry((Exception ex) =>
                                {
                                    Debug.LogErrorFormat("Bundle Info Download Error : {0}", url);
                                }, TimeSpan.FromSeconds(1))
                                .Do(x =>
                                {
                                    Debug.Log("Bundle Info Download Complete");
                                    _downloadinfo = true;
                                });

            Debug.LogFormat("Bundle Info Download Start : {0}", url);

            // The returned observable is cold: no request is made until it is subscribed.
            return downloadInfo;
        }

        public IObservable<List<PatchFileInfo>> DownloadInfoUncompress(string baseurl, string infofile = "bundleinfo", int timeoutsec = 10)
        {
            // The old list is emptied at once, so queries see no entries until the new list
            // arrives.
            ListPatchFileInfo.Clear();

            var subject = new Subject<List<PatchFileInfo>>();

            // Only one trailing slash is dropped, e.g. "cdn/patch/" with "bundleinfo" gives
            // "cdn/patch/bundleinfo".
            if (baseurl.EndsWith("/"))
            {
                baseurl = baseurl.Remove(baseurl.Length - 1);
            }

            var url = string.Format("{0}/{1}", baseurl, infofile);

            IObservable<WWW> downloadInfo = DownloadInfo(url, timeoutsec);

            // Subscribing here starts the download immediately; callers get the parsed list
            // through the subject instead.
            downloadInfo.Subscribe((WWW x) =>
                {
                    // The payload is LZMA-compressed, then decoded with the platform default
                    // encoding before JSON parsing.
                    byte[] bytes = SevenZip.Compression.LZMA.SevenZipHelper.Decompress(x.bytes);
                    string text = Encoding.Default.GetString(bytes);
                    // The field is replaced with a new list object rather than refilled.
                    ListPatchFileInfo = JsonConvert.DeserializeObject<List<PatchFileInfo>>(text);
                    ListPatchFileInfo.Sort((PatchFileInfo lhs, PatchFileInfo rhs) =>
                        {
                            return lhs.SortBySize(rhs);
                        });
                    foreach (var info in ListPatchFileInfo)
                    {
                        // Each entry is stamped with the trimmed base URL.
                        info.BaseUrl = baseurl;
                    }

                    subject.OnNext(ListPatchFileInfo);
                    subject.OnCompleted();
                });

            return subject.AsObservable();
        }

        /// <summary>
        /// Reads the uncompressed info bundled with the build and sets no BaseUrl. If the asset is
        /// missing it returns false and leaves the list empty.
        /// </summary>
        public bool ResourcesInfoUncompress()
        {
            ListPatchFileInfo.Clear();

            TextAsset text = Resources.Load("Bundleinfo/bundleinfo") as TextAsset;
            if (text != null)
            {
                string str = Encoding.Default.GetString(text.bytes);
                ListPatchFileInfo = JsonConvert.DeserializeObject<List<PatchFileInfo>>(str);
                ListPatchFileInfo.Sort((PatchFileInfo lhs, PatchFileInfo rhs) =>
                    {
                        return lhs.SortBySize(rhs);
                    });
                return true;
            }

            return false;
        }

        /// <summary>
        /// The filter is lazy, so cache state is checked when the result is enumerated, not when
        /// this is called.
        /// </summary>
        public IEnumerable<PatchFileInfo> GetIsVersionCachedList(bool cached)
        {
            if (cached)
            {
                return ListPatchFileInfo.Where(info => info.IsVersionCached());
            }
            else
            {
                return ListPatchFileInfo.Where(info => !info.IsVersionCached());
            }
        }

        public IEnumerable<PatchFileInfo> GetBuiltinList(bool builtin)
        {
            if (builtin)
            {
                return ListPatchFileInfo.Where(info => info.builtin);
            }
            else
            {
                return ListPatchFileInfo.Where(info => !info.builtin);
            }
        }

        /// <summary>
        /// Linear scan that returns the first entry whose name matches exactly, or null if none
        /// does.
        /// </summary>
        public PatchFileInfo GetPatchFileInfo(string name)
        {
            PatchFileInfo patchFileInfo = null;
            int nLength = ListPatchFileInfo.Count;
            for (int i = 0; i < nLength; ++i)
            {
                PatchFileInfo info = ListPatchFileInfo[i];
                if (info.name == name)
                {
                    patchFileInfo = info;
                    break;
                }
            }
            return patchFileInfo;
        }

        /// <summary>
        /// With or true, an entry passes as soon as any selected condition holds. With or false, it
        /// must meet every selected condition. Builtin|NoneCached with or false keeps builtin
        /// entries that are not cached. All with or false keeps nothing, since Builtin and
        /// NoneBuiltin contradict each other. A flag of zero keeps every entry.
        /// </summary>
        public IEnumerable<PatchFileInfo> GetTypeList(TypeFlag flag, bool or)
        {
            return ListPatchFileInfo.Where(info =>
                {
                    bool ret = true;
                    if ((flag & TypeFlag.Builtin) != 0)
                    {
                        if (info.builtin)
                        {
                            if (or)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                    if ((flag & TypeFlag.NoneBuiltin) != 0)
                    {
                        if (!info.builtin)
                        {
                            if (or)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                    if ((flag & TypeFlag.Cached) != 0)
                    {
                        if (info.IsVersionCached())
                        {
                            if (or)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                    if ((flag & TypeFlag.NoneCached) != 0)
                    {
                        if (!info.IsVersionCached())
                        {
                            if (or)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            ret = false;
                        }
                    }

                    return ret;
                });
        }

        /// <summary>
        /// This includes builtin entries that are not cached, while GetNeedDownloadByte counts only
        /// non-builtin ones.
        /// </summary>
        public IEnumerable<PatchFileInfo> GetNeedDownloadList()
        {
            return GetIsVersionCachedList(false);
        }

        public long GetNeedDownloadByte()
        {
            // Sums size over non-builtin, uncached entries and yields 0 for an empty list.
            return GetBuiltinList(false).Where(x => !x.IsVersionCached()).Sum(x => x.size);
        }

        /// <summary>
        /// The guard checks the shared list, not infos. When that list is empty it returns false
        /// and starts nothing.
        /// </summary>
        public bool LoadFromCacheOrDownloadAll(IEnumerable<PatchFileInfo> infos,
            Action<PatchFileInfo, float> progress,
            Action<AssetBundle> success,
            Action allsuccess,
            Action<PatchFileInfo> failedandretry)
        {
            if (ListPatchFileInfo == null || ListPatchFileInfo.Count == 0)
            {
                return false;
            }

            _loadFromCacheOrDownloadAll = false;

            // Select is lazy and Concat subscribes to each bundle only after the previous one
            // completes, so loads run one at a time in the order of infos.
            IEnumerable<IObservable<AssetBundle>> allObservables =
                infos.Select((PatchFileInfo info) =>
                {
                    return info.LoadFromCacheOrDownload(progress, failedandretry);
                });

            Observable.Concat(allObservables).Subscribe((AssetBundle bundle) =>
            {
                if (success != null)
                {
                    // The per-bundle callback runs two Update frames after the bundle arrives.
                    Observable.TimerFrame(2, FrameCountType.Update)
                        .Subscribe((long x) =>
                            {
                                success(bundle);
                            });
                }
            }, () =>
            {
                if (allsuccess != null)
                {
                    // Completion is delayed three frames, one more than the per-bundle delay.
                    Observable.TimerFrame(3, FrameCountType.Update)
                    .Subscribe((long x) =>
                            {
                                allsuccess();
                            });
                }

                // The flag is set at completion itself, before the delayed allsuccess callback
                // fires.
                _loadFromCacheOrDownloadAll = true;
            });

            return true;
        }
    }
}
