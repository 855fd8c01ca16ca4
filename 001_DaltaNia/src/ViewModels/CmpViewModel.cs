/*
 * Drives a consent dialog hosted in a WebView2 page. Navigation hands in the page URL, the
 * options, the frame, a callback and a completion source. When the control loads, the view model
 * sets up the browser, exposes an AdHostBridge object to page script and starts a 30-second timer.
 * Messages from the page pass through MgExchanger into CmpAction, which reports accept or decline,
 * resizes the view in native mode, or ends the dialog. The completion source gets a CmpResult on
 * widget close, or the default result on a failed ready status or timeout; a true ready status
 * stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using DaltaNia.Bridge;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;
using DaltaNia.ViewModels.Core;
using Windows.UI.Core;
using Windows.UI.Xaml.Input;
using WinRTAdAdapter;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

namespace DaltaNia.ViewModels
{
    internal class CmpViewModel : BaseViewModel
    {
        /// <summary>
        /// Created on each control load; Unloaded detaches its handler.
        /// </summary>
        private AdHostBridge _bridge;
        /// <summary>
        /// Set once the page sends its own size; after that, window size changes no longer
        /// overwrite the view's dimensions.
        /// </summary>
        private bool _resized;

        #region Misc

        public override void OnNavigatedTo(NavigationMode e, object param, Type sourcePageType)
        {
            base.OnNavigatedTo(e, param, sourcePageType);

            if (param is CmpNavigationParam navigationParam)
            {
                _options = navigationParam.Options;
                if (_options != null &&
                    _options.DisplayMode == CmpPresentationMode.Popup)
                {
                    // In popup mode the page gets actiontype=2 as its query, so cmp.html becomes
                    // cmp.html?actiontype=2; null options or any other mode keep the URL as given.
                    Url = navigationParam.Url + "?actiontype=2";
                }
                else
                {
                    Url = navigationParam.Url;
                }

                // These are used later to leave the page and to finish the dialog; if the
                // parameter is not a CmpNavigationParam they stay unset.
                _navigateFrame = navigationParam.CurrentFrame;
                _callback = navigationParam.Callback;
                _tcs = navigationParam.Tcs;
            }
        }

        public override void OnNavigatedFrom(NavigationMode e, object param, Type sourcePageType)
        {
            base.OnNavigatedFrom(e, param, sourcePageType);

            if (e == NavigationMode.Back)
            {
                GC.Collect();
            }
        }

        public void Close()
        {
            // Goes back only when the frame has history; otherwise the page stays.
            if (_navigateFrame.CanGoBack)
            {
                _navigateFrame.GoBack(new EntranceNavigationTransitionInfo());
            }
        }

        internal async void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is WebView2 webView)
            {
                // CoreWebView2 is null until this await finishes, so every setting and handler
                // below must come after it.
                await webView.EnsureCoreWebView2Async();

                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                webView.CoreWebView2.Navigate(Url);

                _bridge = new AdHostBridge();
                _bridge.MessageExchange += OnBridgeMessageExchange;
                var adapter = new DispatchAdapter();
                // Page script reaches the bridge as the host object MGADSDK, wrapped by
                // DispatchAdapter; the bridge's MessageExchange events carry the page's messages.
                webView.CoreWebView2.AddHostObjectToScript("MGADSDK",
                                                           adapter.WrapObject(_bridge, adapter));

                // Sets the first size now and again on each window resize, until the page resizes
                // itself.
                updateContainerSize();

                Windows.UI.Xaml.Window.Current.SizeChanged += Current_SizeChanged;

                // The page has 30 seconds to report a ready status before the dialog is failed.
                _startTimer();
            }
        }

        private void _startTimer()
        {
            // A running timer is stopped and, if it still exists, started again, so the 30 seconds
            // count from now; _stopTimer nulls it, so the next start builds a new timer with its
            // own Tick handler.
            _timer?.Stop();

            if (_timer == null)
            {               
                _timer = new DispatcherTimer();
                _timer.Interval = new TimeSpan(0, 0, 30);
                _timer.Tick += (sender, o) =>
                {
                    // A timeout ends the dialog the same way as a failed ready status.
                    FireFailCallback();
                };
            }
           
            _timer.Start();
        }

        private void _stopTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }

        private async void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marked handled so WebView2 opens no window of its own; each link either opens in the
            // system browser or is dropped.
            args.Handled = true;
            var uriString = args.Uri;

            // Relative links and schemes other than http and https, such as mailto, are ignored.
            if (!Uri.TryCreate(uriString, UriKind.Absolute, out var targetUri) ||
                (targetUri.Scheme != Uri.UriSchemeHttps && targetUri.Scheme != Uri.UriSchemeHttp))
            {
                return;
            }

            // Links whose scheme or host differs from the dialog's URL open unchanged in the
            // default browser; same-origin links get device parameters added.
            if (!Uri.TryCreate(Url, UriKind.Absolute, out var pageUri) ||
                !string.Equals(targetUri.Scheme, pageUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(targetUri.Host, pageUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                await Launcher.LaunchUriAsync(targetUri);
                return;
            }

            // The signature is computed over the device id alone.
            var signature = MTransport.Sign(MTransport.SecretKey, DeviceInfo.Info.DeviceId);

            var kvList = new Dictionary<string, string>
                        {
                            { "did", DeviceInfo.Info.DeviceId },
                            { "signature", signature },
                            { "apihost", "https://ad-api.example/ad"},
                        };
            // Keys and values are percent-escaped and joined, giving did=…&signature=…&apihost=…;
            // a null value becomes empty.
            var query = string.Join("&", kvList.Select(
                                        t => $"{Uri.EscapeDataString(t.Key)}={Uri.EscapeDataString(t.Value ?? string.Empty)}"));
            var sb = new StringBuilder();
            // The new query joins the link's own query, if any, ahead of its fragment.
            sb.Append(targetUri.GetLeftPart(UriPartial.Path));
            sb.Append(string.IsNullOrEmpty(targetUri.Query) ? "?" : targetUri.Query + "&");
            sb.Append(query);
            sb.Append(targetUri.Fragment);

            await Launcher.LaunchUriAsync(new Uri(sb.ToString()));
        }

        internal void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not WebView2 webView)
            {
                return;
            }

            // Removing the handlers stops window size changes and page messages from reaching this
            // view model once the control leaves the tree; either may not exist yet when the
            // control leaves before the Loaded handler has finished.
            if (_bridge != null)
                _bridge.MessageExchange -= OnBridgeMessageExchange;
            if (webView.CoreWebView2 != null)
                webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
            Window.Current.SizeChanged -= Current_SizeChanged;
        }

        #endregion

        #region Misc

        private void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            // The deferral is completed in finally, so the page's call gets its answer even when
            // parsing throws.
            var deferral = e.Deferral;
            var method = e.Method;
            var param = e.Param;

            try
            {
                // A new MgExchanger per message routes CMP commands to CmpAction; its return value
                // becomes the result that script receives.
                var parser = new MgExchanger { CmpAction = CmpAction };
                e.Result = parser.MgExchange(method, param);
            }
            finally
            {
                deferral.Complete();
            }
        }

        private async void CmpAction(CommandObject commandObject)
        {
            var type = commandObject.CommandType;
            var param = commandObject.Payload;

            switch (type)
            {
                case "CMPConsentDecline":
                {
                    // The report is sent only if the payload parses, but the raw payload reaches
                    // ApplicationManager2 either way.
                    if (JsonParseHelper.Deserialize<CMPConsentDecline>(param, out var result))
                    {
                        await new MInitialization().ReportCmpConsentDeclineAsync(result);
                    }

                    // Sync it
                    ApplicationManager2.DeclineConstent(param);
                    break;
                }
                case "CMPConsentAccept":
                {
                    if (JsonParseHelper.Deserialize<CMPConsentAccept>(param, out var result))
                    {
                        await new MInitialization().ReportCmpConsentAcceptAsync(result);
                    }

                    // Sync it
                    ApplicationManager2.AcceptConsent(param);
                    break;
                }
                case "CMPWindowResize":
                {
                    // Applies only in native mode; it sets _resized so later window changes keep
                    // the page's size, and centres the view.
                    if (_options != null &&
                        _options.DisplayMode == CmpPresentationMode.Native &&
                        JsonParseHelper.Deserialize<CMPWindowResize>(param, out var result))
                    {
                        _resized = true;
                        WebviewHeight = result.Height;
                        WebviewWidth = result.Width;
                        WebviewHorizontalAlignment = HorizontalAlignment.Center;
                        WebviewVerticalAlignment = VerticalAlignment.Center;
                    }

                    break;
                }
                case "CMPWidgetClosed":
                {
                    // Closing the widget ends the dialog with a CmpResult whose Success is false.
                    FireCallback();
                    break;
                }
                case "CMPReadyStatus":
                {
                    // A true status marks the page ready and stops the timeout; a false status or
                    // a payload that does not parse fails the dialog at once.
                    if (JsonParseHelper.Deserialize<CMPReadyStatus>(param, out var result) && result.Status)
                    {
                        IsReady = true;
                        _stopTimer();
                    }
                    else
                    {
                        FireFailCallback();
                    }
                    break;
                }
            }
        }

        #endregion

        #region NavigationStarting

        public void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (args.Uri == null)
            {
                return;
            }

            // Tracks the URI each navigation starts toward; a navigation with no URI leaves
            // AddressUrl as it was.
            AddressUrl = args.Uri.ToString();
        }

        #endregion

        #region NavigationCompleted

        public void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
        }

        #endregion

        #region Private Methods

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            updateContainerSize();
        }

        private void updateContainerSize()
        {
            if (_resized)
            {
                return;
            }

            // Null options fall into the default case, the same as any non-popup mode.
            switch (_options?.DisplayMode)
            {
                case CmpPresentationMode.Popup:
                {
                    // Popup options bring their own size; other popup settings use 900 wide by 440
                    // high, centred.
                    if (_options is PopupCmpSettingOptions dimensionOptions)
                    {
                        WebviewHeight = dimensionOptions.Height;
                        WebviewWidth = dimensionOptions.Width;
                    }
                    else
                    {
                        WebviewHeight = 440;
                        WebviewWidth = 900;
                    }

                    WebviewVerticalAlignment = VerticalAlignment.Center;
                    WebviewHorizontalAlignment = HorizontalAlignment.Center;
                    break;
                }
                default:
                {
                    // Other modes show a strip 50 high across the top at the window width, so a
                    // 1280-wide window gives 1280 by 50.
                    var bounds = Window.Current.Bounds;
                    var width = bounds.Width;
                    WebviewHeight = 50;
                    WebviewWidth = width;
                    WebviewVerticalAlignment = VerticalAlignment.Top;
                    WebviewHorizontalAlignment = HorizontalAlignment.Stretch;
                    break;
                }
            }
        }

        private void FireCallback()
        {
            _stopTimer();
            _callback?.Invoke();
            // TrySetResult keeps only the first result, so a later timeout or failure cannot
            // replace this one.
            var r = new ApiResult
            {
                Tag = new CmpResult { Success = false }
            };
            _tcs.TrySetResult(r);
        }

        /// <summary>
        /// Used for a timeout and for a failed ready status; it stops the timer and runs the
        /// callback before completing.
        /// </summary>
        private void FireFailCallback()
        {
            _stopTimer();
            _callback?.Invoke();
            _tcs.TrySetResult(ApiResult.DefaultResult);
        }

        #endregion

        #region Fields

        private string _url;
        private string _addressUrl;
        private double _progressValue;
        private bool _isProgressVisible;
        private double _webviewHeight;
        private double _webviewWidth;
        private VerticalAlignment _verticalAlignment;
        private HorizontalAlignment _horizontalAlignment = HorizontalAlignment.Stretch;
        private bool _isReady;
        /// <summary>
        /// Null whenever no timeout is pending.
        /// </summary>
        private DispatcherTimer _timer;

        private ICmpSettingOptions _options;
        private Frame _navigateFrame;
        private Action _callback;
        private TaskCompletionSource<ApiResult> _tcs;

        #endregion

        #region Properties

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public string AddressUrl
        {
            get => _addressUrl;
            set => SetProperty(ref _addressUrl, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public bool IsProgressVisible
        {
            get => _isProgressVisible;
            set => SetProperty(ref _isProgressVisible, value);
        }

        public double WebviewHeight
        {
            get => _webviewHeight;
            set => SetProperty(ref _webviewHeight, value);
        }

        public double WebviewWidth
        {
            get => _webviewWidth;
            set => SetProperty(ref _webviewWidth, value);
        }

        public VerticalAlignment WebviewVerticalAlignment
        {
            get => _verticalAlignment;
            set => SetProperty(ref _verticalAlignment, value);
        }

        public HorizontalAlignment WebviewHorizontalAlignment
        {
            get => _horizontalAlignment;
            set => SetProperty(ref _horizontalAlignment, value);
        }

        public bool IsReady
        {
            get => _isReady;
            set => SetProperty(ref _isReady, value);
        }

        #endregion
    }
}
