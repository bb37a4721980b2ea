/*
 * Runs the patch flow once from the console. It prints the size of the shipped list, then fetches
 * the server's list from the address given as the first argument. It prints each entry and the
 * bytes still to fetch, then loads the needed bundles and blocks until the all-success callback
 * fires.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using patch;

// Plays the game's part, run from this folder with the patch server's address as argument.
class Program
{
    static void Main(string[] args)
    {
        PatchManager manager = PatchManager.Instance;

        manager.ResourcesInfoUncompress();
        Console.WriteLine("Shipped list: {0} entries", manager.ListPatchFileInfo.Count);

        // Wait blocks until the observable completes and gives its last value; with no argument,
        // args[0] throws IndexOutOfRangeException.
        manager.DownloadInfoUncompress(args[0]).Wait();
        foreach (PatchFileInfo info in manager.ListPatchFileInfo)
        {
            Console.WriteLine("{0}: {1} bytes, builtin {2}, cached {3}",
                info.name, info.size, info.builtin, info.IsVersionCached());
        }
        Console.WriteLine("Bytes to download: {0}", manager.GetNeedDownloadByte());

        // Only the all-success callback sets this, and the failure callback only logs, so Main
        // keeps waiting as long as a bundle keeps being retried.
        var done = new ManualResetEventSlim();
        manager.LoadFromCacheOrDownloadAll(manager.GetNeedDownloadList(),
            (info, fraction) => Console.WriteLine("Progress {0}: {1:P0}", info.name, fraction),
            bundle => Console.WriteLine("Success {0}", bundle.name),
            () =>
            {
                Console.WriteLine("All success");
                done.Set();
            },
            info => Console.WriteLine("Failed {0}, retrying", info.name));
        done.Wait();

        Console.WriteLine("IsDonePatch: {0}", manager.IsDonePatch);
        Console.WriteLine("Bytes left: {0}", manager.GetNeedDownloadByte());
    }
}
