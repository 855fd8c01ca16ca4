/*
 * The internal ad manager behind AdvertisingManager, its services and the ad view models. ShowAd
 * takes the unit's control from AdControlFactory, passes its show, close and click callbacks on to
 * the three events and to UnitySetInputEvent, shows it and waits until the control completes.
 * PreloadAd runs AdPreloader on a completion source and returns what it completes with. In-app web
 * pages open in a full-window popup web view that follows the page's new windows and closes when
 * the page asks; consent pages open in CmpPopupWebViewControl.
 */
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;

namespace DaltaNia;

internal sealed class AdvertisingManager2
{
#region Events
    public static event System.EventHandler<AdClickEventArgs> ClickAdEvent;

    public static event System.EventHandler<AdCloseEventArgs> CloseAdEvent;

    public static event System.EventHandler<AdOpenEventArgs> OpenAdEvent;

    internal static void FireClickAdEvent(AdClickEventArgs args)
    {
        var action = ClickAdEvent;
        action?.Invoke(null, args);
    }
#endregion

#region ShowAd
    /// <summary>
    /// Without options the control gets plain AdSettings whose media type is the format's name, as
    /// AdvertisingManager.PreloadAd does. preloadRequired makes the view model use only preloaded
    /// ads.
    /// </summary>
    public static Task<ApiResult> ShowAd(string unitId, AdFormat adType, IAdSettingOptions options, bool preloadRequired)
    {
        // The controls' Show resumes after the control's own Close has returned, on the UI thread.
        var tcs = new TaskCompletionSource<ApiResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        DispatcherHelper.SafeInvoke(() =>
        {
            try
            {
                var control = AdControlFactory.CreateAdControl(unitId, adType, OnShow, OnClose, FireClickAdEvent,
                    e => ShowPopupWebView(e.Url), e => new Controls.Advertising.CmpPopupWebViewControl().Show(e));
                options ??= new AdSettings { MediaType = adType.ToString() };
                switch (control)
                {
                    case Controls.Advertising.FullScreenAdControl c:
                        c.SetPreloadRequired(preloadRequired);
                        c.Show(unitId, tcs, options);
                        break;
                    case Controls.Advertising.InterstitialAdControl c:
                        c.SetPreloadRequired(preloadRequired);
                        c.Show(unitId, tcs, options);
                        break;
                    case Controls.Advertising.BannerAdControl c:
                        c.SetPreloadRequired(preloadRequired);
                        c.Show(unitId, tcs, options);
                        break;
                    case Controls.Advertising.CoupletAdControl c:
                        c.SetPreloadRequired(preloadRequired);
                        c.Show(unitId, tcs, options);
                        break;
                    case Controls.Advertising.RewardAdControl c:
                        c.SetPreloadRequired(preloadRequired);
                        c.Show(unitId, tcs, options);
                        break;
                    case Controls.Advertising.CustomAdControl c:
                        c.SetPreloadRequired(preloadRequired);
                        c.Show(unitId, tcs, options);
                        break;
                }
            }
            catch (System.NotSupportedException ex)
            {
                tcs.TrySetResult(Services.Core.Transport.ErrorHandler.MakeErrorResult(0xFFFFFF, ex.Message));
            }
        });
        return tcs.Task;
    }

    private static void OnShow()
    {
        var action = OpenAdEvent;
        action?.Invoke(null, new AdOpenEventArgs());
        ApplicationManager2.FireUnitySetInputEvent(true);
    }

    private static void OnClose(AdCloseEventArgs args)
    {
        var action = CloseAdEvent;
        action?.Invoke(null, args);
        ApplicationManager2.FireUnitySetInputEvent(false);
    }

    /// <summary>
    /// False when no control of the unit is open.
    /// </summary>
    public static bool CloseAd(string unitId)
    {
        return AdControlFactory.ForceCloseAdControl(unitId);
    }
#endregion

#region PreloadAd
    public static Task<ApiResult> PreloadAd(string adUnitId, AdFormat adType, string mediaType, bool forceReady)
    {
        var tcs = new TaskCompletionSource<ApiResult>();
        AdPreloader.Preload(adUnitId, adType, mediaType, tcs, forceReady);
        return tcs.Task;
    }
#endregion

#region PopupWebView
    public static void ShowPopupWebView(string url)
    {
        DispatcherHelper.SafeInvoke(() =>
        {
            var bounds = Windows.UI.Xaml.Window.Current.Bounds;
            var webView = new Microsoft.UI.Xaml.Controls.WebView2 { Width = bounds.Width, Height = bounds.Height };
            var popup = new Windows.UI.Xaml.Controls.Primitives.Popup { Child = webView, Width = bounds.Width, Height = bounds.Height };
            var vm = new ViewModels.PopupWebViewViewModel();
            // The web view follows Url, which a page's new-window request changes.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.Url)) webView.Source = new System.Uri(vm.Url); };
            vm.Init(url);
            vm.SetOnCloseAction(() => popup.IsOpen = false);
            webView.Loaded += vm.OnWebViewControlLoaded;
            webView.Unloaded += vm.OnWebViewControlUnloaded;
            popup.IsOpen = true;
        });
    }
#endregion
}
