/*
 * Shows two side-by-side ad panels for one ad unit and swaps their contents on a timer. Init loads
 * the first pair through GetNextAd and starts the timer only if that load did not close the
 * control. Each load takes a preloaded context from AdPreloader, or fetches one on demand, and
 * puts one item in each enabled side's list. It then starts a background preload so the next tick
 * finds a context ready. The _closed, _isGettingNextAd and _isPreloadingNextAd flags keep loads
 * from overlapping or running after Close, and Close completes Tcs exactly once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Windows.Foundation.Metadata;
using Windows.System;
using Windows.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNia.ViewModels
{
    internal class CoupletAdViewModel : BaseAdViewModel
    {
        #region Fields

        /// <summary>
        /// Rotation period in seconds; GetNextAdCore overwrites it from the access token before
        /// StartTimer reads it, and zero turns rotation off.
        /// </summary>
        private int _refreshInterval = 10;
        private DispatcherTimer _timer;
        /// <summary>
        /// Cleared for good when a background preload fails, which stops the timer and any later
        /// preloads.
        /// </summary>
        private bool _isRefreshEnable = true;
        /// <summary>
        /// Set while a load runs, so a timer tick that fires mid-load returns at once instead of
        /// adding a second pair.
        /// </summary>
        private bool _isGettingNextAd;
        private bool _isPreloadingNextAd;
        /// <summary>
        /// Set only by Close and reset by Init; async steps check it after each await so they drop
        /// their results once the control is closed.
        /// </summary>
        private bool _closed;

        private bool _leftEnable = true;
        private ObservableCollection<AdvertisementDisplayItem> _leftAdList = new ObservableCollection<AdvertisementDisplayItem>();
        private int _leftSelectedIndex;
        private bool _rightEnable = true;
        private ObservableCollection<AdvertisementDisplayItem> _rightAdList = new ObservableCollection<AdvertisementDisplayItem>();
        private int _rightSelectedIndex;

        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickArgs> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;
        #endregion

        #region Public Properties

        public bool LeftEnable
        {
            get => _leftEnable;
            set
            {
                if (_leftEnable == value)
                {
                    return;
                }
                SetProperty(ref _leftEnable, value);
            }
        }

        public ObservableCollection<AdvertisementDisplayItem> LeftAdList
        {
            get => _leftAdList;
            set
            {
                if (_leftAdList == value)
                {
                    return;
                }
                SetProperty(ref _leftAdList, value);
            }
        }

        /// <summary>
        /// Index into LeftAdList of the shown item; each add moves it to the newest item, and
        /// pruning then sets it to 0.
        /// </summary>
        public int LeftSelectedIndex
        {
            get => _leftSelectedIndex;
            set
            {
                if (_leftSelectedIndex == value)
                {
                    return;
                }
                SetProperty(ref _leftSelectedIndex, value);
            }
        }

        public bool RightEnable
        {
            get => _rightEnable;
            set
            {
                if (_rightEnable == value)
                {
                    return;
                }
                SetProperty(ref _rightEnable, value);
            }
        }

        public ObservableCollection<AdvertisementDisplayItem> RightAdList
        {
            get => _rightAdList;
            set
            {
                if (_rightAdList == value)
                {
                    return;
                }
                SetProperty(ref _rightAdList, value);
            }
        }

        public int RightSelectedIndex
        {
            get => _rightSelectedIndex;
            set
            {
                if (_rightSelectedIndex == value)
                {
                    return;
                }
                SetProperty(ref _rightSelectedIndex, value);
            }
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Declared async void, so callers cannot await it; the outcome reaches them through Tcs,
        /// which Close completes.
        /// </summary>
        public override async void Init(string adUnit, AdFormat adType, TaskCompletionSource<ApiResult> tcs,
            IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);
            _closed = false;
            _isRefreshEnable = true;
            _isGettingNextAd = false;
            _isPreloadingNextAd = false;
            // The cache is cleared before the first load so the image fetch for that load does not
            // race with a clear.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, new List<string>());
            await GetNextAd();
            // A failed first load has already run Close, which completes Tcs, so the timer only
            // starts after a successful load with rotation still enabled.
            if (!Tcs.Task.IsCompleted && _isRefreshEnable)
            {
                StartTimer();
            }
        }

        public void SetOnCloseAction(Action<AdCloseEventArgs2> closeHandler)
        {
            _closeHandler = closeHandler;
        }

        public void SetOnClickAction(Action<AdClickArgs> clickHandler)
        {
            _clickHandler = clickHandler;
        }

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            _inAppWebViewHandler = inAppWebViewHandler;
        }
        #endregion

        /// <summary>
        /// Single-side display modes turn off the other side, and GetNextAdCore and the close
        /// methods read these flags. Any other mode leaves both sides on.
        /// </summary>
        protected override void PrepareOptions(IAdSettingOptions options)
        {
            base.PrepareOptions(options);
            if (options is CoupletAdSettings coupletAdOptions)
            {
                ControlVerticalAlignment = coupletAdOptions.VerticalAlignment;
                switch ((CoupletSide)coupletAdOptions.CoupletDisplayMode)
                {
                    case CoupletSide.LeftOnly:
                        RightEnable = false;
                        break;
                    case CoupletSide.RightOnly:
                        LeftEnable = false;
                        break;
                }
            }
        }
        
        /// <summary>
        /// Opens a fixed web address through the system launcher; the result of the launch is not
        /// checked.
        /// </summary>
        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.adprovider.example"));
        }

        /// <summary>
        /// Does nothing while LeftAdList holds no item at LeftSelectedIndex. The popup query
        /// carries the device id, the access token's session and token, the app id, the unit id and
        /// the ad's resource and material ids.
        /// </summary>
        public void ShowLeftFeedback()
        {
            var item = LeftAdList.ElementAtOrDefault(LeftSelectedIndex);
            if (item is null)
            {
                return;
            }
            AdvertisingManager2.ShowPopupWebView("https://feedback.ad.adprovider.example?did=" + DeviceInfo.Info.DeviceId + "&sessionId=" + ApplicationManager2.AccessToken?.SessionId + "&token=" + ApplicationManager2.AccessToken?.Token + "&appId=" + ApplicationManager2.AppId + "&unitId=" + item.AdUnitId + "&resourceId=" + item.Ad?.ResourceId + "&materialId=" + item.Ad?.MaterialId);
        }

        public void ShowRightFeedback()
        {
            var item = RightAdList.ElementAtOrDefault(RightSelectedIndex);
            if (item is null)
            {
                return;
            }
            AdvertisingManager2.ShowPopupWebView("https://feedback.ad.adprovider.example?did=" + DeviceInfo.Info.DeviceId + "&sessionId=" + ApplicationManager2.AccessToken?.SessionId + "&token=" + ApplicationManager2.AccessToken?.Token + "&appId=" + ApplicationManager2.AppId + "&unitId=" + item.AdUnitId + "&resourceId=" + item.Ad?.ResourceId + "&materialId=" + item.Ad?.MaterialId);
        }

        /// <summary>
        /// Returns true only when this call closed the whole control. While the right side is still
        /// shown it just hides the left side and returns false.
        /// </summary>
        public bool LeftClose()
        {
            LeftEnable = false;
            if (LeftEnable || RightEnable)
            {
                return false;
            }
            // Only the side closed last reports the close. Hiding the first side reports nothing.
            var item = LeftAdList.ElementAtOrDefault(LeftSelectedIndex);
            item?.ReportClose();
            Close(true);

            return true;
        }

        public bool RightClose()
        {
            RightEnable = false;
            if (LeftEnable || RightEnable)
            {
                return false;
            }
            var item = RightAdList.ElementAtOrDefault(RightSelectedIndex);
            item?.ReportClose();
            Close(true);
            return true;
        }

        /// <summary>
        /// Repeat calls do nothing. The order is: complete Tcs (an empty ApiResult on success,
        /// DefaultResult otherwise), stop the timer, dispose the items, drop any preload contexts
        /// left, then tell the close handler.
        /// </summary>
        public void Close(bool success)
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            Tcs.TrySetResult(success ? new ApiResult() : ApiResult.DefaultResult);
            StopTimer();
            ClearAdLists();
            ClearPreloadContextsIfRequired();
            _closeHandler?.Invoke(new AdCloseEventArgs2
            {
                UnitId = AdUnitId
            });
        }

        /// <summary>
        /// Re-entry guard around GetNextAdCore. The finally block clears the flag even when the
        /// load throws, so later ticks can still load.
        /// </summary>
        private async Task GetNextAd()
        {
            if (_closed || _isGettingNextAd)
            {
                return;
            }
            _isGettingNextAd = true;
            try
            {
                await GetNextAdCore();
            }
            finally
            {
                _isGettingNextAd = false;
            }
        }

        private async Task GetNextAdCore()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close(false);
                return;
            }
            // A context stored by the last background preload is used first. Without one, controls
            // that need a preload close, and a preload already in flight makes this tick give up
            // and wait for the next one.
            if (!AdPreloader.TryConsumeContext(AdUnitId, out var context))
            {
                if (PreloadRequired)
                {
                    Close(false);
                    return;
                }
                if (_isPreloadingNextAd)
                {
                    return;
                }
                var preloadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Couplet, MediaType, !PreloadRequired);
                // The control may have closed during the await. The context that was just
                // preloaded is then cleared instead of shown.
                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }
                if (!preloadResult.ReturnValue)
                {
                    Close(false);
                    return;
                }
                if (!AdPreloader.TryConsumeContext(AdUnitId, out context))
                {
                    Close(false);
                    return;
                }
            }
            var adList = context.Advertisemnts;
            if (adList is null)
            {
                Close(false);
                return;
            }
            if (adList.Count <= 0)
            {
                Close(false);
                return;
            }

            // A zero or negative rotation interval from the token becomes 0, which makes
            // StartTimer skip the timer. The value only applies when the timer is first created.
            _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval > 0 ? ApplicationManager2.AccessToken.AdRotationInterval : 0;

            AdUnitEnable = true;

            // The keys "{AdUnitId}_0" and "{AdUnitId}_1" pick each side's preloaded sub-context in
            // AddNewAd.
            if (LeftEnable)
            {
                var adv = adList[0];
                var uniqueKey = $"{AdUnitId}_0";
                AddNewAd(uniqueKey, adv, true, context);
            }

            if (RightEnable)
            {
                // The right side gets the second ad whenever two or more came back. With one ad,
                // both sides show adList[0].
                var adv = adList.Count >= 2 ? adList[1] : adList[0];
                var uniqueKey = $"{AdUnitId}_1";
                AddNewAd(uniqueKey, adv, false, context);
            }
            // Starts the next preload without waiting for it, so the next tick usually finds a
            // context ready.
            TryPreloadNextAd();
        }

        /// <summary>
        /// Image media takes precedence over web media. A web ad reuses its preloaded WebView2 only
        /// if the sub-context for uniqueKey is ready, and otherwise loads its URL fresh. An ad with
        /// neither closes the whole control.
        /// </summary>
        private void AddNewAd(string uniqueKey, Advertisement advertisement, bool left, AdContext context)
        {
            if (advertisement?.Media is null)
            {
                Close(false);
                return;
            }
            if (advertisement.Media.Image != null)
            {
                ShowImageAd(advertisement, advertisement.Media.Image, left);
            }
            else if (advertisement.Media.Web != null)
            {
                if (context.SubContexts.TryGetValue(uniqueKey, out var subContext) && subContext.IsReady)
                {
                    ShowPreloadWebAd(advertisement, advertisement.Media.Web, subContext.WebView, left);
                }
                else
                {
                    ShowWebAd(advertisement, advertisement.Media.Web, left);
                }
            }
            else
            {
                Close(false);
            }
        }

        /// <summary>
        /// Fire-and-forget (async void). A failed preload does not close the control; it keeps the
        /// current ads and turns rotation off for good.
        /// </summary>
        private async void TryPreloadNextAd()
        {
            if (_closed || !_isRefreshEnable || _isPreloadingNextAd)
            {
                return;
            }
            _isPreloadingNextAd = true;
            try
            {
                var preloadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Couplet, MediaType, !PreloadRequired);
                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }
                if (!preloadResult.ReturnValue)
                {
                    _isRefreshEnable = false;
                    StopTimer();
                }
            }
            finally
            {
                _isPreloadingNextAd = false;
            }
        }

        /// <summary>
        /// The image loads asynchronously, so this item can join its list after GetNextAdCore has
        /// returned. The _closed check drops it if the control closed in the meantime.
        /// </summary>
        private async void ShowImageAd(Advertisement advertisement, ImageMedia media, bool left)
        {
            var imageUrl = media.Url;
            var img = await ImageCache.Instance.GetFromCacheAsync(new Uri(imageUrl), CachePath);
            if (_closed)
            {
                return;
            }
            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Couplet,
                Ad = advertisement,
                Source = img,
                ClickHandler = _clickHandler
            };
            // After Add, Count - 1 is the new item's index. On the first load (empty list, index
            // 0) Count - 1 is 0, so the first branch keeps 0. On a later load (one item, index 0)
            // Count becomes 2 and the index moves up to 1, the new item. Either way the new item
            // is selected before the older items are pruned.
            if (left)
            {
                LeftAdList.Add(item);
                if (LeftSelectedIndex == LeftAdList.Count - 1)
                {
                    LeftSelectedIndex = 0;
                }
                else
                {
                    ++LeftSelectedIndex;
                }
                _tryRemoveOutdatedItem(item, true);
            }
            else
            {
                RightAdList.Add(item);
                if (RightSelectedIndex == RightAdList.Count - 1)
                {
                    RightSelectedIndex = 0;
                }
                else
                {
                    ++RightSelectedIndex;
                }
                _tryRemoveOutdatedItem(item, false);
            }

            // The show is reported only after the item is in the list. ConfigureAwait(false) lets
            // the rest of the method run off the UI thread.
            await item.ReportShowAd().ConfigureAwait(false);
        }

        private void ShowWebAd(Advertisement advertisement, WebMedia media, bool left)
        {
            var url = media.Url;
            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Couplet,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler
            };
            if (left)
            {
                LeftAdList.Add(item);
                if (LeftSelectedIndex == LeftAdList.Count - 1)
                {
                    LeftSelectedIndex = 0;
                }
                else
                {
                    ++LeftSelectedIndex;
                }
                _tryRemoveOutdatedItem(item, true);
            }
            else
            {
                RightAdList.Add(item);
                if (RightSelectedIndex == RightAdList.Count - 1)
                {
                    RightSelectedIndex = 0;
                }
                else
                {
                    ++RightSelectedIndex;
                }
                _tryRemoveOutdatedItem(item, false);
            }
        }

        /// <summary>
        /// Wraps the already loaded WebView2 from the preload context instead of a URL, so the ad
        /// appears without loading again.
        /// </summary>
        private void ShowPreloadWebAd(Advertisement advertisement, WebMedia media, WebView2 wb, bool left)
        {
            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                Ad = advertisement,
                WebView2Instance = wb,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler
            };
            if (left)
            {
                LeftAdList.Add(item);
                if (LeftSelectedIndex == LeftAdList.Count - 1)
                {
                    LeftSelectedIndex = 0;
                }
                else
                {
                    ++LeftSelectedIndex;
                }
                _tryRemoveOutdatedItem(item, true);
            }
            else
            {
                RightAdList.Add(item);
                if (RightSelectedIndex == RightAdList.Count - 1)
                {
                    RightSelectedIndex = 0;
                }
                else
                {
                    ++RightSelectedIndex;
                }
                _tryRemoveOutdatedItem(item, false);
            }
        }

        /// <summary>
        /// Keeps only refItem in the chosen list. The other items are disposed before they are
        /// removed, and the list is copied with ToList because an ObservableCollection cannot
        /// change while it is being enumerated.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem, bool left)
        {
            var fromList = left ? LeftAdList : RightAdList;
            if (fromList.Count <= 1)
            {
                return;
            }
            
            var items = fromList.Where(i => i != refItem).ToList();
            foreach (var i in items)
            {
                i.Cleanup();
                fromList.Remove(i);
            }
            // refItem is now the only entry, so index 0 points at it.
            if (left)
            {
                LeftSelectedIndex = 0;
            }
            else
            {
                RightSelectedIndex = 0;
            }
        }
        
        /// <summary>
        /// Stops any running timer first, so calling it twice never doubles the ticks. The timer
        /// and its Tick handler are created once, so the interval stays at the value
        /// _refreshInterval had at that moment.
        /// </summary>
        private void StartTimer()
        {
            _timer?.Stop();
            if (_refreshInterval <= 0)
            {
                return;
            }
            if (_timer is null)
            {
                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(_refreshInterval)
                };
                // Overlapping ticks are harmless because GetNextAd returns at once while a load is
                // running.
                _timer.Tick += async (sender, o) => { await GetNextAd(); };
            }

            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }

        /// <summary>
        /// Close already clears the preload contexts, so they are cleared here only when the
        /// control was never closed.
        /// </summary>
        public override void OnCleanUp()
        {
            StopTimer();
            ClearAdLists();
            if (!_closed)
            {
                ClearPreloadContextsIfRequired();
            }
            base.OnCleanUp();
            
        }
        
        private void ClearAdLists()
        {
            ClearAdList(LeftAdList);
            ClearAdList(RightAdList);
            LeftSelectedIndex = 0;
            RightSelectedIndex = 0;
        }
        
        /// <summary>
        /// Each item is disposed through a copy of the list, then the list is emptied, so no panel
        /// keeps a WebView or image that is no longer shown.
        /// </summary>
        private void ClearAdList(ObservableCollection<AdvertisementDisplayItem> adList)
        {
            foreach (var i in adList.ToList())
            {
                i.Cleanup();
            }
            adList.Clear();
        }

        /// <summary>
        /// Handles consent commands from web ads. The payload is parsed, reported to the service,
        /// and then the raw payload goes to ApplicationManager2. A payload that fails to parse, or
        /// any other command type, is ignored.
        /// </summary>
        private async void _cmpHandler(CommandObject commandObject)
        {
            switch (commandObject.CommandType)
            {
                case "CMPConsentDecline":
                    if (JsonParseHelper.Deserialize<CMPConsentDecline>(commandObject.Payload, out var cmpConsentDecline))
                    {
                        var service = new MInitialization();
                        await service.ReportCmpConsentDeclineAsync(cmpConsentDecline);
                        ApplicationManager2.DeclineConstent(commandObject.Payload);
                    }
                    break;

                case "CMPConsentAccept":
                    if (JsonParseHelper.Deserialize<CMPConsentAccept>(commandObject.Payload, out var cmpConsentAccept))
                    {
                        JsonParseHelper.Serialize(cmpConsentAccept.ConsentPermissions, out string consentPermissionsStr);
                        var service = new MInitialization();
                        await service.ReportCmpConsentAcceptAsync(cmpConsentAccept);
                        ApplicationManager2.AcceptConsent(commandObject.Payload);
                    }
                    break;
            }
        }
    }
}
