/*
 * Shows an interstitial ad by placing this control as the child of a Popup that is sized to the
 * game window, and hands the ad's content, controls and callbacks to InterstitialAdViewModel. Show
 * opens the popup, initializes the view model, starts following window resizes and runs the stored
 * show callback. It then waits on the caller's TaskCompletionSource, and once that task finishes,
 * Close hides the popup and stops following resizes. The other setters pass callbacks straight to
 * the view model.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.ViewModels;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class InterstitialAdControl : UserControl
    {
        /// <summary>
        /// A non-null value means an ad is on screen; Show and Close use it as the open/closed
        /// flag.
        /// </summary>
        private Popup _popup;
        /// <summary>
        /// Set by SetOnShowEvent; each call replaces the previous callback, and it runs after the
        /// view model is initialized on each Show that opens a popup.
        /// </summary>
        private Action _onShowAction;

        public InterstitialAdViewModel Vm { get; set; }
        
        public InterstitialAdControl()
        {
            InitializeComponent();
            Vm = new InterstitialAdViewModel();
            // Vm is a public settable property, so the handlers check it for null when they run.
            Loaded += (sender, args) => Vm?.OnLoaded();
            Unloaded += (sender, args) => Vm?.OnUnloaded();
        }

        /// <summary>
        /// Show the Ad.
        /// </summary>
        /// <param name="adUnitId">Ad unit ID.</param>
        /// <param name="options">Ad options.</param>
        public async void Show(string adUnitId, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            if (Vm == null)
            {
                return;
            }
            // A second call while a popup is open asks the view model to close, opens no other
            // popup and completes this call with the error result.
            if (_popup != null)
            {
                Vm?.Close(false);
                tcs.TrySetResult(Transport.ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }

            _popup = new Popup { Child = this };
            // The popup and its root grid both get the window's bounds so the ad fills the window;
            // Current_SizeChanged keeps them matched later.
            LayoutRoot.Width = _popup.Width = Window.Current.Bounds.Width;
            LayoutRoot.Height = _popup.Height = Window.Current.Bounds.Height;
            _popup.IsOpen = true;
            
            Vm.Init(adUnitId, AdFormat.Interstitial, tcs, options);
            Window.Current.SizeChanged += Current_SizeChanged;
            _onShowAction?.Invoke();
            // The popup stays open until the caller's task completes.
            await tcs.Task;
            Close();
        }

        internal void Close()
        {
            // The null check makes repeated calls harmless, for example an explicit Close followed
            // by the one at the end of Show.
            if (_popup != null)
            {
                Vm?.Close(false);
                _popup.IsOpen = false;
                _popup.Child = null;
                _popup = null;
                // Detaches the resize handler so a closed control no longer tracks the window.
                Window.Current.SizeChanged -= Current_SizeChanged;
            }
        }
        
        #region 暴露给外部的方法

        /// <summary>
        /// 广告单元是否需要预加载
        /// </summary>
        public void SetPreloadRequired(bool required)
        {
            Vm?.SetPreloadRequired(required);
        }

        /// <summary>
        /// 设置Show的后置回调
        /// </summary>
        public void SetOnShowEvent(Action onShow)
        {
            _onShowAction = onShow;
        }
        
        /// <summary>
        /// 设置Close的后置回调
        /// </summary>
        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
        {
            Vm?.SetOnCloseAction(onClose);
        }

        /// <summary>
        /// 设置Click的后置回调
        /// </summary>
        public void SetOnClickEvent(Action<AdClickArgs> onClick)
        {
            Vm?.SetOnClickAction(onClick);
        }

        /// <summary>
        /// 设置WebView2的回调处理
        /// </summary>
        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
        }
        #endregion

        private void Current_SizeChanged(object sender, Windows.UI.Core.WindowSizeChangedEventArgs e)
        {
            if (_popup != null)
            {
                LayoutRoot.Width = _popup.Width = e.Size.Width;
                LayoutRoot.Height = _popup.Height = e.Size.Height;
            }
        }
        
        /// <summary>
        /// Controls the pausing of the associated MediaElement when the ItemTemplate
        /// is unloaded (e.g. when it is scrolled off-screen).
        /// </summary>
        private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
        {
            // The sender is the video template's Grid, so the player is looked up among its
            // children.
            var mediaPlayerElement = DaltaNia.Utilities.VisualTreeHelper.GetChild<MediaPlayerElement>(sender);
            if (mediaPlayerElement != null)
            {
                mediaPlayerElement.MediaPlayer?.Pause();
                // Clearing the source after pausing stops the unloaded item from keeping its
                // media.
                mediaPlayerElement.Source = null;
            }
        }
    }
}
