/*
 * Hosts the banner control in a popup that covers the window and hands the ad logic to the view
 * model. Show opens the popup at the window's size, initializes the view model, subscribes to
 * window resizes, runs the show callback, then waits on the caller's task source and calls Close
 * when it completes. Close shuts the view model and popup and drops the resize subscription. The
 * other setters pass their callbacks straight to the view model.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.ViewModels;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class BannerAdControl
    {
        private Popup _popup;
        private Action _onShowAction;

        public BannerAdControl()
        {
            this.InitializeComponent();
            this.Vm = new BannerAdViewModel();
            Loaded += (sender, args) => { Vm?.OnLoaded(); };
            Unloaded += (sender, args) => { Vm?.OnUnloaded(); };
        }

        public async void Show(string adUnitId, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            if (Vm == null) return;
            // A second Show while a popup is open does not open another one; it asks the view model
            // to close the open ad and completes this call with the error result.
            if (_popup != null)
            {
                Vm?.Close(false);
                tcs.TrySetResult(Transport.ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }

            // Width and height go to both the popup and LayoutRoot so the ad layout fills the
            // current window.
            _popup = new Popup
            {
                Child = this,
                Width = LayoutRoot.Width = Window.Current.Bounds.Width,
                Height = LayoutRoot.Height = Window.Current.Bounds.Height,
                IsOpen = true
            };
            Vm.Init(adUnitId, AdFormat.Banner, tcs, options);
            Window.Current.SizeChanged += Current_SizeChanged;
            _onShowAction?.Invoke();
            // The popup stays open until the task source completes; Close then runs.
            await tcs.Task;
            Close();
        }

        internal void Close()
        {
            // This guard makes repeated Close calls do nothing, and setting _popup to null lets a
            // later Show open a new popup.
            if (_popup == null) return;
            Vm?.Close(false);
            _popup.IsOpen = false;
            _popup.Child = null;
            _popup = null;
            Window.Current.SizeChanged -= Current_SizeChanged;
        }

        public void SetPreloadRequired(bool required) => Vm?.SetPreloadRequired(required);

        public void SetOnShowEvent(Action onShow) => _onShowAction = onShow;

        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose) => Vm?.SetOnCloseAction(onClose);

        public void SetOnClickEvent(Action<AdClickArgs> onClick) => Vm?.SetOnClickAction(onClick);

        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler) => Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);

        public void SetOnCmpWebViewHandler(Action<CmpWebArgs> cmpWebViewHandler) => Vm?.SetOnCmpPopupWebViewHandler(cmpWebViewHandler);

        private void Current_SizeChanged(object sender, Windows.UI.Core.WindowSizeChangedEventArgs e)
        {
            // Resize events that arrive after Close are ignored.
            if (_popup == null) return;
            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }

        public BannerAdViewModel Vm { get; set; }
    }
}
