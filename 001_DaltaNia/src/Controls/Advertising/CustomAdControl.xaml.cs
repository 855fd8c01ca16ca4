/*
 * Places the ad control inside a host container, passes the ad unit and completion source to a
 * view model, and removes itself once the result arrives. Show stores the host and sizes itself to
 * it, then calls Init, runs the show callback and awaits the completion source before calling
 * Close. Close detaches the control from whichever container kind was stored and clears it, which
 * lets a later Show proceed. The other event setters pass their callbacks on to the view model.
 */
using System;
using System.Threading.Tasks;

using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using DaltaNia.ViewModels;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Controls.Advertising;

internal sealed partial class CustomAdControl
{
    public CustomAdControl()
    {
        this.InitializeComponent();
        this.Vm = new CustomAdViewModel();
        this.Loaded += (sender, args) => { this.Vm?.OnLoaded(); };
        this.Unloaded += (sender, args) => { this.Vm?.OnUnloaded(); };
    }

    private object _container;

    private Action _onShowAction;

    public async void Show(string adUnitId, TaskCompletionSource<ApiResult> tcs, IAdSettingOptions options)
    {
        if (this.Vm == null)
        {
            return;
        }

        // A stored container means a show is already in progress, so the view model is closed
        // instead of starting a second one, and this call completes with the error result.
        if (_container != null)
        {
            this.Vm?.Close(false);
            tcs.TrySetResult(Transport.ErrorHandler.MakeErrorResult(0xFFFFFF));
            return;
        }

        if (options is CustomAdSettings settingOptions)
        {
            _container = settingOptions.Container;
            // Width and height come from the host's current ActualWidth and ActualHeight and are
            // bound to the grid holding the flip view. A Panel host loses all its existing
            // children before this control is added. Any other host type resets the stored
            // container and returns without calling Init.
            switch (settingOptions.Container)
            {
                case Panel panel:
                    this.ContainerWidth = panel.ActualWidth;
                    this.ContainerHeight = panel.ActualHeight;
                    panel.Children.Clear();
                    panel.Children.Add(this);
                    break;
                case ContentControl control:
                    this.ContainerWidth = control.ActualWidth;
                    this.ContainerHeight = control.ActualHeight;
                    control.Content = this;
                    break;
                case UserControl control:
                    this.ContainerWidth = control.ActualWidth;
                    this.ContainerHeight = control.ActualHeight;
                    control.Content = this;
                    break;
                default:
                    _container = null;
                    return;
            }
        }

        this.Vm.Init(adUnitId, AdFormat.Custom, tcs, options);

        this._onShowAction?.Invoke();

        // Execution resumes only once the task completes, and the control then detaches itself.
        await tcs.Task;

        this.Close();
    }

    internal void Close()
    {
        // With nothing stored, Close returns early, so a repeated call does nothing.
        if (_container == null)
        {
            return;
        }

        this.Vm?.Close(false);

        // Removal mirrors the container kind recorded by Show: a Panel loses only this child,
        // while a content host is emptied.
        switch (_container)
        {
            case Panel panel:
                panel.Children.Remove(this);
                break;
            case ContentControl control:
                control.Content = null;
                break;
            case UserControl control:
                control.Content = null;
                break;
        }

        _container = null;
    }

    public void SetPreloadRequired(bool required)
    {
        this.Vm?.SetPreloadRequired(required);
    }

    public void SetOnShowEvent(Action onShow)
    {
        // The callback is kept here rather than in the view model, and Show invokes it right after
        // Init.
        _onShowAction = onShow;
    }

    public void SetOnCloseEvent(Action<AdCloseEventArgs2> onClose)
    {
        this.Vm?.SetOnCloseAction(onClose);
    }

    public void SetOnClickEvent(Action<AdClickArgs> onClick)
    {
        this.Vm?.SetOnClickAction(onClick);
    }

    public void SetOnInAppWebViewHandler(Action<AdWebArgs> inAppWebViewHandler)
    {
        this.Vm?.SetOnInAppWebViewHandler(inAppWebViewHandler);
    }

    public void SetOnCmpWebViewHandler(Action<CmpWebArgs> cmpWebViewHandler)
    {
        this.Vm?.SetOnCmpPopupWebViewHandler(cmpWebViewHandler);
    }

    #region Bindings

    public CustomAdViewModel Vm { get; set; }

    public double ContainerWidth { get; set; }

    public double ContainerHeight { get; set; }

    #endregion

    #region Event handler

    private void OnVideoItemUnloaded(object sender, RoutedEventArgs e)
    {
        // When a video item unloads, playback is paused and its source cleared so the removed
        // player stops.
        if (VisualTreeHelper.GetChild<MediaPlayerElement>(sender) is { } element)
        {
            element.MediaPlayer?.Pause();
            element.Source = null;
        }
    }

    #endregion

}
