/*
 * Drives one rewarded ad from fetch to close. Init clears expired cache entries, then GetNextAd
 * takes a context from AdPreloader or has AdvertisingManager2 preload one, and shows its first
 * advertisement. A video is read from the file cache into a MediaSource; when it opens, a
 * one-second countdown starts, and reaching zero marks the reward as earned. A web ad runs in a
 * preloaded WebView2 or from its URL, and its page reports the reward, the close and consent
 * choices through command handlers. The shared _closed flag lets Close run only once: it completes
 * the caller's TaskCompletionSource with the reward state or an error result, then invokes the
 * close callback.
 */
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;

namespace DaltaNia.ViewModels
{
    /// <summary>
    /// Most members treat AdList.FirstOrDefault() as the current ad. This holds because every Show
    /// method clears the list before adding its single item.
    /// </summary>
    class RewardAdViewModel : BaseAdViewModel
    {
        #region Members

        /// <summary>
        /// Items here own media sources and web views, which CleanupAdItem releases before they
        /// leave the list.
        /// </summary>
        private ObservableCollection<AdvertisementDisplayItem> _adList = new ObservableCollection<AdvertisementDisplayItem>();
        public ObservableCollection<AdvertisementDisplayItem> AdList
        {
            get { return _adList; }
            set
            {
                // Assigning the same instance returns early, so no change notification is raised.
                if (_adList == value) return;
                SetProperty(ref _adList, value);
            }
        }

