// Stand-in of the Windows host for building and testing off Windows: launcher (records URIs),
// thread-pool timers, hashing through .NET, push and toast notifications, message dialogs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
    public enum ProcessorArchitecture { X86 = 0, Arm = 5, X64 = 9, Neutral = 11, Arm64 = 12, X86OnArm64 = 14, Unknown = 65535 }

    public static class Launcher
    {
        /// <summary>Every URI given to LaunchUriAsync, in order.</summary>
        public static ConcurrentQueue<Uri> LaunchedUris { get; } = new ConcurrentQueue<Uri>();
        /// <summary>
        /// Only records the URI and reports true in this stub. Windows opens the URI's default
        /// handler and reports whether that launch succeeded.
        /// </summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri) { LaunchedUris.Enqueue(uri); return Task.FromResult(true).AsAsyncOperation(); }
    }
}

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public sealed class ThreadPoolTimer
    {
        private global::System.Threading.Timer _timer;
        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            var t = new ThreadPoolTimer();
            t._handler = handler;
            t._timer = new global::System.Threading.Timer(_ => t.Fire(), null, period, period);
            return t;
        }
        private TimerElapsedHandler _handler;
        /// <summary>Plays one elapse of the period now, as a host whose clock has moved on.</summary>
        public void Fire() => _handler(this);
        public void Cancel() => _timer?.Dispose();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }
    internal sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ByteBuffer(byte[] bytes) { Bytes = bytes; }
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public enum BinaryStringEncoding { Utf8, Utf16LE, Utf16BE }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
            => new ByteBuffer((encoding == BinaryStringEncoding.Utf8 ? Encoding.UTF8 : encoding == BinaryStringEncoding.Utf16LE ? Encoding.Unicode : Encoding.BigEndianUnicode).GetBytes(value));
        public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(((ByteBuffer)buffer).Bytes);
        public static string EncodeToHexString(IBuffer buffer) => Convert.ToHexStringLower(((ByteBuffer)buffer).Bytes);
    }
}

namespace Windows.Security.Cryptography.Core
{
    using Windows.Storage.Streams;

    public static class HashAlgorithmNames { public static string Md5 => "MD5"; }

    public sealed class HashAlgorithmProvider
    {
        private readonly HashAlgorithmName _name;
        private HashAlgorithmProvider(string name) { _name = new HashAlgorithmName(name); }
        public static HashAlgorithmProvider OpenAlgorithm(string algorithm) => new HashAlgorithmProvider(algorithm);
        public IBuffer HashData(IBuffer data) { var h = CreateHash(); h.Append(data); return h.GetValueAndReset(); }
        public CryptographicHash CreateHash() => new CryptographicHash(IncrementalHash.CreateHash(_name));
    }

    public sealed class CryptographicHash
    {
        private readonly IncrementalHash _hash;
        internal CryptographicHash(IncrementalHash hash) { _hash = hash; }
        public void Append(IBuffer data) => _hash.AppendData(((ByteBuffer)data).Bytes);
        public IBuffer GetValueAndReset() => new ByteBuffer(_hash.GetHashAndReset());
    }
}

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification { }
    public sealed class ToastNotifier
    {
        /// <summary>
        /// Shows nothing in this stub, unlike Windows, which displays the toast.
        /// </summary>
        public void Show(ToastNotification notification) { }
    }
    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier() => new ToastNotifier();
    }
}

namespace Windows.Networking.PushNotifications
{
    using Windows.UI.Notifications;

    public enum PushNotificationType { Toast = 0, Tile = 1, Badge = 2, Raw = 3, TileFlyout = 4 }

    public sealed class PushNotificationReceivedEventArgs
    {
        public PushNotificationType NotificationType { get; }
        public ToastNotification ToastNotification { get; }
    }

    public sealed class PushNotificationChannel
    {
        /// <summary>
        /// A fixed address in this stub, where Windows gives the channel URI issued by the push
        /// notification service.
        /// </summary>
        public string Uri { get; } = "https://push.invalid/channel";
        /// <summary>
        /// Nothing in this stub raises this event, so incoming pushes can't reach a handler.
        /// </summary>
        public event TypedEventHandler<PushNotificationChannel, PushNotificationReceivedEventArgs> PushNotificationReceived;
    }

    public static class PushNotificationChannelManager
    {
        public static PushNotificationChannel Channel { get; } = new PushNotificationChannel();
        public static IAsyncOperation<PushNotificationChannel> CreatePushNotificationChannelForApplicationAsync() => Task.FromResult(Channel).AsAsyncOperation();
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);
    public interface IUICommand { UICommandInvokedHandler Invoked { get; } }

    public sealed class UICommand : IUICommand
    {
        /// <summary>
        /// Only the handler is kept in this stub; the label and command id are dropped and no Label
        /// or Id can be read back.
        /// </summary>
        public UICommand(string label, UICommandInvokedHandler action, object commandId) { Invoked = action; }
        public UICommandInvokedHandler Invoked { get; }
    }

    public sealed class MessageDialog
    {
        /// <summary>Index of the command ShowAsync picks (runs its handler and returns it); -1 picks none.</summary>
        public static int ChosenCommandIndex { get; set; } = -1;
        public MessageDialog(string content, string title) { }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();
        public IAsyncOperation<IUICommand> ShowAsync()
        {
            var command = ChosenCommandIndex >= 0 && ChosenCommandIndex < Commands.Count ? Commands[ChosenCommandIndex] : null;
            command?.Invoked?.Invoke(command);
            return Task.FromResult(command).AsAsyncOperation();
        }
    }
}
