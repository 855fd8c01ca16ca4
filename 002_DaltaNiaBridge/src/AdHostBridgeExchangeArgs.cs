/*
 * The arguments a `MessageExchange` handler receives: the page's method and parameter, the
 * `Result` it hands back, and the `Deferral` it completes when that result is set.
 */
namespace DaltaNia.Bridge
{
    internal interface IAdHostBridgeExchangeArgsClass
    {
        string Method { get; }
        string Param { get; }
        string Result { get; set; }
        global::Windows.Foundation.Deferral Deferral { get; }
    }

    /// <summary>
    /// Reads and writes go to the inner `MessageExchangeArgs`, so the `Result` a handler stores
    /// is what `MgExchange` returns.
    /// </summary>
    public sealed class AdHostBridgeExchangeArgs
    {
        private readonly global::DaltaNia.Bridge.MessageExchangeArgs _args;

        internal AdHostBridgeExchangeArgs(global::DaltaNia.Bridge.MessageExchangeArgs args)
        {
            _args = args;
        }

        public string Method => _args.Method;
        public string Param => _args.Param;
        public string Result
        {
            get => _args.Result;
            set => _args.Result = value;
        }
        public global::Windows.Foundation.Deferral Deferral => _args.Deferral;
    }
}
