/*
 * Exposes a Windows Runtime class that turns a named call with an optional text parameter into a
 * `MessageExchange` event, then hands back the text the handler stored. The one-argument
 * `MgExchange` forwards with an empty parameter. The two-argument `MgExchange` blocks on
 * `InvokeMessageExchange`, which raises the event with arguments carrying the method, the
 * parameter and a `Deferral`. It waits until a handler completes that deferral, then returns
 * `args.Result`. Handlers are added and removed through a token table kept in one field.
 */
namespace DaltaNia.Bridge
{
    /// <summary>
    /// The GUID identifies this interface in metadata, and `ExclusiveTo` limits its use to
    /// `AdHostBridge`.
    /// </summary>
    [global::Windows.Foundation.Metadata.GuidAttribute(68799811u, 52255, 23329, 64, 216, 120, 41, 168, 186, 233, 255)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::DaltaNia.Bridge.AdHostBridge))]
    internal interface IAdHostBridgeClass
    {
        /// <summary>
        /// Windows Runtime overloads must differ in parameter count and carry distinct metadata
        /// names, so each overload is tagged `MgExchange1` or `MgExchange2`.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("MgExchange1")]
        string MgExchange([global::System.Runtime.InteropServices.In] string method);
        [global::Windows.Foundation.Metadata.OverloadAttribute("MgExchange2")]
        string MgExchange([global::System.Runtime.InteropServices.In] string method, [global::System.Runtime.InteropServices.In] string param);
    }
    /// <summary>
    /// `Agile` with `ThreadingModel.Both` lets callers in any apartment use an instance without
    /// marshaling.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216u)]
    public sealed class AdHostBridge : global::DaltaNia.Bridge.IAdHostBridgeClass, global::Windows.Foundation.IStringable
    {
        private readonly global::DaltaNia.Bridge.AdHostBridgeImpl _impl = new global::DaltaNia.Bridge.AdHostBridgeImpl();
        private readonly global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<global::System.EventHandler<global::DaltaNia.Bridge.AdHostBridgeExchangeArgs>, global::System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken>> _handlers = new();

        /// <summary>
        /// The members pass on to `AdHostBridgeImpl`, which raises the event and waits for the
        /// deferral.
        /// </summary>
        public AdHostBridge()
        {
        }
        [global::Windows.Foundation.Metadata.OverloadAttribute("MgExchange1")]
        public string MgExchange([global::System.Runtime.InteropServices.In] string method) => _impl.MgExchange(method);
        [global::Windows.Foundation.Metadata.OverloadAttribute("MgExchange2")]
        public string MgExchange([global::System.Runtime.InteropServices.In] string method, [global::System.Runtime.InteropServices.In] string param) => _impl.MgExchange(method, param);
        /// <summary>
        /// Explicit `IStringable` implementation, so it is reached only through that interface.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;

        /// <summary>
        /// Handlers receive this bridge as the sender, so they can read the ids it carries.
        /// </summary>
        public event global::System.EventHandler<global::DaltaNia.Bridge.AdHostBridgeExchangeArgs> MessageExchange
        {
            add
            {
                var token = _impl.add_MessageExchange((sender, args) => value(this, new global::DaltaNia.Bridge.AdHostBridgeExchangeArgs(args)));
                lock (_handlers)
                {
                    _handlers.Add(new(value, token));
                }
            }
            remove
            {
                lock (_handlers)
                {
                    var index = _handlers.FindIndex(h => h.Key == value);
                    if (index < 0)
                    {
                        return;
                    }
                    _impl.remove_MessageExchange(_handlers[index].Value);
                    _handlers.RemoveAt(index);
                }
            }
        }

        public string AdUnitId { get; set; }

        public string AdContextUuid { get; set; }

        public string AdKey { get; set; }

        public object Owner { get; set; }
    }
}
namespace DaltaNia.Bridge
{
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216u)]
    internal sealed class MessageExchangeArgs : global::DaltaNia.Bridge.IAdHostBridgeExchangeArgsClass
    {
        /// <summary>
        /// The instance starts empty; `InvokeMessageExchange` fills in `Method`, `Param` and
        /// `Deferral` before raising the event.
        /// </summary>
        public MessageExchangeArgs()
        {
        }
        public string Method { get; set; }
        public string Param { get; set; }
        public string Result { get; set; }
        public global::Windows.Foundation.Deferral Deferral { get; set; }
    }
}
namespace DaltaNia.Bridge
{
    using DaltaNia.Bridge;
    using System;
    using System.Runtime.InteropServices;
    using global::System.Runtime.InteropServices.WindowsRuntime;
    using global::System.Threading.Tasks;
    using global::Windows.Foundation;
    using global::Windows.Foundation.Collections;
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216u)]
    internal sealed class AdHostBridgeImpl : global::DaltaNia.Bridge.IAdHostBridgeClass
    {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private EventRegistrationTokenTable<EventHandler<global::DaltaNia.Bridge.MessageExchangeArgs>> _MessageExchange;
        public void remove_MessageExchange(global::System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken token)
        {
            // Takes the token that `add_MessageExchange` returned for the handler.
            EventRegistrationTokenTable<global::System.EventHandler<global::DaltaNia.Bridge.MessageExchangeArgs>>.GetOrCreateEventRegistrationTokenTable(ref _MessageExchange).RemoveEventHandler(token);
        }
        public global::System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken add_MessageExchange(global::System.EventHandler<global::DaltaNia.Bridge.MessageExchangeArgs> handler)
        {
            return EventRegistrationTokenTable<global::System.EventHandler<global::DaltaNia.Bridge.MessageExchangeArgs>>.GetOrCreateEventRegistrationTokenTable(ref _MessageExchange).AddEventHandler(handler);
        }
        public string MgExchange(string method, string param)
        {
            var task = InvokeMessageExchange(method, param);
            // Blocks the calling thread until a handler completes the deferral; if no handler ever
            // does, this call does not return.
            task.Wait();
            return task.Result;
        }
        public string MgExchange(string method)
        {
            // For example, `MgExchange("x")` behaves exactly like `MgExchange("x", "")`.
            return MgExchange(method, string.Empty);
        }
        private async Task<string> InvokeMessageExchange(string method, string param)
        {
            // `InvocationList` is null when no handler is subscribed, so the call returns "" at
            // once without creating a deferral or waiting.
            if (EventRegistrationTokenTable<EventHandler<global::DaltaNia.Bridge.MessageExchangeArgs>>.GetOrCreateEventRegistrationTokenTable(ref this._MessageExchange).InvocationList == null)
            {
                return string.Empty;
            }
            var tcs = new TaskCompletionSource<string>();
            // When a handler calls `Complete` on the deferral, this callback runs and releases the
            // await below.
            var deferral = new Deferral(() => {
                tcs.SetResult(string.Empty);
            });
            try
            {
                var args = new MessageExchangeArgs();
                args.Method = method;
                args.Param = param;
                args.Deferral = deferral;
                // Every subscribed handler runs synchronously on this thread and receives the same
                // `args` instance.
                EventRegistrationTokenTable<EventHandler<global::DaltaNia.Bridge.MessageExchangeArgs>>.GetOrCreateEventRegistrationTokenTable(ref this._MessageExchange).InvocationList.Invoke(this, args);
                // The string carried by `tcs` is ignored; the return value is whatever a handler
                // put in `args.Result` before completing. The await does not resume on the caller's
                // context, whose thread is blocked in `MgExchange`'s Wait.
                await tcs.Task.ConfigureAwait(false);
                return args.Result;
            }
            finally
            {
                // Runs on every exit, including when a handler throws, so the deferral is always
                // disposed.
                deferral?.Dispose();
            }
        }
        public AdHostBridgeImpl()
        {
        }
    }
}
