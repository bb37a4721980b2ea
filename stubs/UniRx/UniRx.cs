// Stand-in for UniRx, which no registry serves: its operators and Subject hand on to System.Reactive,
// ObservableWWW makes a new request through the engine stand-in on each subscription, Progress reports
// at once, and frames come from a clock of 60 frames a second whose callbacks run on one thread, in
// time order.
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using UnityEngine;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    public enum FrameCountType
    {
        Update,
    }

    public static class Observable
    {
        static readonly IScheduler frameClock = new EventLoopScheduler();

        public static IObservable<T> Concat<T>(IEnumerable<IObservable<T>> sources)
        {
            return Rx.Concat(sources);
        }

        public static IObservable<long> TimerFrame(int dueTimeFrameCount, FrameCountType frameCountType)
        {
            return Rx.Timer(TimeSpan.FromSeconds(dueTimeFrameCount / 60.0), frameClock);
        }

        public static IObservable<T> Timeout<T>(this IObservable<T> source, TimeSpan dueTime)
        {
            return Rx.Timeout(source, dueTime);
        }

        /// <summary>
        /// On any error calls onError, then subscribes to source again after delay, without end.
        /// </summary>
        public static IObservable<T> OnErrorRetry<T>(this IObservable<T> source, Action<Exception> onError, TimeSpan delay)
        {
            return Rx.Retry(Rx.Catch(source, (Exception ex) =>
            {
                onError(ex);
                return Rx.DelaySubscription(Rx.Throw<T>(ex), delay);
            }));
        }

        public static IObservable<T> Do<T>(this IObservable<T> source, Action<T> onNext)
        {
            return Rx.Do(source, onNext);
        }

        public static IObservable<T> AsObservable<T>(this IObservable<T> source)
        {
            return Rx.AsObservable(source);
        }
    }

    public class Subject<T> : IObserver<T>, IObservable<T>
    {
        readonly System.Reactive.Subjects.Subject<T> subject = new System.Reactive.Subjects.Subject<T>();

        public void OnNext(T value)
        {
            subject.OnNext(value);
        }

        public void OnError(Exception error)
        {
            subject.OnError(error);
        }

        public void OnCompleted()
        {
            subject.OnCompleted();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return subject.Subscribe(observer);
        }
    }

    public class Progress<T> : IProgress<T>
    {
        readonly Action<T> report;

        public Progress(Action<T> report)
        {
            this.report = report;
        }

        public void Report(T value)
        {
            report(value);
        }
    }

    public static class ObservableWWW
    {
        public static IObservable<WWW> GetWWW(string url, Dictionary<string, string> headers)
        {
            return Rx.FromAsync(token => WWW.Fetch(url, headers, null, token));
        }

        public static IObservable<AssetBundle> LoadFromCacheOrDownload(string url, int version, IProgress<float> progress)
        {
            return Rx.FromAsync(token => WWW.LoadFromCacheOrDownload(url, version, progress, token));
        }
    }
}
