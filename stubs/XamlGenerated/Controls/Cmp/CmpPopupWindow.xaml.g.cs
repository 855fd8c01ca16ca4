// Stand-in of the Windows host for building and testing off Windows: what the XAML compiler would
// generate for CmpPopupWindow.xaml (its x:Name fields used by the code-behind, and InitializeComponent).
namespace DaltaNia.Controls.Cmp
{
    partial class CmpPopupWindow : global::Windows.UI.Xaml.Controls.UserControl
    {
        private global::Windows.UI.Xaml.Controls.Primitives.Popup Popup;
        private global::Windows.UI.Xaml.Controls.Grid LayoutRoot;
        private global::Windows.UI.Xaml.Controls.Frame Frame;

        private void InitializeComponent()
        {
            Frame = new global::Windows.UI.Xaml.Controls.Frame();
            LayoutRoot = new global::Windows.UI.Xaml.Controls.Grid();
            LayoutRoot.Children.Add(Frame);
            Popup = new global::Windows.UI.Xaml.Controls.Primitives.Popup { Child = LayoutRoot };
            Content = Popup;
        }
    }
}
