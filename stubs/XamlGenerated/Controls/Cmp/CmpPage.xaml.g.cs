// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for CmpPage.xaml (InitializeComponent; the code-behind uses no x:Name field).
namespace DaltaNia.Controls.Cmp
{
    partial class CmpPage : global::Windows.UI.Xaml.Controls.Page
    {
        private void InitializeComponent()
        {
        }
    }
}
