// Stand-in of the Windows host for building and testing off Windows: core window and dispatcher
// (runs callbacks on the UI thread that Application.Start pumps, or at once before it runs),
// the app's main view, view management and media sources.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }
    public enum CoreWindowActivationState { CodeActivated = 0, Deactivated = 1, PointerActivated = 2 }
    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        /// <summary>The UI thread's queue while Application.Start pumps it; null before.</summary>
        internal static UiThreadContext UiContext { get; set; }

        public bool HasThreadAccess => UiContext == null || SynchronizationContext.Current == UiContext;

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var context = UiContext;
            if (context == null)
            {
                agileCallback();
                return Task.CompletedTask.AsAsyncAction();
            }
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(_ =>
            {
                try { agileCallback(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task.AsAsyncAction();
        }
    }

    /// <summary>
    /// The UI thread's message queue: one thread runs the posted callbacks in order, so an await on
    /// the UI thread resumes after the current callback returns.
    /// </summary>
    internal sealed class UiThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();

        public override void Post(SendOrPostCallback d, object state)
        {
            try { _queue.Add((d, state)); }
            catch (InvalidOperationException) { } // the loop has ended
        }

        public void Run()
        {
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    // As on Windows: the app's UnhandledException handlers may mark it handled.
                    var args = new Windows.UI.Xaml.UnhandledExceptionEventArgs { Exception = e };
                    Windows.UI.Xaml.Application.Current.RaiseUnhandledException(args);
                    if (!args.Handled) throw;
                }
            }
        }

        public void Complete() => _queue.CompleteAdding();
    }

    public sealed class WindowSizeChangedEventArgs { public Size Size { get; } }
    public sealed class VisibilityChangedEventArgs { }
    public sealed class WindowActivatedEventArgs { public CoreWindowActivationState WindowActivationState { get; } }

    public sealed class CoreWindow
    {
        private static readonly CoreWindow Instance = new CoreWindow();
        public static CoreWindow GetForCurrentThread() => Instance;
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
        public bool Visible { get; } = true;
        public event TypedEventHandler<CoreWindow, WindowActivatedEventArgs> Activated;
        public event TypedEventHandler<CoreWindow, VisibilityChangedEventArgs> VisibilityChanged;
    }
}

namespace Windows.ApplicationModel.Core
{
    using Windows.UI.Core;

    public sealed class CoreApplicationView { public CoreWindow CoreWindow => CoreWindow.GetForCurrentThread(); }
    public static class CoreApplication { public static CoreApplicationView MainView { get; } = new CoreApplicationView(); }
}

namespace Windows.Media.Core
{
    using Windows.Storage;

    public sealed class MediaSourceError { }
    public sealed class MediaSourceOpenOperationCompletedEventArgs { public MediaSourceError Error { get; } }

    /// <summary>Opens nothing by itself: the host's media pipeline is played through RaiseOpenOperationCompleted.</summary>
    public sealed class MediaSource : IDisposable
    {
        public TimeSpan? Duration { get; private set; }
        public static MediaSource CreateFromStorageFile(StorageFile file) => new MediaSource();
        public event TypedEventHandler<MediaSource, MediaSourceOpenOperationCompletedEventArgs> OpenOperationCompleted;
        /// <summary>Plays the part of the media pipeline: the video opens with its duration.</summary>
        public void RaiseOpenOperationCompleted(TimeSpan? duration)
        {
            Duration = duration;
            OpenOperationCompleted?.Invoke(this, new MediaSourceOpenOperationCompletedEventArgs());
        }
        public void Dispose() { }
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlayer
    {
        public double Volume { get; set; } = 1;
        public void Play() { }
        public void Pause() { }
    }
}
