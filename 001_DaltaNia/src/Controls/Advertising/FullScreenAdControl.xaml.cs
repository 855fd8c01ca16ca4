/*
 * Hosts this control as a full-window overlay in a Popup and hands ad state and callbacks to
 * FullScreenAdViewModel. Show opens the popup, tracks window resizing, initializes the view model,
 * runs the show callback, then waits on the caller's TaskCompletionSource and closes once it
 * completes. The _popup field marks whether the overlay is currently shown. Close undoes both the
 * popup and the resize subscription.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.ViewModels;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Animation;

// ReSharper disable once CheckNamespace
namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class FullScreenAdControl
    {
        private Windows.UI.Xaml.Controls.Primitives.Popup _popup;
        private Action _onShowAction;

        public FullScreenAdControl()
        {
            // 调用由设计器生成的代码。
            this.InitializeComponent();

            // 初始化自身ViewModel
            Vm = new FullScreenAdViewModel();

            #region 控件生命周期

            Loaded += (sender, args) => Vm?.OnLoaded();
            Unloaded += (sender, args) => Vm?.OnUnloaded();

            #endregion
        }

        public async void Show(string adUnitId, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            if (Vm == null)
            {
                return;
            }

            // A second Show while already displayed opens no new popup. It calls Vm.Close(false)
            // and completes this call with the error result.
            if (_popup != null)
            {
                Vm?.Close(false);
                tcs.TrySetResult(Transport.ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }

            // 添加视觉树
            _popup = new()
            {
                Child = this, Width = LayoutRoot.Width = Window.Current.Bounds.Width,
                Height = LayoutRoot.Height = Window.Current.Bounds.Height
            };
            _popup.IsOpen = true;

            // 添加大小改变监视器
            Window.Current.SizeChanged += Current_SizeChanged;

            // 初始化信息
            Vm.Init(adUnitId, AdFormat.FullScreen, tcs, options);

            _onShowAction?.Invoke();
            // The overlay stays up until tcs completes. Close then runs after this await.
            await tcs.Task;

            Close();
        }

        internal void Close()
        {
            // This guard makes repeated calls harmless. For example, Show's own Close after an
            // earlier manual Close does nothing.
            if (_popup == null)
                return;
            Vm?.Close(false);
            _popup.IsOpen = false;
            // Detaching Child lets a later Show place this same control into a fresh Popup.
            _popup.Child = null;

            _popup = null;
            Window.Current.SizeChanged -= Current_SizeChanged;
        }

        public void SetPreloadRequired(bool required)
        {
            Vm?.SetPreloadRequired(required);
        }

        public void SetOnShowEvent(Action onShow)
        {
            // Kept locally rather than passed to the view model. It runs once per Show, after
            // Vm.Init.
            _onShowAction = onShow;
        }

        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
        {
            Vm?.SetOnCloseAction(onClose);
        }

        public void SetOnClickEvent(Action<AdClickArgs> onClick)
        {
            Vm?.SetOnClickAction(onClick);
        }

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            if (_popup == null)
                return;
            // Resizes both the popup and LayoutRoot so the overlay keeps covering the whole
            // window.
            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }

        public FullScreenAdViewModel Vm { get; set; }

        /// <summary>
        /// Handles unloading of a video template's Grid. Pausing and clearing Source stops
        /// playback.
        /// </summary>
        private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
        {
            var videoControl = sender.GetChild<MediaPlayerElement>(); //获取视频控件
            if (videoControl == null) return;
            videoControl.MediaPlayer?.Pause(); //释放视频资源
            videoControl.Source = null; //释放视频资源
        }
    }
}
