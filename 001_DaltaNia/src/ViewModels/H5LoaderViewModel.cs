/*
 * View model of the H5Loader game page. It holds the page's web view: setting Url navigates it, the
 * markup's load handler makes sure the web view's core exists, and each successful navigation runs
 * the callback that H5GameManager2 set.
 */
using System;
using DaltaNia.ViewModels.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Xaml;

namespace DaltaNia.ViewModels
{
    class H5LoaderViewModel : BaseViewModel
    {
        private readonly WebView2 _webView;
        private string _url;
        private Action _navigationCompleted;

        public H5LoaderViewModel(WebView2 webView)
        {
            _webView = webView;
            _webView.NavigationCompleted += OnNavigationCompleted;
        }

        public string Url
        {
            get => _url;
            set
            {
                if (SetProperty(ref _url, value) && !string.IsNullOrEmpty(value))
                {
                    _webView.Source = new Uri(value);
                }
            }
        }

        public void SetNavigationCompletedCallback(Action navigationCompleted)
        {
            _navigationCompleted = navigationCompleted;
        }

        public async void OnWebViewControlLoaded(object sender, RoutedEventArgs e)
        {
            await _webView.EnsureCoreWebView2Async();
        }

        public void OnWebViewControlUnloaded(object sender, RoutedEventArgs e)
        {
            _webView.NavigationCompleted -= OnNavigationCompleted;
        }

        private void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess)
            {
                _navigationCompleted?.Invoke();
            }
        }
    }
}
