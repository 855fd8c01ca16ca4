// Stand-in of the Windows host for building and testing off Windows: WinUI 2's WebView2 and the
// WebView2 core, with no browser engine. Navigate records the address and reports a successful
// navigation; scripts return "null"; host objects are kept so a test can call them as a page would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Settings
    {
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; set; } = true;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2
    {
        internal Microsoft.UI.Xaml.Controls.WebView2 Owner;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        /// <summary>Objects added with AddHostObjectToScript, by name.</summary>
        public Dictionary<string, object> HostObjects { get; } = new Dictionary<string, object>();
        public event TypedEventHandler<CoreWebView2, CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// Nothing in this stub raises NewWindowRequested, so a page's window.open never reaches
        /// handlers.
        /// </summary>
        public event TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void AddHostObjectToScript(string name, object rawObject) => HostObjects[name] = rawObject;
        public void RemoveHostObjectFromScript(string name) => HostObjects.Remove(name);
        public IAsyncOperation<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null").AsAsyncOperation();
        public void Reload() { if (Source != null) Navigate(Source); }

        /// <summary>
        /// Everything happens inside this call in this stub: the owner's NavigationStarting, then
        /// the new Source, then NavigationCompleted on the core and then on the owning control,
        /// always with IsSuccess true. WebView2 raises these later, after the page actually loads
        /// or fails.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            Owner?.OnNavigationStarting(starting);
            Source = uri;
            var completed = new CoreWebView2NavigationCompletedEventArgs();
            NavigationCompleted?.Invoke(this, completed);
            Owner?.OnNavigationCompleted(completed);
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2 : Control
    {
        private Uri _source;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source
        {
            get => _source;
            set { _source = value; if (value != null) CoreWebView2?.Navigate(value.ToString()); }
        }
        public event TypedEventHandler<WebView2, CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView2, CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Completes at once with no browser process in this stub. The first call creates the core
        /// and navigates to a Source set earlier.
        /// </summary>
        public IAsyncAction EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2 { Owner = this };
                if (_source != null) CoreWebView2.Navigate(_source.ToString());
            }
            return Task.CompletedTask.AsAsyncAction();
        }
        public IAsyncOperation<string> ExecuteScriptAsync(string javascriptCode) => Task.FromResult("null").AsAsyncOperation();
        public void Close() { CoreWebView2 = null; }

        internal void OnNavigationStarting(CoreWebView2NavigationStartingEventArgs e) => NavigationStarting?.Invoke(this, e);
        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            _source = new Uri(CoreWebView2.Source);
            NavigationCompleted?.Invoke(this, e);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public sealed class WebViewNavigationCompletedEventArgs
    {
        public Uri Uri { get; set; }
        public bool IsSuccess { get; set; }
    }

    public sealed class WebViewNewWindowRequestedEventArgs
    {
        public Uri Uri { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class WebView : FrameworkElement
    {
        /// <summary>
        /// Runs nothing and returns an empty string in this stub, whatever script is named.
        /// </summary>
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments) => Task.FromResult(string.Empty).AsAsyncOperation();
    }
}
