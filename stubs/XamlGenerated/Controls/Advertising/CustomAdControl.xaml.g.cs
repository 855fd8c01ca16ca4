// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for CustomAdControl.xaml (InitializeComponent; the code-behind uses no x:Name field).
namespace DaltaNia.Controls.Advertising
{
    partial class CustomAdControl : global::Windows.UI.Xaml.Controls.UserControl
    {
        private void InitializeComponent()
        {
        }
    }
}
