// Stand-in of the Windows host for building and testing off Windows: Windows.Foundation and the
// WindowsRuntime interop helpers, backed by .NET tasks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IStringable { string ToString(); }
    /// <summary>
    /// IAsyncInfo has no members here, unlike the Windows one, which carries Id, Status, ErrorCode,
    /// Cancel and Close.
    /// </summary>
    public interface IAsyncInfo { }
    public interface IAsyncAction : IAsyncInfo { }
    public interface IAsyncOperation<TResult> : IAsyncInfo { }
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class TaskAsync<T> : IAsyncAction, IAsyncOperation<T>
    {
        public readonly Task<T> Task;
        public TaskAsync(Task<T> task) { Task = task; }
    }

    public sealed class Deferral : IDisposable
    {
        private Action _onComplete;
        public Deferral(Action handler) { _onComplete = handler; }
        public void Complete() => Interlocked.Exchange(ref _onComplete, null)?.Invoke();
        public void Dispose() { }
    }

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height) { Width = width; Height = height; }
        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);
        public override bool Equals(object o) => o is Size s && s == this;
        public override int GetHashCode() => HashCode.Combine(Width, Height);
    }
    /// <summary>
    /// Only Width and Height exist in this stub; the Windows Rect also has X and Y.
    /// </summary>
    public struct Rect
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Foundation.Metadata
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class GuidAttribute : Attribute { public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { } }
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute { public VersionAttribute(uint version) { } }
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExclusiveToAttribute : Attribute { public ExclusiveToAttribute(Type type) { } }
    [AttributeUsage(AttributeTargets.All)]
    public sealed class OverloadAttribute : Attribute { public OverloadAttribute(string name) { } }
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute { public ActivatableAttribute(uint version) { } }
    [AttributeUsage(AttributeTargets.All)]
    public sealed class MarshalingBehaviorAttribute : Attribute { public MarshalingBehaviorAttribute(MarshalingType behavior) { } }
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ThreadingAttribute : Attribute { public ThreadingAttribute(ThreadingModel model) { } }
    public enum MarshalingType { None = 1, Agile = 2, Standard = 3 }
    public enum ThreadingModel { STA = 1, MTA = 2, Both = 3 }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public struct EventRegistrationToken { internal long Value; }

    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        private readonly Dictionary<long, T> _handlers = new Dictionary<long, T>();
        private long _next;
        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> table)
            => table ?? Interlocked.CompareExchange(ref table, new EventRegistrationTokenTable<T>(), null) ?? table;
        public T InvocationList
        {
            get { lock (_handlers) return (T)(object)Delegate.Combine(new List<T>(_handlers.Values).ConvertAll(h => (Delegate)(object)h).ToArray()); }
        }
        public EventRegistrationToken AddEventHandler(T handler)
        {
            lock (_handlers) { var token = new EventRegistrationToken { Value = ++_next }; if (handler != null) _handlers[token.Value] = handler; return token; }
        }
        public void RemoveEventHandler(EventRegistrationToken token) { lock (_handlers) _handlers.Remove(token.Value); }
    }

    public static class AsyncInfo
    {
        /// <summary>
        /// The task always gets CancellationToken.None. In Windows the token is cancelled when the
        /// returned operation is cancelled, which this stub cannot do.
        /// </summary>
        public static IAsyncOperation<T> Run<T>(Func<CancellationToken, Task<T>> taskProvider) => new TaskAsync<T>(taskProvider(CancellationToken.None));
        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider) => taskProvider(CancellationToken.None).AsAsyncAction();
    }
}

// In the global namespace so `await` and AsTask work in files without `using System;`.
public static class WindowsRuntimeSystemExtensions
{
    /// <summary>
    /// Works only on objects made by these extensions; any other IAsyncOperation fails the cast,
    /// unlike the Windows AsTask, which wraps any implementation.
    /// </summary>
    public static Task<T> AsTask<T>(this IAsyncOperation<T> source) => ((TaskAsync<T>)source).Task;
    public static Task AsTask(this IAsyncAction source) => ((TaskAsync<bool>)source).Task;
    public static IAsyncOperation<T> AsAsyncOperation<T>(this Task<T> source) => new TaskAsync<T>(source);
    public static IAsyncAction AsAsyncAction(this Task source) => new TaskAsync<bool>(Wrap(source));
    private static async Task<bool> Wrap(Task t) { await t; return true; }
    public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> source) => source.AsTask().GetAwaiter();
    public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
}