        /// <summary>
        /// Index of the displayed item. It returns to 0 whenever the list is cleared or trimmed.
        /// </summary>
        int _selectedIndex = 0;
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (_selectedIndex == value) return;
                SetProperty(ref _selectedIndex, value);
            }
        }

        /// <summary>
        /// Last activation state seen by OnWindowActivated. It is false until the first Activated
        /// event, so a visibility change before then pauses the countdown.
        /// </summary>
        private bool _isActivated;

        /// <summary>
        /// Read from RewardAdSettings in PrepareOptions and returned unchanged in both the result
        /// tag and the close event args.
        /// </summary>
        public string Comment { get; private set; }

        #endregion

        #region Logic

        /// <summary>
        /// This is async void, so callers cannot await it; they get the outcome through tcs, which
        /// Close completes. _closed is reset so this instance can close again after a new Init.
        /// </summary>
        public override async void Init(string adUnit, AdFormat adType, TaskCompletionSource<Common.ApiResult> tcs, IAdSettingOptions options)
        {
            base.Init(adUnit, adType, tcs, options);

            _closed = false;
            IsFeedbackVisible = IsCn;
            // The same list is passed to both cache clears and emptied between them, so the file
            // cache call starts with an empty list.
            List<string> cachedUrlList = new List<string>();

            // Both cache clears are awaited before GetNextAd, so expired entries are gone before
            // the new ad's media is fetched.
            await ImageCache.Instance.ClearAsync(ImageCache.Instance.CacheDuration, CachePath, cachedUrlList);
            cachedUrlList.Clear();
            await FileCache.Instance.ClearAsync(FileCache.Instance.CacheDuration, CachePath, cachedUrlList);

            await GetNextAd();
        }

        public void SetOnCloseAction(Action<AdCloseEventArgs2> closeHandler) => _closeHandler = closeHandler;

        public void SetOnClickAction(Action<AdClickArgs> clickHandler) => _clickHandler = clickHandler;

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler) => _inAppWebViewHandler = inAppWebViewHandler;

        protected override void PrepareOptions(IAdSettingOptions options)
        {
            base.PrepareOptions(options);
            if(options is Models.RewardAdSettings settingOptions)
            {
                Comment = settingOptions.Comment;
            }
        }

        /// <summary>
        /// Every failure path ends in Close(false), which completes the caller with an error result
        /// rather than leaving the task pending.
        /// </summary>
        private async Task GetNextAd()
        {
            // Close may already have run, for example through OnCleanUp's caller or a user close,
            // so nothing more is loaded.
            if(_closed)
            {
                return;
            }
            if(string.IsNullOrEmpty(AdUnitId))
            {
                Close(false);
                return;
            }
            // A context already loaded by AdPreloader is preferred. When PreloadRequired is set, a
            // missing context ends the ad instead of fetching one.
            if (!AdPreloader.TryConsumeContext(AdUnitId, out var adContext))
            {
                if (PreloadRequired)
                {
                    Close(false);
                    return;
                }
                // The last argument is !PreloadRequired, which is always true in this branch. On
                // success the fresh context must be consumed from AdPreloader again.
                var value = await AdvertisingManager2.PreloadAd(AdUnitId, AdFormat.Reward, MediaType, !PreloadRequired);
                // If the view closed during the fetch, the newly loaded context is released
                // instead of shown.
                if(_closed)
                {
                    ClearPreloadContextsIfRequired();
                    return;
                }
                if (!value.ReturnValue)
                {
                    Close(false);
                    return;
                }
                if (!AdPreloader.TryConsumeContext(AdUnitId, out adContext))
                {
                    Close(false);
                    return;
                }
            }
            
            // Only the first advertisement is used. A null list or missing Media closes with
            // failure.
            var listAdvertisements = adContext.Advertisemnts;
            if (listAdvertisements == null)
            {
                Close(false);
                return;
            }

            var advertisement = listAdvertisements.FirstOrDefault();
            if (advertisement?.Media == null)
            {
                Close(false);
                return;
            }

            // Video wins when both Video and Web are set. With neither, the ad closes with
            // failure.
            if (advertisement.Media.Video != null)
            {
                await ShowVideoAd(advertisement, advertisement.Media.Video);
            }
            else if (advertisement.Media.Web != null)
            {
                // Sub-context keys are the unit id plus "_0", e.g. unit "abc" gives "abc_0". The
                // preloaded WebView2 is used only when its sub-context reports IsReady.
                string subAdId = $"{AdUnitId}_0";
                if (adContext.SubContexts.TryGetValue(subAdId, out AdSubContext subContext) && subContext.IsReady)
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
        /// Reads the video through FileCache, then wraps it in a MediaSource. The countdown does
        /// not start here: it starts from Media_OpenOperationCompleted once the source opens.
        /// </summary>
        private async Task ShowVideoAd(Advertisement advertisement, VideoMedia media)
        {
            IsProviderVisible = true;
            ClearAdList();
            var url = media.Url;

            var file = await FileCache.Instance.GetFromCacheAsync(new Uri(url), CachePath);
            // A close during the cache await returns before any MediaSource or handler is created.
            if(_closed)
            {
                return;
            }
            var mediaSource = MediaSource.CreateFromStorageFile(file);
            mediaSource.OpenOperationCompleted += this.Media_OpenOperationCompleted;
            // Video items get only the click handler; reward and consent commands come only from
            // web items.
            var item = new AdvertisementDisplayItem() { AdUnitId = AdUnitId, AdType = AdFormat.Reward, Ad = advertisement, MediaSource = mediaSource, ClickHandler = _clickHandler };
            AdList.Add(item);

            // After ClearAdList the index is 0 and the list holds one item, so 0 == 1 - 1 and the
            // index stays 0. The increment branch is reached only if the list was not empty.
            if (SelectedIndex == AdList.Count - 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex++;
            }
            // Drops any other item still in the list and resets the index to 0.
            _tryRemoveOutdatedItem(item);
            AdUnitEnable = true;
            // The show report runs last, after the item is listed and the unit enabled. Nothing
            // after it needs the UI context, hence ConfigureAwait(false).
            await item.ReportShowAd().ConfigureAwait(false);
        }

        /// <summary>
        /// Web ads hide the feedback and provider buttons. An empty URL loads about:blank instead
        /// of throwing on new Uri("").
        /// </summary>
        private void ShowWebAd(Advertisement advertisement, WebMedia media)
        {
            IsFeedbackVisible = false;
            IsProviderVisible = false;
            ClearAdList();
            var url = media.Url;
            var uri = string.IsNullOrEmpty(url) ? new Uri("about:blank") : new Uri(url);
            // The reward and consent handlers on the item are how page commands reach
            // _rewardAdCommandHandler and _cmpHandler.
            var item = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Reward,
                Ad = advertisement,
                Url = uri,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                RewardedAdCommandHandler = _rewardAdCommandHandler,
                CmpHandler = _cmpHandler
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
        }

        /// <summary>
        /// Shows an ad whose WebView2 was already loaded by the preloader, then tells the page to
        /// start the ad. Being async void, callers in GetNextAd do not wait for the script.
        /// </summary>
        private async void ShowPreloadWebAd(Advertisement advertisement, WebMedia media, Microsoft.UI.Xaml.Controls.WebView2 wb)
        {
            if (PreloadRequired)
            {
                DisplayCloseButton = false;
            }
            IsFeedbackVisible = false;
            IsProviderVisible = false;
            ClearAdList();
            var item = new AdvertisementDisplayItem()
            {
                AdUnitId = AdUnitId,
                AdType = AdFormat.Interstitial,
                Ad = advertisement,
                WebView2Instance = wb,
                ClickHandler = _clickHandler,
                InAppWebViewHandler = _inAppWebViewHandler,
                RewardedAdCommandHandler = _rewardAdCommandHandler,
                CmpHandler = _cmpHandler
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

            // The script needs an initialized CoreWebView2, and is skipped once the view has
            // closed.
            if (_closed || wb?.CoreWebView2 == null)
            {
                return;
            }

            // Script failures are swallowed, so the ad stays on screen without the start call.
            try
            {
                await wb.CoreWebView2.ExecuteScriptAsync("showRewardedAd();");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Sends the reward-completed report for the current item, only once IsCompleted is set.
        /// The countdown calls it on reaching zero.
        /// </summary>
        private async void ReportCompleted()
        {
            if (IsCompleted)
            {
                var vm = AdList.FirstOrDefault();
                if (vm != null)
                {
                    await vm.ReportRewardCompleted();
                }
            }
        }

        /// <summary>
        /// Reports a close on the current item, if any; the callers then call Close(true).
        /// </summary>
        private void ReportClose()
        {
            var vm = AdList.FirstOrDefault();
            if (vm != null)
            {
                vm.ReportClose();
            }
        }

        /// <summary>
        /// Pauses the video and countdown while the dialog is open. Cancel resumes them; Confirm
        /// calls Close(true), so the caller gets a success result with IsCompleted false. The
        /// numbers 0 and 1 are the command ids.
        /// </summary>
        private async void _showWarningDialog()
        {
            _pauseMediaAndCounter();
            string title = ResourceLoaderHelper.GetString("CloseRewardAdTipsTitle");
            string content = ResourceLoaderHelper.GetString("CloseRewardAdTipsContent");
            string confirmText = ResourceLoaderHelper.GetString("CloseRewardAdTipsConfirm");

            var cmdCancel = new UICommand(ResourceLoaderHelper.GetString("CloseRewardAdTipsCancel"), cmd =>
            {
                _resumeMediaAndCounter();
            }, 0);

            var cmdConfirm = new UICommand(confirmText, cmd =>
            {
                Close(true);
            }, 1);
            var dialog = new MessageDialog(content, title);
            dialog.Commands.Add(cmdCancel);
            dialog.Commands.Add(cmdConfirm);
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Opens a fixed address in the system's default handler through Launcher.
        /// </summary>
        public async void ShowProvider()
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.provider.example"));
        }

        /// <summary>
        /// Builds a feedback URL from device, session, token, app, unit, resource and material ids,
        /// and opens it in a popup web view. A null id becomes an empty query value, since
        /// interpolating null yields "".
        /// </summary>
        public void ShowFeedback()
        {
            var vm = AdList.ElementAtOrDefault(SelectedIndex);
            if (vm == null)
            {
                return;
            }
            var url = $"https://feedback.provider.example?did={DeviceInfo.Info.DeviceId}&sessionId={ApplicationManager2.AccessToken?.SessionId}&token={ApplicationManager2.AccessToken?.Token}&appId={ApplicationManager2.AppId}&unitId={vm.AdUnitId}&resourceId={vm.Ad?.ResourceId}&materialId={vm.Ad?.MaterialId}";

            AdvertisingManager2.ShowPopupWebView(url);
        }

        /// <summary>
        /// Silences the current item's media only; IsMute is left unchanged.
        /// </summary>
        public void MediaMute()
        {
            var vm = AdList.FirstOrDefault();
            if (vm == null)
            {
                return;
            }
            vm.SetMediaVolume(0);
        }

        public void MediaUnmute()
        {
            var vm = AdList.FirstOrDefault();
            if (vm == null)
            {
                return;
            }
            vm.SetMediaVolume(1);
        }

        /// <summary>
        /// Runs when a video source finishes opening. An open error closes with failure. Otherwise
        /// the volume follows IsMute and the countdown starts from the duration rounded up, e.g.
        /// 15.2 s gives 16. Window events are subscribed on the UI thread, so pausing on
        /// deactivation applies only to video ads.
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

            var vm = AdList.FirstOrDefault();
            if(vm != null)
            {
                vm.SetMediaVolume(IsMute ? 0 : 1);
            }
            int duration = (int)Math.Ceiling(sender.Duration.Value.TotalSeconds);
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
        /// Page commands are ignored once closed. "rewardedSlotGranted" marks the reward earned,
        /// "rewardedSlotClosed" reports and closes with success, and "rewardedSlotReady" hides the
        /// close button and starts the ad in the WebView2 that sent the command.
        /// </summary>
        private async void _rewardAdCommandHandler(CommandObject commandObject)
        {
            if (_closed)
            {
                return;
            }
            var command = commandObject.CommandType;
            switch (command)
            {
                case "rewardedSlotGranted":
                    IsCompleted = true;
                    break;
                case "rewardedSlotClosed":
                    WebManullyClose();
                    break;
                case "rewardedSlotReady":
                    DisplayCloseButton = false;
                    if (commandObject.Owner is Microsoft.UI.Xaml.Controls.WebView2 webView)
                    {
                        await webView.CoreWebView2.ExecuteScriptAsync("showRewardedAd();");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Parses the payload as a decline or accept record. On success it reports the choice
        /// through MInitialization, then passes the raw payload to ApplicationManager2. A payload
        /// that fails to parse, or an unknown command, does nothing.
        /// </summary>
        private async void _cmpHandler(CommandObject commandObject)
        {
            var command = commandObject.CommandType;
            string payload = commandObject.Payload;
            switch (command)
            {
                case "CMPConsentDecline":
                    if (JsonParseHelper.Deserialize(payload, out CMPConsentDecline decline))
                    {
                        await new MInitialization().ReportCmpConsentDeclineAsync(decline);
                        ApplicationManager2.DeclineConstent(payload);
                    }
                    break;
                case "CMPConsentAccept":
                    if (JsonParseHelper.Deserialize(payload, out CMPConsentAccept accept))
                    {
                        string permissions;
                        JsonParseHelper.Serialize(accept.ConsentPermissions, out permissions);
                        await new MInitialization().ReportCmpConsentAcceptAsync(accept);
                        ApplicationManager2.AcceptConsent(payload);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Any state other than Deactivated counts as active.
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
        /// Resumes only when the window is both visible and activated; otherwise it pauses.
        /// </summary>
        private void _tryUpdateCounterState()
        {
            bool isVisible = CoreWindow.GetForCurrentThread().Visible;
            if (!isVisible)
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
        /// Does nothing once the reward is earned. Stopping the DispatcherTimer keeps the remaining
        /// count held by the Tick closure, so a resume continues from where it stopped.
        /// </summary>
        private void _pauseMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }
            var vm = AdList.FirstOrDefault();
            if(vm == null)
            {
                return;
            }
            vm.PauseMedia();
            _stopCountDownTimer();
        }

        /// <summary>
        /// The timer is null until the first countdown starts, so this resumes only the media until
        /// then.
        /// </summary>
        private void _resumeMediaAndCounter()
        {
            if (IsCompleted)
            {
                return;
            }
            var vm = AdList.FirstOrDefault();
            if (vm == null)
            {
                return;
            }
            vm.ResumeMedia();
            _countDownTimer?.Start();
        }

        /// <summary>
        /// Keeps only refItem. E.g. [old, new] becomes [new] with old cleaned up and the index at
        /// 0. The ToList snapshot lets items be removed while looping.
        /// </summary>
        private void _tryRemoveOutdatedItem(AdvertisementDisplayItem refItem)
        {
            if (AdList.Count <= 1)
            {
                return;
            }
            foreach (var i in AdList.Where(i => i != refItem).ToList())
            {
                CleanupAdItem(i);
                AdList.Remove(i);
            }
            SelectedIndex = 0;
        }

        /// <summary>
        /// Set by the first Close. Async paths check it after each await so a closed view loads or
        /// shows nothing more.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Returns false if already closed. Otherwise it unhooks window events on the UI thread,
        /// builds the result, stops the countdown and releases the ad and preload contexts. It then
        /// completes Tcs and notifies the close callback.
        /// </summary>
        public bool Close(bool success)
        {
            if(_closed)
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
            // Captured before ClearAdList empties the list, so the ad's reward, resource and
            // material ids stay available for the result and the callback.
            var vm = AdList.FirstOrDefault();
            Common.ApiResult value;
            if (success)
            {
                // On success the Tag carries whether the reward was earned, the reward id and the
                // settings Comment, even when the user closed early.
                value = new Common.ApiResult { Tag = new RewardAdCompleteState { IsCompleted = this.IsCompleted, RewardId = vm?.Ad?.RewardId, Comment = Comment } };
            }
            else
            {
                value = Transport.ErrorHandler.MakeErrorResult(0xFFFFFF);
            }
            _stopCountDownTimer();
            ClearAdList();
            ClearPreloadContextsIfRequired();

            // TrySetResult does not throw if the task was already completed elsewhere.
            Tcs.TrySetResult(value);

            // 广告结果回调
            var closeProxy = _closeHandler;
            closeProxy?.Invoke(new AdCloseEventArgs2() { UnitId = AdUnitId, ResourceId = vm?.Ad?.ResourceId, MaterialId = vm?.Ad?.MaterialId, RewardId = vm?.Ad?.RewardId, Comment = Comment, CompleteStatus = this.IsCompleted ? 1 : 0 });

            return true;
        }

        /// <summary>
        /// Callbacks registered through the SetOn methods; null means the event goes unreported.
        /// </summary>
        private Action<AdCloseEventArgs2> _closeHandler = null;
        private Action<AdClickArgs> _clickHandler = null;
        private Action<AdWebArgs> _inAppWebViewHandler = null;

        bool _isProviderVisible;
        public bool IsProviderVisible
        {
            get => _isProviderVisible;
            set
            {
                if (_isProviderVisible == value)
                {
                    return;
                }
                SetProperty(ref _isProviderVisible, value);
            }
        }

        bool _isFeedbackVisible;
        public bool IsFeedbackVisible
        {
            get => _isFeedbackVisible;
            set
            {
                if (_isFeedbackVisible == value)
                {
                    return;
                }
                SetProperty(ref _isFeedbackVisible, value);
            }
        }

        /// <summary>
        /// Set when the countdown reaches zero or the page sends "rewardedSlotGranted". It is reset
        /// to false at each countdown start, and it turns pause and resume into no-ops.
        /// </summary>
        bool _isCompleted;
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

        bool _isMuteVisible;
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

        bool _isCountDownVisible;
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


        /// <summary>
        /// Starts true, so video plays silent until unmuted; it is applied when the media opens.
        /// </summary>
        bool _isMute = true;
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

        #endregion

        #region CountDown Timer

        /// <summary>
        /// Created on the first countdown and reused afterwards; stopped on close, cleanup and
        /// pause.
        /// </summary>
        DispatcherTimer _countDownTimer;

        string _tipsContent;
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
        /// Cleans each item over a snapshot before clearing, then resets the index.
        /// </summary>
        private void ClearAdList()
        {
            foreach(var item in AdList.ToList())
            {
                CleanupAdItem(item);
            }
            AdList.Clear();
            SelectedIndex = 0;
        }

        /// <summary>
        /// Detaches the open handler so a removed item's MediaSource no longer reaches
        /// Media_OpenOperationCompleted.
        /// </summary>
        private void CleanupAdItem(AdvertisementDisplayItem item)
        {
            if(item?.MediaSource != null)
            {
                item.MediaSource.OpenOperationCompleted -= Media_OpenOperationCompleted;
            }
            item?.Cleanup();
        }

        /// <summary>
        /// The timer is built and started on the UI thread through DispatcherHelper. E.g. duration
        /// 3 shows "3S", then "2S", "1S" and "0S" on successive ticks. At zero it stops, sets
        /// IsCompleted, hides the countdown and reports completion.
        /// </summary>
        private void _startCountDownTimer(int duration)
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                IsCompleted = false;
                _countDownTimer?.Stop();
                if (_countDownTimer == null)
                {
                    _countDownTimer = new DispatcherTimer();
                    _countDownTimer.Interval = TimeSpan.FromSeconds(1);
                }
                int countDown = duration;
                IsCountDownVisible = true;
                TipsContent = $"{countDown}S";
                _countDownTimer.Start();
                _countDownTimer.Tick += (object sender, object o) =>
                {
                    // The guard keeps the count from going negative. With duration 0 the first
                    // tick shows "0S" and completes.
                    if (0 < countDown)
                    {
                        countDown--;
                    }
                    TipsContent = $"{countDown}S";
                    if (countDown == 0)
                    {
                        _stopCountDownTimer();
                        IsCompleted = true;
                        IsCountDownVisible = false;
                        ReportCompleted();
                    }
                };
            });
        }

        private void _stopCountDownTimer()
        {
            _countDownTimer?.Stop();
        }

        #endregion

        #region Website

        /// <summary>
        /// Reports the close and returns success whether or not the reward was earned; IsCompleted
        /// in the result tells the two apart.
        /// </summary>
        public void WebManullyClose()
        {
            ReportClose();
            Close(true);
        }

        #endregion

        #region Close

        /// <summary>
        /// After the reward is earned it closes at once. Before that, the warning dialog decides
        /// whether to close.
        /// </summary>
        public void ManullyClose()
        {
            if (this.IsCompleted)
            {
                ReportClose();
                Close(true);
            }
            else
            {
                _showWarningDialog();
            }
        }

        #endregion

        /// <summary>
        /// Unhooks window events, stops the countdown and cleans up items. Close already releases
        /// preload contexts, so that step runs here only when Close has not.
        /// </summary>
        public override void OnCleanUp()
        {
            DispatcherHelper.SafeInvoke(() =>
            {
                var window = CoreWindow.GetForCurrentThread();
                window.Activated -= OnWindowActivated;
                window.VisibilityChanged -= OnVisibilityChanged;
            });
            _stopCountDownTimer();

            ClearAdList();

            if (!_closed)
            {
                ClearPreloadContextsIfRequired();
            }
            base.OnCleanUp();
        }
    }
}
