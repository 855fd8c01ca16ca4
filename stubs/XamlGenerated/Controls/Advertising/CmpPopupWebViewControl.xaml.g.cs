// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for CmpPopupWebViewControl.xaml (its x:Name fields used by the code-behind,
// InitializeComponent creating the web view with Loaded and Unloaded bound to the view model, and
// the one-way binding of its Source to Vm.Url, set up when the control loads; the size bindings are
// not rebuilt).
namespace DaltaNia.Controls.Advertising
{
    partial class CmpPopupWebViewControl : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;
        private global::Microsoft.UI.Xaml.Controls.WebView2 _webView;

        private void InitializeComponent()
        {
            _webView = new global::Microsoft.UI.Xaml.Controls.WebView2();
            _webView.Loaded += (sender, e) => Vm?.OnWebViewControlLoaded(sender, e);
            _webView.Unloaded += (sender, e) => Vm?.OnWebViewControlUnloaded(sender, e);
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            LayoutRoot.Children.Add(_webView);
            Content = LayoutRoot;
            Loaded += (sender, e) =>
            {
                if (Vm == null) return;
                Vm.PropertyChanged -= OnVmPropertyChanged;
                Vm.PropertyChanged += OnVmPropertyChanged;
                UpdateWebViewSource();
            };
        }

        private void OnVmPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Vm.Url)) UpdateWebViewSource();
        }

        private void UpdateWebViewSource() => _webView.Source = string.IsNullOrEmpty(Vm.Url) ? null : new global::System.Uri(Vm.Url);
    }
}
