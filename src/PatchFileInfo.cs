using UnityEngine;
using System;
using UniRx;

namespace patch
{
    /// <summary>
    /// One package of the patch list.
    /// </summary>
    public class PatchFileInfo
    {
        public string name;
        public long size;
        public bool builtin;
        // The engine cache's version of the bundle.
        public int version;

        // Set by PatchManager on downloaded entries; not part of the JSON.
        public string BaseUrl { get; set; }

        // A built-in bundle ships in StreamingAssets; any other is on the patch server.
        string Url
        {
            get
            {
                if (builtin)
                {
                    return "file://" + Application.streamingAssetsPath + "/" + name;
                }
                return string.Format("{0}/{1}", BaseUrl, name);
            }
        }

        public bool IsVersionCached()
        {
            return Caching.IsVersionCached(Url, version);
        }

        public int SortBySize(PatchFileInfo rhs)
        {
            return size.CompareTo(rhs.size);
        }

        public IObservable<AssetBundle> LoadFromCacheOrDownload(Action<PatchFileInfo, float> progress,
            Action<PatchFileInfo> failedandretry)
        {
            var notifier = new UniRx.Progress<float>((float x) =>
            {
                if (progress != null)
                {
                    progress(this, x);
                }
            });

            // Like the info download, any error resubscribes after one second without end.
            return ObservableWWW.LoadFromCacheOrDownload(Url, version, notifier)
                .OnErrorRetry((Exception ex) =>
                {
                    Debug.LogErrorFormat("Bundle Download Error : {0}", Url);
                    if (failedandretry != null)
                    {
                        failedandretry(this);
                    }
                }, TimeSpan.FromSeconds(1));
        }
    }
}
