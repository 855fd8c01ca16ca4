/*
 * Shows the ad view in a Popup that fills the window, passes the ad unit and completion source to
 * the view model, and removes the popup once that source completes. Show builds the popup, starts
 * the view model, follows window resizes, runs the show callback and then waits on the task. Close
 * undoes those steps. The close, click and web-view callbacks go straight to the view model; only
 * the show callback is stored here. _popup marks an ad as showing for Show, Close and the resize
 * handler.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.ViewModels;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class RewardAdControl : UserControl
    {
        private Popup _popup;
        private Action _onShowAction;
        public RewardAdControl()
        {
            InitializeComponent();
            Vm = new RewardAdViewModel();
            Loaded += (sender, args) => Vm?.OnLoaded();
            Unloaded += (sender, args) => Vm?.OnUnloaded();
        }
        public async void Show(string adUnitId, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            if (Vm is null)
                return;
            // If a popup is already open, this asks the view model to close and completes this call
            // with the error result, without opening a second popup.
            if (_popup is not null)
            {
                Vm?.Close(false);
                tcs.TrySetResult(Transport.ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }
            _popup = new Popup { Child = this };
            LayoutRoot.Width = _popup.Width = Window.Current.Bounds.Width;
            LayoutRoot.Height = _popup.Height = Window.Current.Bounds.Height;
            _popup.IsOpen = true;
            Vm.Init(adUnitId, AdFormat.Reward, tcs, options);
            Window.Current.SizeChanged += Current_SizeChanged;
            _onShowAction?.Invoke();
            // Waits here until the completion source completes, then removes the popup.
            await tcs.Task;
            Close();
        }

        internal void Close()
        {
            // The null check makes repeated calls do nothing.
            if (_popup is null)
                return;

            Vm?.Close(false);
            _popup.IsOpen = false;
            // Detaching the child lets a later Show put this control in a new Popup.
            _popup.Child = null;
            _popup = null;
            Window.Current.SizeChanged -= Current_SizeChanged;
        }
        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            if (_popup is null)
                return;

            // Keeps the popup and layout root the same size as the window, so a resize to 800x600
            // sets both to 800 by 600.
            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }
        public void SetPreloadRequired(bool required)
        {
            Vm?.SetPreloadRequired(required);
        }
        public void SetOnShowEvent(Action onShow)
        {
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
        private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
        {
            var mediaPlayerElement = Utilities.VisualTreeHelper.GetChild<MediaPlayerElement>(sender);
            if (mediaPlayerElement is not null)
            {
                // Pausing and clearing the source stops the video once its item is unloaded.
                mediaPlayerElement.MediaPlayer?.Pause();
                mediaPlayerElement.Source = null;
            }
        }
        public RewardAdViewModel Vm
        {
            get;
            set;
        }
    }
}
