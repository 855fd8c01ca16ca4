/*
 * Shows one banner ad at a time for an ad unit and swaps it on a timer. Init clears the image
 * cache, fetches the first ad and then starts the rotation timer, and each tick fetches the next
 * ad. A fetch first takes a preloaded context from AdPreloader or requests one, then shows its
 * first advertisement in one of three ways: as a cached image, as a WebView2 that is already
 * loaded, or as a web item that loads a URL. Every show path then starts a preload for the
 * following ad. The flags _isGettingNextAd and _isPreloadingNextAd keep fetches and preloads from
 * overlapping, and _closed is checked after awaits so late results do not touch a closed banner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Windows.UI.Xaml;

namespace DaltaNia.ViewModels
{
    class BannerAdViewModel : BaseAdViewModel
    {
        #region Properties

        /// <summary>
        /// Created on the first StartTimer call and reused after that, so only one Tick handler is
        /// ever attached.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Seconds between rotations, replaced from the access token on every fetched ad; zero or
        /// less keeps StartTimer from running the timer. An existing timer keeps the interval it
        /// was created with.
        /// </summary>
        private int _refreshInterval = 10;
        /// <summary>
        /// Turned off when a preload of the next ad fails, which also stops the timer until Init
        /// runs again.
        /// </summary>
        private bool _isRefreshEnable = true;
        private bool _isGettingNextAd;
        private bool _isPreloadingNextAd;
        /// <summary>
        /// Set by Close so that a second Close does nothing, and read after awaits so results that
        /// arrive after closing are dropped.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Usually holds one item: the image path briefly holds the old and new items together, and
        /// the web paths clear the list before adding.
        /// </summary>
        private ObservableCollection<AdvertisementDisplayItem> _bannerAdList =
            new ObservableCollection<AdvertisementDisplayItem>();

        /// <summary>
        /// Defaults to the standard 728 by 90 leaderboard banner size.
        /// </summary>
        private double _widgetWidth = 728d;
        private double _widgetHeight = 90d;
        private int _selectedIndex = 0;
        /// <summary>
        /// The handlers below are copied into each display item when it is created, so setting one
        /// later does not reach items already shown.
        /// </summary>
        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickArgs> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;
        private Action<CmpWebArgs> _cmpPopupWebViewHandler;

        /// <summary>
        /// Each setter here returns early on an equal value, so no change notification is raised
        /// for it.
        /// </summary>
        public ObservableCollection<AdvertisementDisplayItem> BannerAdList
        {
            get => _bannerAdList;
            set
            {
                if (_bannerAdList == value)
                {
                    return;
                }

                SetProperty(ref _bannerAdList, value);
            }
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value)
                {
                    return;
                }

                SetProperty(ref _selectedIndex, value);
            }
        }

        public double WidgetWidth
        {
            get => _widgetWidth;
            set
            {
                if (_widgetWidth == value)
                {
                    return;
                }

                SetProperty(ref _widgetWidth, value);
            }
        }

        public double WidgetHeight
        {
            get => _widgetHeight;
            set
            {
                if (_widgetHeight == value)
                {
                    return;
                }

                SetProperty(ref _widgetHeight, value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Declared async void, so callers cannot await it and see the outcome through Tcs. The
        /// timer starts only if Tcs is still open after the first fetch. Close completes Tcs, so a
        /// failed first fetch leaves the timer off. Because the fetch runs before StartTimer, the
        /// timer uses the interval taken from the first ad.
        /// </summary>
        public async override void Init(string adUnit, AdFormat adType, TaskCompletionSource<ApiResult> tcs,
            IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);

            _closed = false;
            _isRefreshEnable = true;
            _isGettingNextAd = false;
            _isPreloadingNextAd = false;

            var exceptUrls = new List<string>();
            // Passes the cache's own duration and an empty list of URLs to keep.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, exceptUrls);

            await GetNextAd();

            if (!Tcs.Task.IsCompleted)
            {
                if (_isRefreshEnable)
                {
                    StartTimer();
                }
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

        public void SetOnCmpPopupWebViewHandler(Action<CmpWebArgs> cmpPopupWebViewHandler)
        {
            _cmpPopupWebViewHandler = cmpPopupWebViewHandler;
        }

        protected override void PrepareOptions(IAdSettingOptions options)
        {
            base.PrepareOptions(options);

            if (options is BannerAdSettings bannerAdSettingOptions)
            {
                ControlHorizontalAlignment = bannerAdSettingOptions.HorizontalAlignment;
                ControlVerticalAlignment = bannerAdSettingOptions.VerticalAlignment;
            }
        }

        /// <summary>
        /// Returns true only on the first call after Init. It completes Tcs first so awaiting
        /// callers resume, then stops the timer, cleans up items and preload contexts, and finally
        /// tells the close handler which unit closed.
        /// </summary>
        public bool Close(bool success)
        {
            if (_closed)
            {
                return false;
            }

            _closed = true;

            Tcs.TrySetResult(success ? new ApiResult() : ApiResult.DefaultResult);

            StopTimer();
            ClearBannerItems();
            ClearPreloadContextsIfRequired();

            _closeHandler?.Invoke(new AdCloseEventArgs2
            {
                UnitId = AdUnitId
            });

            return true;
        }

        /// <summary>
        /// Reports the close only when SelectedIndex points at an existing item, then closes as a
        /// success.
        /// </summary>
        public void ManuallyClose()
        {
            var item = SelectedIndex >= 0 && SelectedIndex < BannerAdList.Count ? BannerAdList[SelectedIndex] : null;
            item?.ReportClose();

            Close(true);
        }

        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.vendor.example"));
        }

        /// <summary>
        /// Builds the feedback query from the device, session, token, app, unit, resource and
        /// material ids. A missing access token or ad leaves those values empty in the interpolated
        /// string.
        /// </summary>
        public void ShowFeedback()
        {
            var item = SelectedIndex >= 0 && SelectedIndex < BannerAdList.Count ? BannerAdList[SelectedIndex] : null;
            if (item is null)
            {
                return;
            }

            AdvertisingManager2.ShowPopupWebView(
                $"https://feedback.vendor.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={item.AdUnitId}&resourceId={item.Ad?.ResourceId}&materialId={item.Ad?.MaterialId}");
        }

        /// <summary>
        /// Ignores calls while a fetch is running or after close. The finally block clears the flag
        /// even when the fetch throws, so later ticks can still fetch.
        /// </summary>
        async Task GetNextAd()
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

        /// <summary>
        /// Every failure path closes the banner with an unsuccessful result, except one case: while
        /// a preload is in flight it returns quietly and waits for the next tick.
        /// </summary>
        async Task GetNextAdCore()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close(false);
                return;
            }

            // A context is usually here already, left by TryPreloadNextAd after the previous ad
            // was shown.
            if (!AdPreloader.TryConsumeContext(AdUnitId, out var preloadContext))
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

                // Requests a preload and then consumes what it stored; if nothing can be consumed
                // afterwards, the banner closes.
                var result = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Banner, MediaType,
                    !PreloadRequired);

                // The banner closed during the await, so the new preload is released instead of
                // shown.
                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }

                if (!result.ReturnValue)
                {
                    Close(false);
                    return;
                }

                if (!AdPreloader.TryConsumeContext(AdUnitId, out preloadContext))
                {
                    Close(false);
                    return;
                }
            }

            var adList = preloadContext.Advertisemnts;
            if (adList is null)
            {
                Close(false);
                return;
            }

            // Only the first advertisement of the context is shown.
            var advertisement = adList.FirstOrDefault();
            if (advertisement?.Media is null)
            {
                Close(false);
                return;
            }

            // For example, an interval of 30 sets 30 seconds; 0 or -5 sets 0, which keeps
            // StartTimer from running the timer.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }

            if (advertisement.Media.Image is not null)
            {
                ShowImageAd(advertisement, advertisement.Media.Image);
            }
            else if (advertisement.Media.Web is not null)
            {
                // The sub-context key is the unit id plus "_0", matching the first advertisement.
                // Its WebView2 is reused only when IsReady; otherwise the ad loads from its URL.
                var subContextKey = $"{AdUnitId}_0";
                if (preloadContext.SubContexts.TryGetValue(subContextKey, out var subContext) && subContext.IsReady)
                {
                    ShowPreloadWebAd(advertisement, advertisement.Media.Web, subContext.WebView);
                }
                else
                {
                    ShowWebAd(advertisement, advertisement.Media.Web);
                }
            }
            else
            {
                Close(false);
            }
        }

        /// <summary>
        /// Declared async void. If the banner closes while the image is loading, the item is never
        /// added.
        /// </summary>
        async void ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            var url = media.Url;

            var image = await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);

            if (_closed)
            {
                return;
            }

            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Banner,
                Ad = advertisement,
                Source = image,
                ClickHandler = _clickHandler
            };

            BannerAdList.Add(item);
            // Worked example with one old item at index 0: after Add the count is 2, and 0 is not
            // equal to 1, so SelectedIndex moves to 1, the new item. _tryRemoveOutdatedItem then
            // removes the old item and resets the index to 0. With an empty list, 0 equals 0 and
            // the index stays 0.
            if (SelectedIndex == BannerAdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;

            // The view is reported after the item is visible. The await resumes on the UI thread,
            // where TryPreloadNextAd touches the timer and the flags.
            await item.ReportShowAd();
            TryPreloadNextAd();
        }

        /// <summary>
        /// Clears the list first, so the Add makes it one item at index 0, and the removal step has
        /// nothing to remove. An empty URL falls back to about:blank.
        /// </summary>
        void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            ClearBannerItems();

            var url = media.Url;
            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Banner,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler,
            };

            BannerAdList.Add(item);
            if (SelectedIndex == BannerAdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            TryPreloadNextAd();
        }

        /// <summary>
        /// Same as ShowWebAd, but the item takes the preloaded WebView2 instead of a URL to
        /// navigate.
        /// </summary>
        void ShowPreloadWebAd(Advertisement advertisement, WebMedia media, WebView2 wb)
        {
            ClearBannerItems();

            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Banner,
                Ad = advertisement,
                WebView2Instance = wb,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler,
            };

            BannerAdList.Add(item);
            if (SelectedIndex == BannerAdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            TryPreloadNextAd();
        }

        /// <summary>
        /// Cleans up and removes every item except refItem. It works on a ToList snapshot so
        /// removing items does not change the collection being enumerated.
        /// </summary>
        void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (BannerAdList.Count <= 1)
            {
                return;
            }

            foreach (var i in BannerAdList.Where(i => !ReferenceEquals(i, refItem)).ToList())
            {
                i.Cleanup();
                BannerAdList.Remove(i);
            }

            SelectedIndex = 0;
        }

        /// <summary>
        /// Stops any running timer first. With no positive interval it returns and leaves the timer
        /// stopped.
        /// </summary>
        void StartTimer()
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

                _timer.Tick += async (sender, o) => { await GetNextAd(); };
            }

            _timer.Start();
        }

        void StopTimer()
        {
            _timer?.Stop();
        }

        /// <summary>
        /// If Close has already run, it has released the preload contexts, so they are released
        /// here only when still open.
        /// </summary>
        public override void OnCleanUp()
        {
            StopTimer();
            ClearBannerItems();

            if (!_closed)
            {
                ClearPreloadContextsIfRequired();
            }

            base.OnCleanUp();
        }

        /// <summary>
        /// Each item's Cleanup runs before the list is emptied, and the index goes back to 0 to
        /// match the empty list.
        /// </summary>
        void ClearBannerItems()
        {
            foreach (var adItem in BannerAdList.ToList())
            {
                adItem.Cleanup();
            }

            BannerAdList.Clear();
            SelectedIndex = 0;
        }

        /// <summary>
        /// Declared async void. It prepares the context that the next tick's GetNextAdCore
        /// consumes. A failed preload turns rotation off for good: later fetches stay stopped until
        /// Init runs again.
        /// </summary>
        async void TryPreloadNextAd()
        {
            if (_closed || !_isRefreshEnable || _isPreloadingNextAd)
            {
                return;
            }

            _isPreloadingNextAd = true;

            try
            {
                var result = await AdvertisingManager2.PreloadAd(
                    AdUnitId,
                    AdFormat.Banner,
                    MediaType,
                    !PreloadRequired);

                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }

                if (!result.ReturnValue)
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
        /// Handles only three consent commands and ignores any other type. If the payload cannot be
        /// parsed, the command is dropped.
        /// </summary>
        async void _cmpHandler(CommandObject commandObject)
        {
            var commandName = commandObject.CommandType;
            var commandValue = commandObject.Payload;

            switch (commandName)
            {
                case "CMPOpenNewWindow":
                    if (!JsonParseHelper.Deserialize(commandValue, out CMPOpenNewWindow cmpOpenNewWindow))
                    {
                        break;
                    }

                    var width = cmpOpenNewWindow.Width;
                    var height = cmpOpenNewWindow.Height;
                    var actionType = cmpOpenNewWindow.ActionType;
                    // Forwards the requested size and action type to the popup handler along with
                    // the consent page address.
                    _cmpPopupWebViewHandler?.Invoke(new CmpWebArgs()
                    {
                        Width = width,
                        Height = height,
                        Url = $"https://consent-api.vendor.example/cookiebot?actiontype={actionType}",
                    });
                    break;
                case "CMPConsentDecline":
                    if (!JsonParseHelper.Deserialize(commandValue, out CMPConsentDecline cmpDecline))
                    {
                        break;
                    }

                    // Reports the decline to the backend first, then records it locally from the
                    // raw payload.
                    MInitialization mInitialization = new MInitialization();
                    await mInitialization.ReportCmpConsentDeclineAsync(cmpDecline);


                    ApplicationManager2.DeclineConstent(commandValue);
                    break;
                case "CMPConsentAccept":
                    if (!JsonParseHelper.Deserialize(commandValue, out CMPConsentAccept cmpAccept))
                    {
                        break;
                    }

                    // Serializes the accepted permissions, reports the acceptance to the backend,
                    // then records it locally from the raw payload.
                    string values;
                    JsonParseHelper.Serialize(cmpAccept.ConsentPermissions, out values);
                    MInitialization mAccepptInitialization = new MInitialization();
                    await mAccepptInitialization.ReportCmpConsentAcceptAsync(cmpAccept);

                    ApplicationManager2.AcceptConsent(commandValue);
                    break;
            }
        }

        #endregion
    }
}
