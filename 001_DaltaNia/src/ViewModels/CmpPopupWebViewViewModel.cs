/*
 * Backs a consent popup hosted in a WebView2 control. Init copies the page address and the
 * starting size into bindable properties. Each time the control loads, the view model waits for
 * the core, takes over new-window requests and exposes a fresh bridge object to page script.
 * Script calls come in through the bridge and go to a new MgExchanger, whose command callback is
 * _cmpHandler. Accept and decline commands report the choice, pass the raw payload on and close
 * the popup, and a resize command updates the widget size. Closing does nothing until the owner
 * has supplied a close action through SetOnCloseAction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Foundation;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using Microsoft.Web.WebView2.Core;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;
using DaltaNia.ViewModels.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml;
using DaltaNia.Bridge;
using WinRTAdAdapter;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace DaltaNia.ViewModels
{
    /// <summary>
    /// CMP弹框
    /// </summary>
    class CmpPopupWebViewViewModel : BaseViewModel
    {
        /// <summary>
        /// A new bridge is made on every Loaded. It is kept here so that Unloaded and the next
        /// Loaded can detach the handler from that same instance.
        /// </summary>
        private AdHostBridge _bridge;
        private string _url;
        private double _widgetWidth;
        private double _widgetHeight;
        /// <summary>
        /// This stays null until SetOnCloseAction is called, and every call to it uses ?.Invoke, so
        /// an early close request does nothing.
        /// </summary>
        private Action _closeHandler;
        /// <summary>
        /// Each assignment goes through a property setter, so the view is notified of the starting
        /// address and size.
        /// </summary>
        public void Init(CmpWebArgs obj)
        {
            Url = obj.Url;
            WidgetWidth = obj.Width;
            WidgetHeight = obj.Height;
        }

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }
        public double WidgetWidth
        {
            get => _widgetWidth;
            set
            {
                // The setter returns early when the value is unchanged, for example 320 set to
                // 320, so SetProperty runs only when the size really changes.
                if (_widgetWidth == value)
                    return;
                SetProperty(ref _widgetWidth, value);
            }
        }
        public double WidgetHeight
        {
            get => _widgetHeight;
            set
            {
                if (_widgetHeight == value)
                    return;
                SetProperty(ref _widgetHeight, value);
            }
        }

        public void SetOnCloseAction(Action closeHandler)
        {
            _closeHandler = closeHandler;
        }


        /// <summary>
        /// Handler for the older WebView control. It marks the request handled so no separate
        /// window opens, then puts the requested address into the bound Url.
        /// </summary>
        public void OnNewWindowRequested(WebView sender, WebViewNewWindowRequestedEventArgs args)
        {
            args.Handled = true;
            Url = args.Uri.ToString();
        }

        /// <summary>
        /// webview控件已经加载，这个回调方法可能调用多次。内部调用了EnsureCoreWebView2Async方法，在这个方法之后CoreWebView2属性才不为空
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is WebView2 webView)
            {
                await webView.EnsureCoreWebView2Async();
                // A repeated Loaded replaces the earlier subscriptions and bridge instead of adding more.
                webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                if (_bridge != null)
                    _bridge.MessageExchange -= OnBridgeMessageExchange;
                // The bridge is built only after the core exists and after the old bridge's
                // handler is removed, so each message exchange is handled by one handler.
                _bridge = new AdHostBridge();
                _bridge.MessageExchange += OnBridgeMessageExchange;

                //添加一个此方法的方式提交桥接对象 
                var adapter = new DispatchAdapter();
                // Page script reaches the wrapped bridge under this fixed name, and its calls
                // raise MessageExchange on _bridge.
                webView.CoreWebView2.AddHostObjectToScript("MGADSDK", adapter.WrapObject(_bridge, adapter));

            }
        }

        public void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is WebView2 webView)
            {
                // Unloaded may come before the core and the bridge of the Loaded handler exist.
                if (webView.CoreWebView2 != null)
                    webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                if (_bridge != null)
                    _bridge.MessageExchange -= OnBridgeMessageExchange;
            }
        }

        /// <summary>
        /// Every request is marked handled before the check. Requests that do not start with the
        /// privacy page prefix are therefore dropped without opening anything.
        /// </summary>
        private async void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            args.Handled = true;
            if(args.Uri.ToString().StartsWith("https://privacy-host.example/privacy.html"))
            {
                args.Handled = true;
                var url = args.Uri;
                // The signature is computed from the transport secret key and the device id, and
                // it is sent in the same query as that id.
                var sign = MTransport.Sign(MTransport.SecretKey, DeviceInfo.Info.DeviceId);
                var requestParameters = new Dictionary<string, string>
                {
                    { "did", DeviceInfo.Info.DeviceId },
                    { "signature", sign },
                    { "apihost", "https://api-host.example/ad" }
                };
                // Each key and value is percent-encoded and a null value becomes empty, so the
                // device id pair becomes did=<escaped id>. The pairs are then joined with &.
                var urlParameters = requestParameters.Select(t => Uri.EscapeDataString(t.Key) + '=' + Uri.EscapeDataString(t.Value ?? string.Empty));
                var urlToLaunch = new StringBuilder();
                // The query follows the full original address and a "?", giving a URI of the form
                // page?did=…&signature=…&apihost=….
                urlToLaunch.Append(url + "?");
                urlToLaunch.Append(string.Join("&", urlParameters));
                // The signed address opens through the system launcher, outside the popup's
                // WebView.
                await Launcher.LaunchUriAsync(new Uri(urlToLaunch.ToString()));
            }
        }

        private void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            // The deferral is completed in finally, so the script call is released even if
            // MgExchange throws, in which case no result is set.
            var deferral = e.Deferral;

            string jsMethod = e.Method;

            string jsMessage = e.Param;

            try
            {
                // A new exchanger is created for each message. Only CmpAction is set on it, so
                // commands from the page go to _cmpHandler.
                var exchanger = new MgExchanger { CmpAction = _cmpHandler };
                e.Result = exchanger.MgExchange(jsMethod, jsMessage);
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Chooses what to do by command type, and the payload is deserialized as JSON. If the
        /// payload does not deserialize, the case ends without reporting or closing, and the popup
        /// stays open.
        /// </summary>
        private async void _cmpHandler(CommandObject commandObject)
        {
            var commandType = commandObject.CommandType;
            var payload = commandObject.Payload;

            switch (commandType)
            {
                case "CMPConsentDecline":
                    if (!JsonParseHelper.Deserialize(payload, out CMPConsentDecline declineData))
                        break;

                    // The report is awaited first. Only after it finishes is the payload passed to
                    // ApplicationManager2 and the popup closed.
                    await new MInitialization().ReportCmpConsentDeclineAsync(declineData);
                    ApplicationManager2.DeclineConstent(payload);
                    _closeHandler?.Invoke();
                    break;
                case "CMPConsentAccept":
                    if (!JsonParseHelper.Deserialize(payload, out CMPConsentAccept acceptData))
                        break;
                    JsonParseHelper.Serialize(acceptData.ConsentPermissions, out string permissionsJson);
                    await new MInitialization().ReportCmpConsentAcceptAsync(acceptData);
                    ApplicationManager2.AcceptConsent(payload);
                    _closeHandler?.Invoke();
                    break;
                case "CMPWindowResize":
                    if (!JsonParseHelper.Deserialize(payload, out CMPWindowResize windowSize))
                        break;
                    // The page sets the popup size itself, and the setters notify the view only
                    // for values that changed.
                    WidgetHeight = windowSize.Height;
                    WidgetWidth = windowSize.Width;
                    break;
                // Closes the popup without reporting any consent choice.
                case "CMPWidgetClosed":
                    _closeHandler?.Invoke();
                    break;
                // Any other command type is ignored.
                default:
                    break;
            }
        }
    }
}
