// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for CmpPage.xaml (InitializeComponent creating the Grid and its web view, whose Loaded,
// Unloaded, NavigationStarting and NavigationCompleted are bound to the view model, read when each
// event comes; the Grid's bindings are not rebuilt).
namespace DaltaNia.Controls.Cmp
{
    partial class CmpPage : global::Windows.UI.Xaml.Controls.Page
    {
        private void InitializeComponent()
        {
            var webView = new global::Microsoft.UI.Xaml.Controls.WebView2();
            webView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            webView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            webView.NavigationStarting += (sender, e) => Vm?.OnNavigationStarting(sender, e);
            webView.NavigationCompleted += (sender, e) => Vm?.OnNavigationCompleted(sender, e);
            var grid = new global::Windows.UI.Xaml.Controls.Grid();
            grid.Children.Add(webView);
            Content = grid;
        }
    }
}
