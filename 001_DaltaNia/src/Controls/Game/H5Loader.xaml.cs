/*
 * Hosts a WebView2 page. The view model is given the web view, and the markup binds the web view's
 * load and unload events to it. Show sets the URL and then attaches the control to the root panel.
 */
using DaltaNia.Utilities;
using DaltaNia.ViewModels;
using System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media.Animation;

namespace DaltaNia.Controls.Game
{
    internal sealed partial class H5Loader : UserControl
    {
        public H5LoaderViewModel Vm { set; get; }

        public H5Loader()
        {
            this.InitializeComponent();

            // Must come after InitializeComponent, which creates the named H5WebView handed to the
            // view model.
            Vm = new H5LoaderViewModel(H5WebView);
        }

        public void Show(string uri)
        {
            if (Vm == null) return;
            Vm.Url = uri;
            // If the root is not a Panel, the URL is still set but the control is never added and
            // so is not displayed.
            if (VisualTreeHelper.GetRoot() is Panel root)
            {
                root.Children.Add(this);
            }
        }

        public void SetNavigationCompletedCallback(Action navigationCompleted)
        {
            Vm?.SetNavigationCompletedCallback(navigationCompleted);
        }
    }
}
