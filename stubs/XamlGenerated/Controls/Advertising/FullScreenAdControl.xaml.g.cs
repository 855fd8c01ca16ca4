// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for FullScreenAdControl.xaml (its x:Name fields used by the code-behind, and InitializeComponent).
namespace DaltaNia.Controls.Advertising
{
    partial class FullScreenAdControl : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;

        private void InitializeComponent()
        {
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            Content = LayoutRoot;
        }
    }
}
