/*
 * Holds one displayed ad and the state a view binds to. Setting an image, URL or media source
 * marks the item ready through Init and sets IsMedia, with change notifications raised by
 * SetProperty. Assigning a WebView2 hooks its load, unload and navigation events. On load, the
 * control's core is configured and a new bridge is exposed to page script under a fixed name, and
 * script calls go through an exchanger that can forward reward and consent commands to the owner's
 * handlers. Clicks launch the redirect target with a tracking query, and shown, clicked, completed
 * and closed events go to AdApi keyed by unit, resource and material.
 */
using DaltaNia.Bridge;
using DaltaNia.Models.Core;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;
using Windows.System;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNia.Models
{
    class AdvertisementDisplayItem : NotifyBase
    {
        #region Props

        public string AdUnitId { get; set; }

        public AdFormat AdType { get; set; }

        public Advertisement Ad { get; set; }

        /// <summary>
        /// Callbacks set by the owner; each is invoked only when non-null, and Cleanup clears all
        /// four.
        /// </summary>
        public Action<AdClickArgs> ClickHandler { get; set; } = null;

        public Action<AdWebArgs> InAppWebViewHandler { get; set; } = null;

        public Action<CommandObject> RewardedAdCommandHandler { get; set; } = null;

        public Action<CommandObject> CmpHandler { get; set; } = null;

        private BitmapImage _source;
        /// <summary>
        /// A different image marks the item initialized and non-media; assigning the same instance
        /// returns early, so no notification is raised and no flag changes.
        /// </summary>
        public BitmapImage Source
        {
            get { return _source; }
            set
            {
                if (_source == value)
                    return;

                SetProperty(ref _source, value);

                Init = true;
                IsMedia = false;
            }
        }

        private Uri _url;
        /// <summary>
        /// Both navigation handlers compare the loaded page against this value, so a show is
        /// reported only when the ad's own URL finishes loading.
        /// </summary>
        public Uri Url
        {
            get { return _url; }
            set
            {
                if (_url == value)
                    return;

                SetProperty(ref _url, value);

                Init = true;
                IsMedia = false;
            }
        }

        private WebView2 _webview2Instance;
        /// <summary>
        /// Swapping controls first releases and closes the old one, then resets the closed flag so
        /// the new control can be closed later; assigning null only releases the old control.
        /// </summary>
        public WebView2 WebView2Instance
        {
            get { return _webview2Instance; }
            set
            {
                if (_webview2Instance == value)
                    return;

                if (_webview2Instance != null)
                    ReleaseWebView2(_webview2Instance, true);

                _webView2Closed = false;
                SetProperty(ref _webview2Instance, value);
                if (_webview2Instance != null)
                    _initializeWebView2(_webview2Instance);
            }
        }

        private MediaSource _mediaSource;
        /// <summary>
        /// The only setter that turns IsMedia on; Cleanup disposes this source and drops it.
        /// </summary>
        public MediaSource MediaSource
        {
            get { return _mediaSource; }
            set
            {
                if (_mediaSource == value)
                    return;

                SetProperty(ref _mediaSource, value);

                Init = true;
                IsMedia = true;
            }
        }

        private bool _isMedia;
        public bool IsMedia
        {
            get { return _isMedia; }
            set
            {
                if (_isMedia == value)
                    return;

                SetProperty(ref _isMedia, value);
            }
        }

        private bool _init;
        public bool Init
        {
            get { return _init; }
            set
            {
                if (_init == value)
                    return;

                SetProperty(ref _init, value);
            }
        }

        /// <summary>
        /// Captured from the MediaPlayerElement when it loads; the volume, pause and resume methods
        /// do nothing until it is set.
        /// </summary>
        private MediaPlayer _player;

        /// <summary>
        /// Keeps Close from being called twice on the same control; it is reset whenever a new
        /// WebView2 is assigned.
        /// </summary>
        private bool _webView2Closed;
        /// <summary>
        /// The bridge currently exposed to page script; it is replaced on each load and cleared on
        /// unload, so messages arriving after that find null and return.
        /// </summary>
        private AdHostBridge _bridge;
        #endregion

        /// <summary>
        /// Entry point for callers that cannot await; ClickAdAsync does the work.
        /// </summary>
        async public void ClickAd()
        {
            await this.ClickAdAsync();
        }

        async internal Task ClickAdAsync()
        {
            // Nothing happens without a unit id and a redirect; the app-store target replaces the
            // web page with a store product link.
            if (!string.IsNullOrEmpty(AdUnitId) && Ad?.Redirect != null)
            {
                string url = Ad.Redirect.Webpage;
                if (Ad.Redirect.Target == "windows.appstore")
                {
                    url = $@"ms-windows-store://pdp/?ProductId={Ad.Redirect.WindowsApp.ProductId}";
                }
                // An ad that leads nowhere launches nothing; its click is still reported.
                if (!string.IsNullOrEmpty(url))
                {
                    if (url.Contains("?"))
                    {
                        url += $@"&cid=ad-{AdUnitId}:{Ad.ResourceId}";
                    }
                    else
                    {
                        url += $@"?cid=ad-{AdUnitId}:{Ad.ResourceId}";
                    }
                    await Launcher.LaunchUriAsync(new Uri(url));
                }
                // The click is reported before the owner's handler runs, and RewardId falls back
                // to empty, so the args never carry null for it.
                await this.ReportClickAd();

                var handler = this.ClickHandler;
                if (handler != null)
                {
                    AdClickArgs e = new AdClickArgs()
                    {
                        UnitId = this.AdUnitId,
                        ResourceId = this.Ad.ResourceId,
                        MaterialId = this.Ad.MaterialId,
                        RewardId = this.Ad.RewardId ?? string.Empty
                    };
                    handler(e);
                }
            }
        }

        /// <summary>
        /// Shared by all four report methods; it skips silently when there is no unit id or ad, and
        /// ConfigureAwait(false) lets the continuation run off the calling context.
        /// </summary>
        internal async Task InternalReportEvent(string eventType)
        {
            if (!string.IsNullOrEmpty(this.AdUnitId) && this.Ad != null)
            {
                string extraData = this.Ad.RewardId ?? string.Empty;
                await new AdApi().ReportEventAsync(this.AdUnitId, this.AdType, eventType, this.Ad.ResourceId, this.Ad.MaterialId, extraData).ConfigureAwait(false);
            }
        }

        internal async Task ReportShowAd()
        {
            await this.InternalReportEvent("shown");
        }

        internal async Task ReportClickAd()
        {
            await this.InternalReportEvent("clicked");
        }

        internal async Task ReportRewardCompleted()
        {
            await this.InternalReportEvent("completed");
        }

        internal async void ReportClose()
        {
            await this.InternalReportEvent("closed");
        }

        /// <summary>
        /// Sends feedback with an empty final argument, under the same unit-id and ad guard as the
        /// reports.
        /// </summary>
        internal async void Feedback()
        {
            if (!string.IsNullOrEmpty(this.AdUnitId) && this.Ad != null)
            {
                await new AdApi().FeedbackAsync(this.AdUnitId, this.Ad.ResourceId, this.Ad.MaterialId, "");
            }
        }

        /// <summary>
        /// Runs from the WebView2Instance setter; it reports a show at once, separately from the
        /// show reported after a matching navigation completes.
        /// </summary>
        async private void _initializeWebView2(WebView2 webview)
        {
            webview.Loaded += this.OnWebViewControlLoaded;
            webview.Unloaded += this.OnWebViewControlUnloaded;
            webview.NavigationCompleted += OnNavigationCompleted2;

            await this.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// Handles the older WebView control: after this ad's URL loads, it hides scrollbars and
        /// disables touch zoom through script, then reports a show.
        /// </summary>
        async internal void OnNavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            if (args.Uri == this.Url && args.IsSuccess)
            {
                await sender.InvokeScriptAsync("eval", new[] { "document.body.style.overflow = 'hidden';" });
                await sender.InvokeScriptAsync("eval", new[] { "document.body.style['-ms-content-zooming'] = 'none';" });

                await this.ReportShowAd().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// On the older control, a new-window request goes to the in-app handler when one is set,
        /// and the default window is suppressed; a click is reported either way.
        /// </summary>
        async internal void OnNewWindowRequested(WebView sender, WebViewNewWindowRequestedEventArgs args)
        {
            if (this.InAppWebViewHandler != null)
            {
                this.InAppWebViewHandler(new AdWebArgs()
                {
                    Url = args.Uri.ToString()
                });

                args.Handled = true;
            }

            await this.ReportClickAd().ConfigureAwait(false);
        }

        /// <summary>
        /// The core must exist before its settings can be changed. Any earlier bridge and host
        /// object are removed first, so reloading the control replaces them instead of adding more,
        /// and the -= before += keeps one subscription across repeated loads.
        /// </summary>
        async internal void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
        {
            var webView = sender as WebView2;
            if (webView == null)
                return;

            // Adopts a control that was attached without going through the setter, so Cleanup can
            // still release it.
            if (_webview2Instance == null)
                _webview2Instance = webView;

            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested2;
            webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested2;
            ReleaseBridge();
            TryRemoveHostObject(webView);
            _bridge = new AdHostBridge();
            _bridge.Owner = webView;
            _bridge.MessageExchange += OnBridgeMessageExchange;
            var hostAdapter = new WinRTAdAdapter.DispatchAdapter();
            // Page script reaches the bridge under this name; TryRemoveHostObject removes the same
            // name.
            webView.CoreWebView2.AddHostObjectToScript("MGADSDK", hostAdapter.WrapObject(_bridge, hostAdapter));
        }

        /// <summary>
        /// Uses the control's current Source rather than the event args, so a navigation that ends
        /// anywhere but Url reports nothing.
        /// </summary>
        async internal void OnNavigationCompleted2(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess && sender.Source == this.Url)
            {
                string script = @"document.body.style.overflow = 'hidden';";
                await sender.ExecuteScriptAsync(script);

                await this.ReportShowAd().ConfigureAwait(false);
            }
        }

        async private void OnNewWindowRequested2(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            var s = args.Uri.ToString();
            // Links with this prefix open outside the app, with the device id, a signature over it
            // and an API host appended as escaped query parameters. All other links go to the
            // in-app handler, and a click is reported for them.
            if (s.StartsWith("https://promo-portal.example/privacy.html"))
            {
                args.Handled = true;

                var uri = args.Uri;

                var signature = MTransport.Sign(MTransport.SecretKey, DeviceInfo.Info.DeviceId);

                var queryParamerters = new Dictionary<string, string>()
                {
                    { "did", DeviceInfo.Info.DeviceId },
                    { "signature", signature },
                    { "apihost", "https://service-gateway.example/ad" },
                };


                var queryString = queryParamerters.Select(t => $"{Uri.EscapeDataString(t.Key)}={Uri.EscapeDataString(t.Value ?? string.Empty)}");

                StringBuilder uriStringBuilder = new StringBuilder();

                uriStringBuilder.Append($"{uri}?");
                uriStringBuilder.Append(string.Join("&", queryString));

                await Launcher.LaunchUriAsync(new Uri(uriStringBuilder.ToString()));
            }
            else
            {
                if (this.InAppWebViewHandler != null)
                {
                    args.Handled = true;

                    // The deferral is held while the handler runs synchronously, and it is
                    // disposed in finally even if the handler throws.
                    var deferral = args.GetDeferral();
                    try
                    {
                        this.InAppWebViewHandler(new AdWebArgs()
                        {
                            Url = s
                        });
                    }
                    finally
                    {
                        deferral?.Dispose();
                    }
                }

                await this.ReportClickAd().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Invoked when page script calls the bridge. The deferral completes in finally, so the
        /// script call returns even when the bridge is gone or the exchange throws; in those cases
        /// Result stays unset.
        /// </summary>
        private void OnBridgeMessageExchange(object sender, AdHostBridgeExchangeArgs e)
        {
            var deferral = e.Deferral;
            var method = e.Method;
            var param = e.Param;

            try
            {
                if (_bridge == null)
                    return;

                string rs = new MgExchanger()
                {
                    Owner = _bridge.Owner,
                    RewardedAdAction = this.RewardedAdAction,
                    CmpAction = this.CmpAction
                }.MgExchange(method, param);

                e.Result = rs;
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Commands from the bridge go to whichever handler is current at call time, so a handler
        /// set after load still receives them.
        /// </summary>
        private void RewardedAdAction(CommandObject commandObject)
        {
            RewardedAdCommandHandler?.Invoke(commandObject);
        }

        private void CmpAction(CommandObject commandObject)
        {
            CmpHandler?.Invoke(commandObject);
        }

        /// <summary>
        /// Bound to the player element's Loaded event; a sender of any other type is ignored.
        /// </summary>
        public void MediaPlayerLoaded(object sender, RoutedEventArgs e)
        {
            MediaPlayerElement player = sender as MediaPlayerElement;
            if (player == null)
                return;

            _player = player.MediaPlayer;
        }

        public void SetMediaVolume(double volume)
        {
            if (_player == null)
                return;

            _player.Volume = volume;
        }

        public void PauseMedia()
        {
            if (_player == null)
                return;

            _player.Pause();
        }

        public void ResumeMedia()
        {
            if (_player == null)
                return;

            _player.Play();
        }

        /// <summary>
        /// Media is disposed and paused, the web view is released and closed, the bridge is
        /// detached, and then the handlers are cleared so no callback reaches a discarded owner.
        /// Each step checks for null, so a second call does nothing further.
        /// </summary>
        internal void Cleanup()
        {
            if (_mediaSource != null)
            {
                _mediaSource.Dispose();
                _mediaSource = null;
            }

            if (_player != null)
            {
                _player.Pause();
                _player = null;
            }

            if (_webview2Instance != null)
            {
                ReleaseWebView2(_webview2Instance, true);
                _webview2Instance = null;
            }

            ReleaseBridge();

            ClickHandler = null;
            InAppWebViewHandler = null;
            RewardedAdCommandHandler = null;
            CmpHandler = null;
        }

        /// <summary>
        /// Undoes the subscriptions made in _initializeWebView2 and OnWebViewControlLoaded. Close
        /// runs at most once per assigned control, and errors from it are ignored.
        /// </summary>
        private void ReleaseWebView2(WebView2 webview, bool close)
        {
            if (webview == null)
                return;

            webview.Loaded -= this.OnWebViewControlLoaded;
            webview.Unloaded -= this.OnWebViewControlUnloaded;
            webview.NavigationCompleted -= OnNavigationCompleted2;
            if (webview.CoreWebView2 != null)
            {
                webview.CoreWebView2.NewWindowRequested -= OnNewWindowRequested2;
                TryRemoveHostObject(webview);
            }

            WebView2Helper.DetachWebView2(webview);

            if (close && !_webView2Closed)
            {
                _webView2Closed = true;
                try
                {
                    webview.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unsubscribes before dropping the reference, so a bridge still held by page script no
        /// longer raises into this item.
        /// </summary>
        private void ReleaseBridge()
        {
            if (_bridge == null)
                return;

            _bridge.MessageExchange -= OnBridgeMessageExchange;
            _bridge.Owner = null;
            _bridge = null;
        }

        /// <summary>
        /// Errors are swallowed, which covers a host object that was never added and a core that
        /// was not yet created.
        /// </summary>
        private void TryRemoveHostObject(WebView2 webview)
        {
            try
            {
                webview.CoreWebView2.RemoveHostObjectFromScript("MGADSDK");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unload drops the new-window subscription and the bridge but keeps the control and its
        /// Loaded hook, so the next load rebuilds both.
        /// </summary>
        internal void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
        {
            var webview = sender as WebView2;
            if (webview?.CoreWebView2 != null)
            {
                webview.CoreWebView2.NewWindowRequested -= OnNewWindowRequested2;
            }

            ReleaseBridge();
        }
    }
}
