/*
 * Shows the control as a full-window popup and leaves ad loading to its view model. Show opens the
 * popup, initialises the view model with the unit id, completion source and options, tracks window
 * resizes and fires the show callback. It then waits on the completion source and calls Close,
 * which undoes those steps. The _popup field acts as the open flag that Show, Close and the resize
 * handler all check.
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
    /// <summary>
    /// 对联广告
    /// </summary>
    internal sealed partial class CoupletAdControl : UserControl
    {
        //弹出框
        private Popup _popup;

        private Action _onShowAction;

        public CoupletAdControl()
        {
            InitializeComponent();
            Vm = new CoupletAdViewModel();

            // The popup opening loads the control, and Close removing the child unloads it, so
            // these view-model hooks follow the popup's lifetime.
            Loaded += (sender, args) => Vm?.OnLoaded();
            Unloaded += (sender, args) => Vm?.OnUnloaded();
        }

        public CoupletAdViewModel Vm { get; set; }

        public async void Show(string adUnitId, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
        {
            //判断Vm是否为null
            if (Vm == null)
            {
                return;
            }

            //判断弹出框是否已经打开
            if (_popup != null)
            {
                // A second call while the popup is open starts no new ad; it closes the current one
                // in the view model and completes this call with the error result.
                Vm?.Close(false);
                tcs.TrySetResult(Transport.ErrorHandler.MakeErrorResult(0xFFFFFF));
                return;
            }

            //初始化弹出框
            _popup = new Popup { Child = this };
            _popup.Width = LayoutRoot.Width = Window.Current.Bounds.Width; //设置弹出框的宽度
            _popup.Height = LayoutRoot.Height = Window.Current.Bounds.Height; //设置弹出框的高度

            //打开弹出框
            _popup.IsOpen = true;

            //初始化广告控件的数据
            Vm.Init(adUnitId, AdFormat.Couplet, tcs, options);

            Window.Current.SizeChanged += Current_SizeChanged;

            //调用显示事件
            _onShowAction?.Invoke();
            // The popup is torn down only once the caller's completion source completes.
            await tcs.Task;
            
            Close();
        }

        /// <summary>
        /// 关闭
        /// </summary>
        internal void Close()
        {
            //判断弹出框是否已经关闭
            if (_popup == null)
            {
                return;
            }

            Vm?.Close(false);
            _popup.IsOpen = false;
            // Clearing the child lets this same control become the child of a new popup on a later
            // Show, and nulling the field makes repeated Close calls return early.
            _popup.Child = null;
            _popup = null;
            Window.Current.SizeChanged -= Current_SizeChanged;
        }

        public void SetPreloadRequired(bool required)
        {
            Vm?.SetPreloadRequired(required);
        }

        /// <summary>
        /// 设置广告显示的事件
        /// </summary>
        /// <param name="onShow"></param>
        public void SetOnShowEvent(Action onShow)
        {
            // Kept here rather than in the view model and read only inside Show, so it must be set
            // before Show to fire for that ad.
            _onShowAction = onShow;
        }

        /// <summary>
        /// 设置广告关闭的事件
        /// </summary>
        /// <param name="onClose"></param>
        public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
        {
            Vm?.SetOnCloseAction(onClose);
        }

        /// <summary>
        /// 设置广告点击的事件
        /// </summary>
        /// <param name="onClick"></param>
        public void SetOnClickEvent(Action<AdClickArgs> onClick)
        {
            Vm?.SetOnClickAction(onClick);
        }

        /// <summary>
        /// 应用内打开网页处理
        /// </summary>
        /// <param name="inAppWebViewHandler"></param>
        public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
        {
            Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            //判断弹出框是否已经关闭
            if (_popup == null)
            {
                // Guards against a resize arriving after the popup has been closed.
                return;
            }

            _popup.Width = LayoutRoot.Width = e.Size.Width; //设置弹出框的宽度
            _popup.Height = LayoutRoot.Height = e.Size.Height; //设置弹出框的高度
        }
    }
}
