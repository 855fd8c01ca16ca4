/*
 * Runs a full-screen interstitial ad. Init purges expired cache entries, fetches the first ad and,
 * unless the view already closed, starts a rotation timer whose ticks fetch again. Each fetch
 * takes a ready context from AdPreloader, requesting one first when none is ready and preloading
 * is not required. It shows the ad as image, web page or video, depending on which media field is
 * set, and starts a background preload for the next rotation. Video ads stop rotation, run a
 * one-second countdown from the media length and pause with the window. Close runs once: it
 * settles Tcs, stops the timers and notifies the close handler.
 */
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.ViewModels
{
    internal class InterstitialAdViewModel : BaseAdViewModel
    {
        private bool _isFirstRequest = true;
        /// <summary>
        /// Gates both the rotation timer and TryPreloadNextAd; cleared for good when a preload
        /// fails or a video is shown.
        /// </summary>
        private bool _isRefreshEnable = true;
        /// <summary>
        /// Starts false and follows CoreWindow activation; together with window visibility it
        /// decides whether video and countdown run.
        /// </summary>
        private bool _isActivated;
        /// <summary>
        /// Seconds between rotations, overwritten on every fetch from
        /// AccessToken.AdRotationInterval (0 when that is not positive, which makes StartTimer do
        /// nothing).
        /// </summary>
        private int _refreshInterval = 10;
        /// <summary>
        /// Re-entrancy guard so timer ticks arriving during an awaited fetch are dropped instead of
        /// overlapping.
        /// </summary>
        private bool _isGettingNextAd;
        /// <summary>
        /// Set while a preload request is in flight; GetNextAdCore skips its own request while this
        /// is true, so one request is never sent twice.
        /// </summary>
        private bool _isPreloadingNextAd;
        /// <summary>
        /// Set once by Close and checked after every await, so results that arrive late are
        /// discarded instead of shown.
        /// </summary>
        private bool _closed;
        private DispatcherTimer _timer;
        private ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        private int _selectedIndex;
        private bool _isCompleted;
        private bool _isMuteVisible;
        private bool _isCountDownVisible;
        private string _tipsContent;
        /// <summary>
        /// Starts true, so a newly opened video gets volume 0 unless IsMute was changed first.
        /// </summary>
        private bool _isMute = true;
        /// <summary>
        /// Created once and reused for each video; its Tick handler decrements a count captured per
        /// start call.
        /// </summary>
        private DispatcherTimer _countDownTimer;
        private EventHandler<object> _countDownTick;

        /// <summary>
        /// Invoked by Close after Tcs is settled; the click and web-view handlers below are handed
        /// to each display item instead.
        /// </summary>
        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickArgs> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;

        public override async void Init(string adUnit, AdFormat adType, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            // Resets the guards so this Init starts from an open, refreshable state before any
            // await.
            base.Init(adUnit, adType, tcs, options);

            _closed = false;
            _isRefreshEnable = true;
            _isGettingNextAd = false;
            _isPreloadingNextAd = false;

            var urlList = new List<string>();
            // Purges the image cache and then the file cache for CachePath with each cache's own
            // CacheDuration; the same list is emptied between the two calls.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, urlList);
            urlList.Clear();
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, urlList);

            // GetNextAd may call Close(false), which settles Tcs; the check below then keeps a
            // closed view from starting rotation.
            await GetNextAd();

            // 可刷新模式，通过计时器加载广告
            if (!Tcs.Task.IsCompleted)
            {
                if (_isRefreshEnable)
                {
                    StartTimer();
                }
            }
        }

        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get { return _adList; }
            set
            {
                if (_adList == value)
                {
                    return;
                }

                SetProperty(ref _adList, value);
            }
        }

        /// <summary>
        /// After every show and trim the list holds only the newest item, so this ends at 0; the
        /// add-then-increment steps only matter in between.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (_selectedIndex == value)
                {
                    return;
                }

                SetProperty(ref _selectedIndex, value);
            }
        }

        /// <summary>
        /// Becomes true when the countdown reaches zero; pause and resume calls are ignored from
        /// then on.
        /// </summary>
        public bool IsCompleted
        {
            get { return _isCompleted; }
            set
            {
                if (_isCompleted == value)
                {
                    return;
                }

                SetProperty(ref _isCompleted, value);
            }
        }

        public bool IsMuteVisible
        {
            get { return _isMuteVisible; }
            set
            {
                if (_isMuteVisible == value)
                {
                    return;
                }

                SetProperty(ref _isMuteVisible, value);
            }
        }

        public bool IsCountDownVisible
        {
            get { return _isCountDownVisible; }
            set
            {
                if (_isCountDownVisible == value)
                {
                    return;
                }

                SetProperty(ref _isCountDownVisible, value);
            }
        }

        public string TipsContent
        {
            get { return _tipsContent; }
            set
            {
                if (_tipsContent == value)
                {
                    return;
                }

                SetProperty(ref _tipsContent, value);
            }
        }

        /// <summary>
        /// Read only when a video finishes opening; MediaMute and MediaUnmute change the volume
        /// without touching this value.
        /// </summary>
        public bool IsMute
        {
            get { return _isMute; }
            set
            {
                if (_isMute == value)
                {
                    return;
                }

                SetProperty(ref _isMute, value);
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

        /// <summary>
        /// 关闭界面
        /// </summary>
        /// <param name="success"></param>
        /// <returns></returns>
        public bool Close(bool success)
        {
            // 允许只调用一次
            if (_closed)
            {
                return false;
            }

            // Set before any other step, so a Close reached again from the handlers or callbacks
            // below returns at once.
            _closed = true;

            DispatcherHelper.SafeInvoke(() =>
            {
                var mainWindow = CoreWindow.GetForCurrentThread();
                mainWindow.Activated -= OnWindowActivated;
                mainWindow.VisibilityChanged -= OnVisibilityChanged;
            });

            ClearAdList();
            ClearPreloadContextsIfRequired();

            // TrySetResult does not throw if the source was already completed; failure maps to
            // ApiResult.DefaultResult.
            Tcs.TrySetResult(success ? new ApiResult() : ApiResult.DefaultResult);

            // 清除计时器
            StopTimer();

            // 通知外部
            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });

            return true;
        }

        /// <summary>
        /// 手动关闭
        /// </summary>
        public void ManuallyClose()
        {
            // Reports the close for the item on screen before closing with a success result.
            var item = AdList.ElementAtOrDefault(SelectedIndex);
            item?.ReportClose();
            Close(true);
        }

        /// <summary>
        /// 显示 &lt;关于服务提供商&gt; - 新窗口打开
        /// </summary>
        public async void ShowProvider()
        {
            // Hands the provider page to the system's default handler instead of an in-app view.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.provider.example"));
        }

        /// <summary>
        /// 显示 &lt;广告反馈&gt; - 弹出 WebView
        /// </summary>
        public void ShowFeedback()
        {
            var selectedAd = AdList.ElementAtOrDefault(SelectedIndex);
            if (selectedAd == null)
            {
                return;
            }

            // Query values use null-conditional access, so a missing token, session or ad yields
            // empty values in the string instead of an exception.
            AdvertisingManager2.ShowPopupWebView(
                $"https://feedback.ad.provider.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={selectedAd.AdUnitId}&resourceId={selectedAd.Ad?.ResourceId}&materialId={selectedAd.Ad?.MaterialId}");
        }

        private async Task GetNextAd()
        {
            // The finally block below resets the guard even when the fetch throws, so later ticks
            // can fetch again.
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

            // Preferred path: a context already prepared by an earlier preload is shown without
            // any network wait.
            if (!AdPreloader.TryConsumeContext(AdUnitId, out var preloadContext))
            {
                // 预请求广告
                if (PreloadRequired)
                {
                    Close(false);
                    return;
                }

                // A background preload is already running; this tick returns and leaves the
                // current ad in place.
                if (_isPreloadingNextAd)
                {
                    return;
                }

                // The last argument is !PreloadRequired, which is always true on this path because
                // the required case returned above.
                var preloadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Interstitial, MediaType, !PreloadRequired);
                // The view closed during the request, so the context just prepared is released and
                // not shown.
                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }

                //预请求失败，本地缓存、网络都没有请求到，那么直接关闭界面
                if (!preloadResult.ReturnValue)
                {
                    Close(false);
                    return;
                }

                // The preload reported success, so the context should now be ready to consume; if
                // it is not, the view fails.
                if (!AdPreloader.TryConsumeContext(AdUnitId, out preloadContext))
                {
                    Close(false);
                    return;
                }
            }

            var advertisements = preloadContext.Advertisemnts;
            if (advertisements == null)
            {
                Close(false);
                return;
            }

            // Only the first advertisement of the context is shown; the others are ignored.
            var advertisement = advertisements.FirstOrDefault();
            var media = advertisement?.Media;
            if (media == null)
            {
                Close(false);
                return;
            }

            // The interval is refreshed on every fetch, but StartTimer sets the timer interval
            // only when it creates the timer.
            if (ApplicationManager2.AccessToken.AdRotationInterval > 0)
            {
                _refreshInterval = ApplicationManager2.AccessToken.AdRotationInterval;
            }
            else
            {
                _refreshInterval = 0;
            }

            if (media.Image != null)
            {
                await ShowImageAd(advertisement, media.Image);
            }
            else if (media.Web != null)
            {
                // A web sub-context keyed by the unit id plus "_0" that is ready supplies an
                // already loaded WebView2; otherwise the page loads from its URL.
                if (preloadContext.SubContexts.TryGetValue(AdUnitId + "_0", out var subContext) && subContext.IsReady)
                {
                    ShowPreloadWebAd(advertisement, media.Web, subContext.WebView);
                }
                else
                {
                    ShowWebAd(advertisement, media.Web);
                }
            }
            else if (media.Video != null)
            {
                await ShowVideoAd(advertisement, media.Video);
            }
            else
            {
                // Media with no image, web or video part cannot be shown, so the view closes as a
                // failure.
                Close(false);
            }
        }

        /// <summary>
        /// Fire-and-forget: it prepares the next context in AdPreloader for the next timer tick
        /// without touching the ad on screen.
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
                var preloadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Interstitial, MediaType, !PreloadRequired);

                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }

                //预请求失败，本地缓存、网络都没有请求到，则禁用预加载
                if (!preloadResult.ReturnValue)
                {
                    // With nothing to rotate to, rotation stops and the current ad stays up until
                    // the view is closed.
                    _isRefreshEnable = false;
                    StopTimer();
                }
            }
            finally
            {
                _isPreloadingNextAd = false;
            }
        }

        private async Task ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            var path = media.Url;
            // Image ads do not clear the list first, so the previous item stays visible while the
            // new image downloads.
            var img = await ImageCache.Instance.GetFromCacheAsync(new Uri(path), CachePath);
            if (_closed)
            {
                return;
            }

            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                Source = img,
                ClickHandler = _clickHandler
            };

            AdList.Add(item);

            // Example: old item at 0, new item added at 1; Count - 1 is 1 and SelectedIndex is 0,
            // so it increments to 1 and selects the new item. With an empty list the index stays
            // 0.
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }


            // Disposes and removes every item but the new one, then resets the index to 0.
            _tryRemoveOutdatedItem(item);

            AdUnitEnable = true;
            _isFirstRequest = false;

            // The await resumes on the UI thread, where the preload below touches the timer and flags.
            await item.ReportShowAd();

            TryPreloadNextAd();
        }

        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            // Web ads clear first, so the new item is the only one; the index stays 0 and the trim
            // below finds nothing to remove.
            ClearAdList();

            var url = media.Url;
            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = CMPWebview_CommandReceived
            };

            AdList.Add(item);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }


            _tryRemoveOutdatedItem(item);

            AdUnitEnable = true;
            _isFirstRequest = false;
            TryPreloadNextAd();
        }

        /// <summary>
        /// Same flow as ShowWebAd, but the item takes the preloaded WebView2 instance instead of
        /// navigating to a URL.
        /// </summary>
        private void ShowPreloadWebAd(Advertisement advertisement, WebMedia media, Microsoft.UI.Xaml.Controls.WebView2 wb)
        {
            ClearAdList();

            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                WebView2Instance = wb,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = CMPWebview_CommandReceived
            };

            AdList.Add(item);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }


            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            _isFirstRequest = false;
            TryPreloadNextAd();
        }

        private async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            // The list is emptied before the download, so nothing is shown while the video file is
            // fetched.
            ClearAdList();

            var path = media.Url;
            var video = await FileCache.Instance.GetFromCacheAsync(new Uri(path), CachePath);
            if (_closed)
            {
                return;
            }

            var mediaSource = MediaSource.CreateFromStorageFile(video);
            // The handler is detached again in CleanupAdItem, so a discarded item's late open does
            // not start a countdown.
            mediaSource.OpenOperationCompleted += Media_OpenOperationCompleted;

            var item = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                MediaSource = mediaSource,
                ClickHandler = _clickHandler
            };

            AdList.Add(item);

            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }

            _tryRemoveOutdatedItem(item);

            AdUnitEnable = true;


            // A video is not rotated away; its countdown governs instead, and the timer is not
            // restarted while this flag is false.
            _isRefreshEnable = false;
            StopTimer();

            _isFirstRequest = false;

            await item.ReportShowAd().ConfigureAwait(false);

            // Returns at once because _isRefreshEnable was just cleared above.
            TryPreloadNextAd();
        }

        private void Media_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            // A source that fails to open ends the view as a failure.
            if (args.Error != null)
            {
                // The event may come on a background thread; Close touches the view, so it runs on
                // the UI thread.
                DispatcherHelper.SafeInvoke(() => Close(false));
                return;
            }

            // The video item is the only one in the list, so the first item is the one being
            // played.
            var ad = AdList.FirstOrDefault();
            ad?.SetMediaVolume(IsMute ? 0 : 1);


            // Rounds up, so a 14.2-second video shows a 15-second countdown.
            var duration = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
            _startCountDownTimer(duration);

            // Window events are hooked only once a video is playing; Close and OnCleanUp remove
            // them.
            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;
                var mainWindow = CoreWindow.GetForCurrentThread();
                mainWindow.Activated += OnWindowActivated;
                mainWindow.VisibilityChanged += OnVisibilityChanged;
            });
        }

        private void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            // Any state other than Deactivated, whether activated by code or by pointer, counts as
            // active.
            _isActivated = !(args.WindowActivationState == CoreWindowActivationState.Deactivated);
            _tryUpdateCounterState();
        }

        private void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }

        private void _tryUpdateCounterState()
        {
            // 前台或后台
            var visible = CoreWindow.GetForCurrentThread().Visible;
            if (!visible)
            {
                _pauseMediaAndCounter();
                return;
            }

            if (!_isActivated)
            {
                _pauseMediaAndCounter();
            }
            else
            {
                _resumeMediaAndCounter();
            }
        }

        private void _pauseMediaAndCounter()
        {
            // A finished countdown is left alone, so later window changes do not pause or restart
            // anything.
            if (IsCompleted)
            {
                return;
            }

            var item = AdList.FirstOrDefault();
            if (item == null)
            {
                return;
            }

            item.PauseMedia();
            // Stopping the timer keeps the captured count, so a later resume continues from the
            // same second.
            _stopCountDownTimer();
        }

        private void _resumeMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var item = AdList.FirstOrDefault();
            if (item == null)
            {
                return;
            }

            item.ResumeMedia();
            // Restarts the existing timer only; if no countdown was ever created nothing runs.
            _countDownTimer?.Start();
        }

        private void _startCountDownTimer(int duration)
        {
            // Runs on the UI thread because it sets bound properties and uses a DispatcherTimer.
            DispatcherHelper.SafeInvoke(() =>
            {
                IsCompleted = false;

                _countDownTimer?.Stop();

                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                }

                var countDown = duration;
                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";
                _countDownTimer.Start();

                // Example: duration 3 shows "3S", then ticks show "2S", "1S", "0S"; at zero the
                // timer stops, IsCompleted turns true and the countdown hides. A duration of 0
                // completes on the first tick.
                void TimerOnTick(object sender, object o)
                {
                    if (countDown > 0)
                    {
                        countDown--;
                    }

                    TipsContent = $"{countDown}S";

                    if (countDown == 0)
                    {
                        _stopCountDownTimer();
                        IsCompleted = true;
                        IsCountDownVisible = false;
                    }
                }

                // The tick of an earlier countdown is removed, so only this count runs the timer.
                _countDownTimer.Tick -= _countDownTick;
                _countDownTick = TimerOnTick;
                _countDownTimer.Tick += _countDownTick;
            });
        }

        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }


        /// <summary>
        /// 广告静音
        /// </summary>
        public void MediaMute()
        {
            var item = AdList.FirstOrDefault();
            item?.SetMediaVolume(0);
        }

        /// <summary>
        /// 广告取消静音
        /// </summary>
        public void MediaUnmute()
        {
            var item = AdList.FirstOrDefault();
            item?.SetMediaVolume(1);
        }

        /// <summary>
        /// The new item is kept and every other item is disposed; a single-item list is left
        /// untouched.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1)
            {
                return;
            }

            // Iterates over a snapshot because removing from the collection while enumerating it
            // would throw.
            foreach (var i in AdList.Where(i => i != refItem).ToList())
            {
                CleanupAdItem(i);
                AdList.Remove(i);
            }

            SelectedIndex = 0;
        }

        private void StartTimer()
        {
            // Stopping first means a restart begins a full interval again.
            _timer?.Stop();

            if (_refreshInterval <= 0)
            {
                return;
            }

            if (_timer == null)
            {
                // The interval is fixed in whole seconds when the timer is first made, and the
                // tick handler is attached only once.
                _timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, _refreshInterval) };
                _timer.Tick += async (sender, o) =>
                {
                    await GetNextAd();
                };
            }

            _timer.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }

        /// <summary>
        /// Undoes the same window hooks as Close; preloaded contexts are released here only when
        /// Close has not already done so.
        /// </summary>
        public override void OnCleanUp()
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                var mainWindow = CoreWindow.GetForCurrentThread();
                mainWindow.Activated -= OnWindowActivated;
                mainWindow.VisibilityChanged -= OnVisibilityChanged;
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

        private void ClearAdList()
        {
            // Snapshot first so each item is disposed before the collection is emptied.
            foreach (var i in AdList.ToList())
            {
                CleanupAdItem(i);
            }

            AdList.Clear();
            SelectedIndex = 0;
        }

        private void CleanupAdItem(AdvertisementDisplayItem item)
        {
            // Detaching the open handler keeps a disposed video from later calling Close or
            // starting a countdown.
            if (item?.MediaSource != null)
            {
                item.MediaSource.OpenOperationCompleted -= Media_OpenOperationCompleted;
            }

            item?.Cleanup();
        }

        private async void CMPWebview_CommandReceived(CommandObject commandObject)
        {
            CommandObject commandItem = commandObject;

            // Only the two consent commands are handled; other types and payloads that fail to
            // parse are ignored.
            switch (commandItem.CommandType)
            {
                case "CMPConsentDecline":
                    if (JsonParseHelper.Deserialize<CMPConsentDecline>(commandItem.Payload, out var canceled))
                    {
                        // The parsed choice is reported first, then the raw payload is passed to
                        // ApplicationManager2 to record the decline.
                        await new MInitialization().ReportCmpConsentDeclineAsync(canceled);
                        ApplicationManager2.DeclineConstent(commandItem.Payload);
                    }
                    break;
                case "CMPConsentAccept":
                    if (JsonParseHelper.Deserialize<CMPConsentAccept>(commandItem.Payload, out var accepted))
                    {
                        JsonParseHelper.Serialize(accepted.ConsentPermissions, out var _);
                        // Same order as the decline case: report the parsed acceptance, then pass
                        // on the raw payload.
                        await new MInitialization().ReportCmpConsentAcceptAsync(accepted);
                        ApplicationManager2.AcceptConsent(commandItem.Payload);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
