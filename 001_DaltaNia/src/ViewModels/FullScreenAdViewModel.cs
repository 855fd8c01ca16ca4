/*
 * Loads one full-screen ad for an ad unit and exposes it to a view as a bindable list, plus
 * countdown, mute and skip state. Init trims the caches, then GetNextAd takes a preloaded context,
 * or preloads one when allowed, and hands the first ad to the image, web (reused WebView2 or URL)
 * or video path. For video, opening the media source sets the volume from IsMute, starts a
 * per-second countdown matching the clip length, and subscribes to window events so playback and
 * countdown pause while the window is hidden or inactive. Close runs its teardown once, guarded by
 * _closed, then completes Tcs and invokes the close handler; async steps recheck _closed after
 * each await.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DaltaNia.Utilities;
using Windows.Media.Core;
using Windows.Storage;
using Windows.UI.Xaml.Media.Imaging;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities.Cache;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Windows.UI;

namespace DaltaNia.ViewModels
{
    internal class FullScreenAdViewModel : BaseAdViewModel
    {
        /// <summary>
        /// ManuallyClose reports the close on this item before closing.
        /// </summary>
        public AdvertisementDisplayItem CurrentAdvertisement { get; set; } =
            new AdvertisementDisplayItem();

        private ObservableCollection<AdvertisementDisplayItem> _adList =
            new ObservableCollection<AdvertisementDisplayItem>();

        /// <summary>
        /// Counted down once per second by StartTimer's tick and reset to 5 by StopTimer.
        /// </summary>
        private int _countDown = 5;
        /// <summary>
        /// Stays false until an Activated event arrives, and _tryUpdateCounterState treats false as
        /// inactive and pauses.
        /// </summary>
        private bool _isActivated = false;
        private const int TimerInterval = 5;
        /// <summary>
        /// Drives the skip countdown in StartTimer and StopTimer. It is separate from
        /// _countDownTimer, which tracks the video length.
        /// </summary>
        private DispatcherTimer _codeTimer;
        private bool _isTipsEnable;
        /// <summary>
        /// Set once by Close and checked after each await, so a load that finishes after closing
        /// adds nothing to the view.
        /// </summary>
        private bool _closed;
        private bool _isTipsVisible;
        private bool _isSkipIconVisible;
        private int _selectedIndex;
        private bool _isCompleted;
        private bool _isMuteVisible;
        private bool _isCountDownVisible;
        private string _tipsContent;
        /// <summary>
        /// Starts true, so a video opens at volume 0 unless IsMute has changed before the open
        /// completes.
        /// </summary>
        private bool _isMute = true;
        private DispatcherTimer _countDownTimer;
        private EventHandler<object> _countDownTick;
        private Action _fadeInHandler;

        private Action<AdCloseEventArgs2> _closeHandler;
        private Action<AdClickArgs> _clickHandler;
        private Action<AdWebArgs> _inAppWebViewHandler;

        /// <summary>
        /// Declared async void, so callers cannot await it; the outcome reaches callers through tcs
        /// when Close runs.
        /// </summary>
        public override async void Init(string adUnit, AdFormat adType, TaskCompletionSource<ApiResult> tcs,
            IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);
            _closed = false;
            var cachedFileList = new System.Collections.Generic.List<string>();
            // Both caches are trimmed with their own CacheDuration under CachePath before the ad
            // is fetched. The same list object goes to each call and is emptied in between.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, cachedFileList);
            cachedFileList.Clear(); // reset
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, cachedFileList);
            await GetNextAd();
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

        private async Task GetNextAd()
        {
            if (_closed)
            {
                return;
            }

            if (String.IsNullOrEmpty(AdUnitId))
            {
                Close(false);
                return;
            }

            // A preloaded context is used first. If none exists and PreloadRequired is set, the ad
            // closes as a failure instead of loading on demand.
            if (!AdPreloader.TryConsumeContext(AdUnitId, out var context))
            {
                if (PreloadRequired)
                {
                    Close(false);
                    return;
                }
                // PreloadRequired is false in this branch, so the final argument is always true
                // here.
                var loadResult = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.FullScreen, MediaType, !PreloadRequired);
                // Close may have run during the await; in that case the preload contexts are
                // cleared and nothing is shown.
                if (_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }
                if (!loadResult.ReturnValue)
                {
                    Close(false);
                    return;
                }

                // The context that the preload just produced is consumed here; if it is still
                // missing, the ad closes as a failure.
                if (!AdPreloader.TryConsumeContext(AdUnitId, out context))
                {
                    Close(false);
                    return;
                }
            }

            var ads = context.Advertisemnts;

            if (ads == null)
            {
                Close(false);
                return;
            }

            // Only the first advertisement is shown. Media is checked in the order image, web,
            // video, so an ad carrying several kinds uses the first match.
            var ad = ads.FirstOrDefault();
            if (ad?.Media == null)
            {
                return;
            }

            if (ad.Media.Image != null)
            {
                await ShowImageAd(ad, ad.Media.Image);
            }
            else if (ad.Media.Web != null)
            {
                // The sub-context key is the unit id with "_0" appended, so unit "abc" looks up
                // "abc_0". A ready sub-context supplies an already loaded WebView2; otherwise the
                // page is loaded from its URL.
                var cacheKey = $"{AdUnitId}_0";
                if (context.SubContexts.TryGetValue(cacheKey, out var subCtx) && subCtx.IsReady)
                {
                    ShowPreloadWebAd(ad, ad.Media.Web, subCtx.WebView);
                }
                else
                {
                    ShowWebAd(ad, ad.Media.Web);
                }
            }
            else if (ad.Media.Video != null)
            {
                await ShowVideoAd(ad, ad.Media.Video);
            }
            else
            {
                Close(false);
            }
        }

        /// <summary>
        /// The image comes through ImageCache. Unlike the other paths, the list is not cleared
        /// first, so the new item is added and _tryRemoveOutdatedItem then drops the rest.
        /// </summary>
        private async Task ShowImageAd(Advertisement advertisement, ImageMedia media)
        {
            var url = media.Url;
            var image = await ImageCache.Instance.GetFromCacheAsync(new Uri(url), CachePath, false);
            if (_closed) return;

            var ad = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                Source = image,
                ClickHandler = _clickHandler,
            };

            AdList.Add(ad);

            // Worked case: with an empty list and index 0, the add makes Count 1, and 0 == 0 keeps
            // the index at 0. With one old item at index 0, Count becomes 2, the index moves to 1
            // (the new item), and _tryRemoveOutdatedItem then resets it to 0.
            if (SelectedIndex == AdList.Count - 1)
                SelectedIndex = 0;
            else
                SelectedIndex++;

            _tryRemoveOutdatedItem(ad);

            AdUnitEnable = true;

            // The show is reported only after the item is in the list and the unit is enabled;
            // nothing after this await touches UI state.
            await ad.ReportShowAd().ConfigureAwait(false);
        }

        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            ClearAdList();

            var url = media.Url;

            // An empty URL becomes about:blank, because the Uri constructor throws on an empty
            // string. CmpHandler lets consent commands from the page reach _cmpHandler.
            var ad = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                Url = new Uri(string.IsNullOrEmpty(url) ? "about:blank" : url),
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler
            };

            AdList.Add(ad);

            if (SelectedIndex == AdList.Count - 1)
                SelectedIndex = 0;
            else
                SelectedIndex++;

            _tryRemoveOutdatedItem(ad);

            AdUnitEnable = true;
        }

        /// <summary>
        /// Same flow as ShowWebAd, but the item carries the preloaded WebView2 instance rather than
        /// a URL.
        /// </summary>
        private void ShowPreloadWebAd(Advertisement advertisement, WebMedia media, Microsoft.UI.Xaml.Controls.WebView2 wb)
        {
            ClearAdList();


            var ad = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                WebView2Instance = wb,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                CmpHandler = _cmpHandler
            };

            AdList.Add(ad);

            if (SelectedIndex == AdList.Count - 1)
                SelectedIndex = 0;
            else
                SelectedIndex++;

            _tryRemoveOutdatedItem(ad);

            AdUnitEnable = true;
        }


        private async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            ClearAdList();

            var url = media.Url;
            // The video file is fetched through FileCache as a StorageFile. The open handler is
            // attached before the item reaches the view, so the countdown starts once the source
            // has opened.
            var mediaFromCache = await FileCache.Instance.GetFromCacheAsync(new Uri(url), CachePath, false);
            if (_closed) return;

            var mediaSource = MediaSource.CreateFromStorageFile(mediaFromCache);
            mediaSource.OpenOperationCompleted += Media_OpenOperationCompleted;

            var ad = new AdvertisementDisplayItem
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                MediaSource = mediaSource,

                ClickHandler = _clickHandler,
            };

            AdList.Add(ad);

            if (SelectedIndex == AdList.Count - 1)
                SelectedIndex = 0;
            else
                SelectedIndex++;

            _tryRemoveOutdatedItem(ad);

            AdUnitEnable = true;

            await ad.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs when the media source finishes opening. This handler alone shows the mute button,
        /// sets the volume and starts the video countdown.
        /// </summary>
        private void Media_OpenOperationCompleted(MediaSource sender,
            MediaSourceOpenOperationCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                // An open error ends the ad as a failure.
                // The event may come on a background thread; Close touches the view, so it runs on
                // the UI thread.
                DispatcherHelper.SafeInvoke(() => Close(false));
                return;
            }

            var ad = AdList.FirstOrDefault();
            ad?.SetMediaVolume(IsMute ? 0 : 1);

            // The duration is rounded up to whole seconds, so a 14.2-second clip counts down from
            // 15.
            var duration = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
            _startCountDownTimer(duration);
            DispatcherHelper.SafeInvoke(() =>
            {
                IsMuteVisible = true;
                // The window is fetched inside SafeInvoke because CoreWindow.GetForCurrentThread
                // returns the window only on its UI thread.
                var window = CoreWindow.GetForCurrentThread();

                window.Activated += OnWindowActivated;
                window.VisibilityChanged += OnVisibilityChanged;
            });
        }

        private void OnWindowActivated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            // Any state other than Deactivated, whether code or pointer activation, counts as
            // active.
            _isActivated = args.WindowActivationState != CoreWindowActivationState.Deactivated;
            _tryUpdateCounterState();
        }

        private void OnVisibilityChanged(CoreWindow sender, VisibilityChangedEventArgs args)
        {
            _tryUpdateCounterState();
        }

        /// <summary>
        /// Playback resumes only when the window is both visible and activated; failing either
        /// check pauses it.
        /// </summary>
        private void _tryUpdateCounterState()
        {
            var visible = CoreWindow.GetForCurrentThread().Visible;
            if (!visible)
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
        /// Once the countdown has completed, pausing is skipped. Only the first list item is
        /// paused, and after a show the list holds a single item.
        /// </summary>
        private void _pauseMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var media = AdList.FirstOrDefault();
            if (media == null)
            {
                return;
            }

            media.PauseMedia();
            _stopCountDownTimer();
        }

        private void _resumeMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }

            var media = AdList.FirstOrDefault();
            if (media == null)
            {
                return;
            }

            media.ResumeMedia();

            // Resumes the existing timer; it is null until a video has opened.
            _countDownTimer?.Start();
        }

        /// <summary>
        /// The timer is created on first use and reused after that. The local countDown is captured
        /// by the tick handler: duration 3 shows "3S", then "2S", "1S" and "0S", and at 0 the timer
        /// stops, IsCompleted becomes true and the countdown is hidden.
        /// </summary>
        private void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                IsCompleted = false;

                _countDownTimer?.Stop();

                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                }

                var countDown = duration;

                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";
                _countDownTimer.Start();
                // The tick of an earlier countdown is removed, so only this count runs the timer.
                _countDownTimer.Tick -= _countDownTick;
                _countDownTick = (sender, o) =>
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
                };
                _countDownTimer.Tick += _countDownTick;
            });
        }


        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }


        /// <summary>
        /// Changes only the first item's volume and leaves IsMute as it is.
        /// </summary>
        public void MediaMute()
        {
            var media = AdList.FirstOrDefault();
            media?.SetMediaVolume(0);
        }

        public void MediaUnmute()
        {
            var media = AdList.FirstOrDefault();
            media?.SetMediaVolume(1);
        }

        /// <summary>
        /// Keeps only the given item. Every other item has its open handler detached and is cleaned
        /// up before removal, and the index resets to 0, where the kept item now sits.
        /// The kept item becomes CurrentAdvertisement, on which ManuallyClose reports the close.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem item)
        {
            CurrentAdvertisement = item;
            if (AdList.Count <= 1)
            {
                return;
            }
            var outdatedItems = AdList.Where(i => i != item).ToList();
            foreach (var outdated in outdatedItems)
            {
                CleanupAdItem(outdated);
                AdList.Remove(outdated);
            }
            SelectedIndex = 0;
        }

        /// <summary>
        /// Opens the provider site through the system launcher; being async void, failures do not
        /// reach the caller.
        /// </summary>
        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.adprovider.example"));
        }

        /// <summary>
        /// Uses the item at SelectedIndex. A null access token or ad contributes an empty string to
        /// the concatenated query.
        /// </summary>
        public void ShowFeedback()
        {
            var item = AdList.ElementAtOrDefault(SelectedIndex);
            if (item == null)
            {
                return;
            }

            var url = "https://feedback.adprovider.example?did=" + DeviceInfo.Info.DeviceId +
                      "&sessionId=" + ApplicationManager2.AccessToken?.SessionId +
                      "&token=" + ApplicationManager2.AccessToken?.Token +
                      "&appId=" + ApplicationManager2.AppId +
                      "&unitId=" + item.AdUnitId +
                      "&resourceId=" + item.Ad?.ResourceId +
                      "&materialId=" + item.Ad?.MaterialId;
            AdvertisingManager2.ShowPopupWebView(url);
        }


        /// <summary>
        /// Each bindable property below returns early on an unchanged value, so SetProperty runs
        /// only on a real change.
        /// </summary>
        public bool IsTipsVisible
        {
            get => _isTipsVisible;
            set
            {
                if (_isTipsVisible == value)
                {
                    return;
                }

                SetProperty(ref _isTipsVisible, value);
            }
        }

        public bool IsSkipIconVisible
        {
            get => _isSkipIconVisible;
            set
            {
                if (_isSkipIconVisible == value)
                {
                    return;
                }

                SetProperty(ref _isSkipIconVisible, value);
            }
        }

        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get => _adList;
            set
            {
                if (_adList == value)
                {
                    return;
                }

                SetProperty(ref _adList, value);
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

        public bool IsCompleted
        {
            get => _isCompleted;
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
            get => _isMuteVisible;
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
            get => _isCountDownVisible;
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
            get => _tipsContent;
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
        /// Read when a video opens to choose its initial volume, 0 if muted and 1 otherwise.
        /// </summary>
        public bool IsMute
        {
            get => _isMute;
            set
            {
                if (_isMute == value)
                {
                    return;
                }

                SetProperty(ref _isMute, value);
            }
        }


        /// <summary>
        /// Returns false on repeat calls, so Tcs completes and the close handler fires at most
        /// once. A successful close completes Tcs with a new ApiResult; a failure uses
        /// ApiResult.DefaultResult.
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
            // StopTimer also sets TipsContent to the localized skip text and shows the skip icon.
            StopTimer();
            _stopCountDownTimer();
            ClearAdList();
            ClearPreloadContextsIfRequired();

            Tcs.TrySetResult(success ? new ApiResult() : ApiResult.DefaultResult);
            _closeHandler?.Invoke(new AdCloseEventArgs2 { UnitId = AdUnitId });
            return true;
        }

        /// <summary>
        /// Performs the same teardown as Close but does not complete Tcs. Preload contexts are
        /// cleared only if Close has not already cleared them.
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
        /// Cleans each item over a snapshot of the list, then empties the list and resets the index
        /// to 0.
        /// </summary>
        private void ClearAdList()
        {
            foreach (var adDisplayItem in AdList.ToList())
            {
                CleanupAdItem(adDisplayItem);
            }
            AdList.Clear();
            SelectedIndex = 0;
        }

        /// <summary>
        /// Detaching the open handler first stops a source that is being released from calling
        /// Media_OpenOperationCompleted later.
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
        /// Hides the skip icon and counts _countDown down, writing "Ns" with a lower-case s, unlike
        /// the video countdown's "S". At 0, StopTimer restores the skip text and icon. The tick
        /// handler is attached only when the timer is first created.
        /// </summary>
        private void StartTimer()
        {
            IsSkipIconVisible = false;
            _codeTimer?.Stop();
            if (_codeTimer == null)
            {
                _codeTimer = new DispatcherTimer();
                _codeTimer.Interval = new TimeSpan(0, 0, 1);
                _codeTimer.Tick += (sender, o) =>
                {
                    if (_countDown > 0)
                        _countDown--;
                    TipsContent = $"{_countDown}s";

                    if (_countDown == 0)
                    {
                        StopTimer();
                    }
                };
            }

            _codeTimer.Start();
            _isTipsEnable = false;
        }

        private void StopTimer()
        {
            _countDown = 5;
            _isTipsEnable = true;
            _codeTimer?.Stop();
            TipsContent = ResourceLoaderHelper.GetString("SkipAd");
            IsSkipIconVisible = true;
        }

        /// <summary>
        /// A close by the user counts as success: the close is reported on CurrentAdvertisement,
        /// then Close(true) runs.
        /// </summary>
        public void ManuallyClose()
        {
            if (CurrentAdvertisement != null)
            {
                CurrentAdvertisement.ReportClose();
            }

            Close(true);
        }

        /// <summary>
        /// Handles consent commands coming from web ads and ignores any other command type. On a
        /// successful parse, the choice is reported through a new MInitialization and the raw JSON
        /// is passed to ApplicationManager2; if parsing fails, nothing happens. Being async void,
        /// report failures do not reach the caller.
        /// </summary>
        private async void _cmpHandler(CommandObject commandObject)
        {
            var jsonString = commandObject.Payload;
            switch (commandObject.CommandType)
            {
                case "CMPConsentDecline":
                    if (JsonParseHelper.Deserialize(jsonString, out CMPConsentDecline dataDecline))
                    {
                        MInitialization mInitialization = new MInitialization();
                        await mInitialization.ReportCmpConsentDeclineAsync(dataDecline);
                        ApplicationManager2.DeclineConstent(jsonString);
                    }
                    break;
                case "CMPConsentAccept":
                    if (JsonParseHelper.Deserialize(jsonString, out CMPConsentAccept dataAccept))
                    {
                        JsonParseHelper.Serialize(dataAccept.ConsentPermissions, out var permissions);
                        MInitialization mInitialization = new MInitialization();
                        await mInitialization.ReportCmpConsentAcceptAsync(dataAccept);
                        ApplicationManager2.AcceptConsent(jsonString);
                    }
                    break;
               
            }
        }
    }
}
