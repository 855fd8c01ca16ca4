/*
 * Drives one ad slot through a fetch, show and rotate cycle. Init clears stale cache files, then
 * GetNextAd takes a preloaded context from AdPreloader, or preloads one itself, and shows that
 * context's first advertisement as an image, web or video item in AdList. After each shown ad,
 * TryPreloadNextAd fills the preloader in the background, so the next rotation tick can take a
 * ready context without waiting. Video ads stop rotation and run a one-second countdown built from
 * the media duration, and they pause or resume with the window's activation and visibility. The
 * shared _closed flag makes Close run only once per Init and makes pending awaits stop before they
 * touch the slot again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using DaltaNia.Models;
using DaltaNia.Services;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using static DaltaNia.Models.AdvertisementDisplayItem;

namespace DaltaNia.ViewModels
{
    class CustomAdViewModel : BaseAdViewModel
    {
        private bool _isFirstRequest = true;
        /// <summary>
        /// Gates StartTimer in Init and TryPreloadNextAd; it is cleared when a background preload
        /// fails or a video ad is shown, and only Init sets it again.
        /// </summary>
        private bool _isRefreshEnable = true;
        /// <summary>
        /// Rotation period in seconds; it is overwritten from AccessToken.AdRotationInterval on
        /// every fetch, and zero or less keeps StartTimer from running.
        /// </summary>
        private int _refreshInterval = 10;
        private ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        /// <summary>
        /// Starts true, so a video opens at volume 0 unless IsMute is changed first.
        /// </summary>
        private bool _isMute = true;
        /// <summary>
        /// Stays false until an Activated event arrives, so the countdown is paused until the
        /// window reports an active state.
        /// </summary>
        private bool _isActivated;
        /// <summary>
        /// Reentrancy guard for GetNextAd: a timer tick that arrives while a fetch is running is
        /// dropped, not queued.
        /// </summary>
        private bool _isGettingNextAd;
        /// <summary>
        /// Set while a background preload runs; GetNextAdCore checks it so it doesn't start a
        /// second preload of the same unit.
        /// </summary>
        private bool _isPreloadingNextAd;
        /// <summary>
        /// Set by Close and reset by Init; code that resumes after an await checks it and stops if
        /// the slot closed in the meantime.
        /// </summary>
        private bool _closed;
        private Windows.UI.Xaml.DispatcherTimer _timer;
        private int _selectedIndex;
        private bool _isCompleted;
        private bool _isMuteVisible;
        private bool _isCountDownVisible;
        private string _tipsContent;
        private int _height;
        private int _width;
        /// <summary>
        /// Created once and reused for every video countdown in this instance.
        /// </summary>
        private Windows.UI.Xaml.DispatcherTimer _countDownTimer;
        private EventHandler<object> _countDownTick;
        /// <summary>
        /// These handlers are copied into each display item when the item is built, so an item
        /// built before a setter runs keeps the old value.
        /// </summary>
        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickArgs> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;
        private Action<CmpWebArgs> _cmpPopupWebViewHandler;

        public CustomAdViewModel() { }

        /// <summary>
        /// The method is async void, so callers get the outcome only through Tcs, which Close
        /// completes. Cache cleanup runs before the first fetch so expired files are gone before
        /// new media is downloaded.
        /// </summary>
        public async override void Init(string adUnit, AdFormat adType, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);
            _closed = false;
            _isRefreshEnable = true;
            _isGettingNextAd = false;
            _isPreloadingNextAd = false;

            var deletingFileNames = new List<string>();
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, deletingFileNames);
            // The same list object is reused, so it is emptied before the file cache is cleared
            // with it.
            deletingFileNames.Clear();
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, deletingFileNames);
            await GetNextAd();

            // A failed first fetch calls Close, which completes Tcs, so the timer starts only
            // while the slot is still open. A video ad clears _isRefreshEnable, so no timer starts
            // for it either.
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

        #region Override Methods

        /// <summary>
        /// Returns false on any call after the first, so Tcs, the timer and the close handler are
        /// each handled once per Init. Window events are removed through the dispatcher because
        /// CoreWindow.GetForCurrentThread needs the UI thread.
        /// </summary>
        public bool Close(bool success)
        {
            if (_closed)
            {
                return false;
            }

            _closed = true;

            DispatcherHelper.SafeInvoke(() =>
            {
                var window = CoreWindow.GetForCurrentThread();
                window.Activated -= OnWindowActivated;
                window.VisibilityChanged -= OnVisibilityChanged;
            });

            ClearAdList();
            ClearPreloadContextsIfRequired();
            // true maps to a new ApiResult and false to ApiResult.DefaultResult; TrySetResult does
            // nothing if Tcs is already complete.
            Tcs.TrySetResult(success ? new ApiResult() : ApiResult.DefaultResult);
            StopTimer();

            // Copies the handler to a local so a setter running at the same time can't swap it
            // between the null check and the call.
            var handler = _closeHandler;
            handler?.Invoke(new AdCloseEventArgs2
            {
                UnitId = AdUnitId,
            });
            return true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reports the close on the item at SelectedIndex, then closes as a success, so Tcs gets a
        /// new ApiResult rather than the default one.
        /// </summary>
        public void ManuallyClose()
        {
            var model = AdList.ElementAtOrDefault(SelectedIndex);
            model?.ReportClose();
            Close(true);
        }
        /// <summary>
        /// Hands the fixed provider address to the system launcher, which opens it in the default
        /// handler.
        /// </summary>
        public async void ShowProvider()
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.ad-provider.example"));
        }
        /// <summary>
        /// Builds the feedback query from the device, the session, the app and the current item's
        /// unit, resource and material ids. A null AccessToken or Ad gives an empty value, because
        /// interpolating null produces an empty string.
        /// </summary>
        public void ShowFeedback()
        {
            var model = AdList.ElementAtOrDefault(SelectedIndex);
            if (model == null)
            {
                return;
            }

            AdvertisingManager2.ShowPopupWebView($"https://feedback.ad-provider.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={model.AdUnitId}&resourceId={model.Ad?.ResourceId}&materialId={model.Ad?.MaterialId}");
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Shared by Init and the timer Tick. The finally block clears the guard even when the core
        /// fetch throws, so later ticks can fetch again.
        /// </summary>
        private async Task GetNextAd()
        {
            if (_closed || _isGettingNextAd)
                return;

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
        /// Any missing step closes the slot with failure: no unit id, no context, no
        /// advertisements, no media, or media of an unknown kind. A ready context from a background
        /// preload is used first. When none exists, a slot that requires preloading closes at once.
        /// A slot with a preload already running returns and waits for the next tick.
        /// </summary>
        private async Task GetNextAdCore()
        {
            if (string.IsNullOrEmpty(AdUnitId))
            {
                Close(false);
                return;
            }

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

                // After this await, the slot may have been closed while the request was in flight;
                // in that case the context just preloaded is thrown away.
                var preloadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Custom, MediaType, !PreloadRequired);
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

                // PreloadAd stores its result in AdPreloader, so the context has to be taken from
                // there after a successful preload.
                if (!AdPreloader.TryConsumeContext(AdUnitId, out preloadContext))
                {
                    Close(false);
                    return;
                }
            }

            var ads = preloadContext.Advertisemnts;
            if (ads == null)
            {
                Close(false);
                return;
            }

            // Only the first advertisement in the context is shown.
            var advertisement = ads.FirstOrDefault();
            if (advertisement?.Media == null)
            {
                Close(false);
                return;
            }

            // For example, an interval of 30 rotates every 30 seconds, and 0 or -5 stores 0, so
            // StartTimer leaves the timer stopped.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;

            }
            else
            {
                _refreshInterval = 0;
            }

            if (advertisement.Media.Image != null)
            {
                await ShowImageAd(advertisement, advertisement.Media.Image);
            }
            else if (advertisement.Media.Web != null)
            {
                // If a sub-context under this key holds a ready WebView2, that already-loaded view
                // is shown instead of loading the URL again.
                var subKey = $"{AdUnitId}_0";
                if (preloadContext.SubContexts.TryGetValue(subKey, out var subContext)
                    && subContext.IsReady)
                {
                    ShowPreloadWebAd(advertisement, advertisement.Media.Web, subContext.WebView);
                }
                else
                {
                    ShowWebAd(advertisement, advertisement.Media.Web);
                }
            }
            else if (advertisement.Media.Video != null)
            {
                await ShowVideoAd(advertisement, advertisement.Media.Video);
            }
            else
            {
                Close(false);
            }
        }

        /// <summary>
        /// async void, started after each shown ad and not awaited. Its only job is to fill
        /// AdPreloader for the next GetNextAdCore. After a video ad, _isRefreshEnable is already
        /// false, so it returns at once. A failed preload turns rotation off for the rest of this
        /// Init and stops the timer, and the current ad stays on screen.
        /// </summary>
        private async void TryPreloadNextAd()
        {
            if (_closed || !_isRefreshEnable || _isPreloadingNextAd)
                return;

            _isPreloadingNextAd = true;
            try
            {
                var preloadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Custom, MediaType, !PreloadRequired);
                if (_closed)
                {
                    // The slot closed during the preload, so the context that just arrived is
                    // dropped.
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
        /// Unlike web and video, this does not clear the list first, so the old image stays visible
        /// while the new one downloads. With one old item at index 0, adding the new one makes
        /// Count 2, SelectedIndex moves to 1, and _tryRemoveOutdatedItem then removes the old item
        /// and resets the index to 0. With an empty list, the index stays 0.
        /// </summary>
        private async Task ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;

            var url = media.Url;
            var image = await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            // The download is awaited, so the slot may have closed in the meantime; nothing is
            // added then.
            if (_closed)
                return;

            var model = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Custom,
                Ad = advertisement,
                Source = image,
                ClickHandler = _clickHandler
            };

            AdList.Add(model);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            _isFirstRequest = false;

            // The await resumes on the UI thread, where the preload below touches the timer and flags.
            await model.ReportShowAd();
            TryPreloadNextAd();
        }

        /// <summary>
        /// The list is cleared first, so the new item is the only one: Count is 1, SelectedIndex
        /// stays 0, and _tryRemoveOutdatedItem returns at once. An empty URL falls back to
        /// about:blank so that the Uri constructor gets a valid address.
        /// </summary>
        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;

            ClearAdList();

            var url = media.Url;
            var model = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Custom,
                Ad = advertisement,
                Url = string.IsNullOrEmpty(url) ? new Uri("about:blank") : new Uri(url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler,
            };

            AdList.Add(model);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            _isFirstRequest = false;
            TryPreloadNextAd();
        }

        /// <summary>
        /// Same steps as ShowWebAd, but the item receives the WebView2 that was loaded during
        /// preloading instead of a URL.
        /// </summary>
        private void ShowPreloadWebAd(Advertisement advertisement, WebMedia media, WebView2 wb)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;

            ClearAdList();

            var model = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Custom,
                Ad = advertisement,
                WebView2Instance = wb,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler,
            };

            AdList.Add(model);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            _isFirstRequest = false;
            TryPreloadNextAd();
        }

        /// <summary>
        /// The file is downloaded through the file cache, and the OpenOperationCompleted handler
        /// added here is removed again in CleanupAdItem. Rotation is switched off and the timer
        /// stopped, so the slot keeps this video until it closes.
        /// </summary>
        private async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            Width = media.Size.Width;
            Height = media.Size.Height;
            ClearAdList();

            var url = media.Url;
            var videoFile = await FileCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            // The file download is awaited, so the slot may have closed before the media source is
            // created.
            if (_closed)
                return;

            var mediaSource = MediaSource.CreateFromStorageFile(videoFile);
            mediaSource.OpenOperationCompleted += Media_OpenOperationCompleted;

            var model = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Custom,
                Ad = advertisement,
                MediaSource = mediaSource,
                ClickHandler = _clickHandler
            };

            AdList.Add(model);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(model);

            AdUnitEnable = true;
            _isRefreshEnable = false;
            StopTimer();
            _isFirstRequest = false;

            await model.ReportShowAd().ConfigureAwait(false);
            TryPreloadNextAd();
        }

        /// <summary>
        /// An open error closes the slot with failure. The volume follows IsMute, and the countdown
        /// length is the duration rounded up, so 12.3 seconds gives 13. Showing the mute control
        /// and subscribing to window events go through the dispatcher because they need the UI
        /// thread.
        /// </summary>
        private void Media_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                // The event may come on a background thread; Close touches the view, so it runs on
                // the UI thread.
                DispatcherHelper.SafeInvoke(() => Close(false));
                return;
            }

            var model = AdList?.FirstOrDefault();
            model?.SetMediaVolume(IsMute ? 0 : 1);

            var duration = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
            _startCountDownTimer(duration);

            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;
                var window = CoreWindow.GetForCurrentThread();
                window.Activated += OnWindowActivated;
                window.VisibilityChanged += OnVisibilityChanged;
            });
        }

        /// <summary>
        /// Deactivated gives false; both other activation states give true.
        /// </summary>
        private void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;
            _tryUpdateCounterState();
        }

        private void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }
        /// <summary>
        /// Each window event checks both visibility and activation again, so the result doesn't
        /// depend on which event came last.
        /// </summary>
        private void _tryUpdateCounterState()
        {
            if (!CoreWindow.GetForCurrentThread().Visible)
            {
                _pauseMediaAndCounter();
                return;
            }

            if (!_isActivated)
            {
                _pauseMediaAndCounter();
                return;
            }

            _resumeMediaAndCounter();
        }
        /// <summary>
        /// Does nothing once the countdown has finished, or when no item exists. The first item is
        /// used because a video is always the only item in the list.
        /// </summary>
        private void _pauseMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var model = AdList?.FirstOrDefault();
            if (model == null)
            {
                return;
            }
            model.PauseMedia();

            _stopCountDownTimer();
        }
        /// <summary>
        /// Start resumes the same timer without resetting it, so the countdown continues from the
        /// seconds it had left.
        /// </summary>
        private void _resumeMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var model = AdList?.FirstOrDefault();
            if (model == null)
            {
                return;
            }
            model?.ResumeMedia();

            _countDownTimer?.Start();
        }

        /// <summary>
        /// Runs on the UI thread and resets IsCompleted for the new video. For duration 3, the text
        /// shows 3S, then 2S, 1S and 0S on the ticks; at 0 the timer stops, IsCompleted turns true
        /// and the countdown hides. Duration 0 finishes on the first tick.
        /// </summary>
        private void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                if (IsCompleted != false)
                {
                    IsCompleted = false;
                }
                _countDownTimer?.Stop();
                if (_countDownTimer == null)
                {
                    _countDownTimer = new Windows.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                }

                var countDown = duration;

                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";
                _countDownTimer.Start();
                // The tick of an earlier countdown is removed, so only this count runs the timer.
                _countDownTimer.Tick -= _countDownTick;
                _countDownTick = (sender, o) =>
                {
                    // Keeps the value from going below zero.
                    if (countDown > 0) countDown--;

                    TipsContent = $"{countDown}S";
                    if (countDown == 0)
                    {
                        _stopCountDownTimer();
                        IsCompleted = true;
                        IsCountDownVisible = false;
                    }
                };
                _countDownTimer.Tick += _countDownTick;
            });
        }

        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }

        /// <summary>
        /// Sets the first item's volume to 0; with no items, nothing happens.
        /// </summary>
        public void MediaMute()
        {
            var model = AdList?.FirstOrDefault();

            model?.SetMediaVolume(0);
        }

        /// <summary>
        /// Sets the first item's volume to 1; with no items, nothing happens.
        /// </summary>
        public void MediaUnmute()
        {
            var model = AdList?.FirstOrDefault();

            model?.SetMediaVolume(1);
        }

        /// <summary>
        /// Leaves refItem as the only item and cleans up each removed item. ToList takes a snapshot
        /// so that removing items doesn't break the enumeration. The index is reset to 0 because
        /// refItem is now the only item.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1)
            {
                return;
            }

            foreach (var item in AdList.Where(i => i != refItem).ToList())
            {
                CleanupAdItem(item);
                AdList.Remove(item);
            }

            SelectedIndex = 0;
        }

        /// <summary>
        /// The timer is built once with the interval in effect at that moment, and its Tick handler
        /// is attached only on that first build. Each tick goes through GetNextAd, whose guard
        /// skips ticks that arrive during a fetch.
        /// </summary>
        private void StartTimer()
        {
            _timer?.Stop();
            if (_refreshInterval <= 0)
            {
                return;
            }

            if (_timer == null)
            {
                // new TimeSpan(0, 0, 10) is 10 seconds.
                _timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, _refreshInterval) };
                _timer.Tick += async (sender, o) => await GetNextAd();
            }

            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }

        #endregion

        #region Cleanup
        /// <summary>
        /// Removes window handlers, stops both timers and cleans up the items. Preload contexts are
        /// cleared here only if Close has not run, because Close clears them itself.
        /// </summary>
        public override void OnCleanUp()
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                var window = CoreWindow.GetForCurrentThread();
                window.Activated -= OnWindowActivated;
                window.VisibilityChanged -= OnVisibilityChanged;
            });
            StopTimer();
            _stopCountDownTimer();
            ClearAdList();
            if (!_closed)
            {
                ClearPreloadContextsIfRequired();
            }
            base.OnCleanUp();
        }

        /// <summary>
        /// Cleans up every item from a snapshot, then empties the bound collection and resets the
        /// index so it matches the empty list.
        /// </summary>
        private void ClearAdList()
        {
            foreach (var item in AdList.ToList())
            {
                CleanupAdItem(item);
            }

            AdList.Clear();
            SelectedIndex = 0;
        }

        /// <summary>
        /// The open handler is removed before Cleanup, so a source that opens late can't call
        /// Media_OpenOperationCompleted for an item that has been removed.
        /// </summary>
        private void CleanupAdItem(AdvertisementDisplayItem item)
        {
            if (item?.MediaSource != null)
            {
                item.MediaSource.OpenOperationCompleted -= Media_OpenOperationCompleted;
            }

            item?.Cleanup();
        }

        /// <summary>
        /// async void; web items receive it as CmpHandler. A payload that fails to deserialize is
        /// ignored. Open-window commands pass the requested size and action type to the popup
        /// handler. Decline and accept are first reported through MInitialization, and then the raw
        /// payload is recorded on ApplicationManager2.
        /// </summary>
        private async void _cmpHandler(CommandObject commandObject)
        {
            var type = commandObject.CommandType;
            var payload = commandObject.Payload;
            switch (type)
            {
                case "CMPOpenNewWindow":
                    {
                        var deserializeResult = JsonParseHelper.Deserialize<CMPOpenNewWindow>(payload, out var commandPayload);
                        if (!deserializeResult)
                        {
                            break;
                        }
                        var width = commandPayload.Width;
                        var height = commandPayload.Height;
                        var actionType = commandPayload.ActionType;

                        var handler = _cmpPopupWebViewHandler;
                        handler?.Invoke(new CmpWebArgs
                        {
                            Width = width,
                            Height = height,
                            Url = $"https://consent-api.ad-provider.example/cookiebot?actiontype={actionType}",
                        });
                    }
                    break;
                case "CMPConsentDecline":
                    {
                        var deserializeResult = JsonParseHelper.Deserialize<CMPConsentDecline>(payload, out var commandPayload);
                        if (!deserializeResult)
                        {
                            break;
                        }
                        var initApi = new MInitialization();
                        await initApi.ReportCmpConsentDeclineAsync(commandPayload);
                        ApplicationManager2.DeclineConstent(payload);
                    }
                    break;
                case "CMPConsentAccept":
                    {
                        var deserializeResult = JsonParseHelper.Deserialize<CMPConsentAccept>(payload, out var commandPayload);
                        if (!deserializeResult)
                        {
                            break;
                        }

                        JsonParseHelper.Serialize(commandPayload.ConsentPermissions, out var permissionsData);

                        var initApi = new MInitialization();
                        await initApi.ReportCmpConsentAcceptAsync(commandPayload);
                        ApplicationManager2.AcceptConsent(payload);
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region Binding Property

        /// <summary>
        /// Bound collection that the view shows; every show path ends with exactly one item in it.
        /// </summary>
        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get => _adList;
            set => SetProperty(ref _adList, value);
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set => SetProperty(ref _selectedIndex, value);
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }

        public bool IsMuteVisible
        {
            get => _isMuteVisible;
            set => SetProperty(ref _isMuteVisible, value);
        }

        public bool IsCountDownVisible
        {
            get => _isCountDownVisible;
            set => SetProperty(ref _isCountDownVisible, value);
        }

        public string TipsContent
        {
            get => _tipsContent;
            set => SetProperty(ref _tipsContent, value);
        }

        /// <summary>
        /// Read when a video finishes opening, to set its starting volume.
        /// </summary>
        public bool IsMute
        {
            get => _isMute;
            set => SetProperty(ref _isMute, value);
        }

        public int Height
        {
            get { return _height; }
            set { SetProperty(ref _height, value); }
        }

        public int Width
        {
            get { return _width; }
            set { SetProperty(ref _width, value); }
        }

        #endregion
    }
}
