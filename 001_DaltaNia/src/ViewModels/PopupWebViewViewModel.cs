/*
 * Backs a general popup page hosted in a WebView2 control, starting from the address given to
 * Init. Both the older WebView and WebView2 new-window handlers keep navigation inside the popup
 * by replacing Url. On each Loaded, a fresh bridge is exposed to page script, and its messages go
 * through an MgExchanger to FeedbackAction. The "closeWindow" command calls the close action that
 * the owner set with SetOnCloseAction.
 */
using System;
using System.Collections.Concurrent;
using Windows.Foundation;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using Microsoft.Web.WebView2.Core;
using DaltaNia.ViewModels.Core;
using Microsoft.UI.Xaml.Controls;
using DaltaNia.Bridge;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml;
using WinRTAdAdapter;

namespace DaltaNia.ViewModels
{
    class PopupWebViewViewModel : BaseViewModel
    {
        /// <summary>
        /// A new bridge is made on every Loaded and kept so that Unloaded can detach from it.
        /// </summary>
        private AdHostBridge _bridge;
        private string _url;
        /// <summary>
        /// This stays null until SetOnCloseAction is called, and closing does nothing until then.
        /// </summary>
        private Action _closeHandler;

        public void Init(string url)
        {
            Url = url;
        }

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public void SetOnCloseAction(Action closeHandler)
        {
            _closeHandler = closeHandler;
        }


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
                // The old handler is removed before the new bridge is made, so only one bridge
                // feeds OnBridgeMessageExchange.
                _bridge = new AdHostBridge();
                _bridge.MessageExchange += OnBridgeMessageExchange;


                //添加一个此方法的方式提交桥接对象 
                var adapter = new DispatchAdapter();
                // Page script reaches the wrapped bridge under this fixed name.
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
        /// Every WebView2 new-window request is suppressed. Its address becomes the popup's Url, so
        /// a link meant for a new window replaces the current page instead.
        /// </summary>
        private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            args.Handled = true;
            Url = args.Uri.ToString();
        }

        private void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            // The deferral is completed in finally, so the script call is released even when
            // MgExchange throws.
            var deferral = e.Deferral;

            string jsMethod = e.Method;

            string jsMessage = e.Param;

            try
            {
                // Only FeedbackAction is set on the new exchanger, so commands from the page go to
                // FeedbackAction.
                var exchanger = new MgExchanger { FeedbackAction = FeedbackAction };
                e.Result = exchanger.MgExchange(jsMethod, jsMessage);
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// The == test is an exact, case-sensitive match. A command such as "CloseWindow", and
        /// every other command, is ignored.
        /// </summary>
        private void FeedbackAction(CommandObject command)
        {
            if (command.CommandType == "closeWindow")
            {
                _closeHandler?.Invoke();
            }
        }
    }
}
