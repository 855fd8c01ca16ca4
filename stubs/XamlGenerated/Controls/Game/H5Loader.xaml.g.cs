// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for H5Loader.xaml (its x:Name fields used by the code-behind, InitializeComponent, and
// the web view's Loaded and Unloaded bound to the view model, read when each event comes).
namespace DaltaNia.Controls.Game
{
    partial class H5Loader : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Microsoft.UI.Xaml.Controls.WebView2 H5WebView;

        private void InitializeComponent()
        {
            H5WebView = new global::Microsoft.UI.Xaml.Controls.WebView2();
            H5WebView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            H5WebView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            Content = H5WebView;
        }
    }
}
