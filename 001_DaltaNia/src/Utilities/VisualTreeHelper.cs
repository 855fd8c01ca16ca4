/*
 * Returns the element inside the window's root control, one level below any Page, and finds the
 * first child of a given type below an element.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
namespace DaltaNia.Utilities
{
    static class VisualTreeHelper
    {
        /// <summary>
        /// UWP框架集上游的Page/UserControl控件的获取方法
        /// </summary>
        public static FrameworkElement GetRoot()
        {
            FrameworkElement element = null;
            if (Window.Current != null)
            {
                // A ContentControl root such as a Frame gives its Page's content, or its own
                // content when it holds no Page.
                if (Window.Current.Content is ContentControl contentRoot)
                {
                    if (contentRoot.Content is Page page)
                    {
                        element = page.Content as FrameworkElement;
                    }
                    else
                    {
                        element = contentRoot.Content as FrameworkElement;
                    }
                }
                else if (Window.Current.Content is UserControl userControlRoot)
                {
                    element = userControlRoot.Content as FrameworkElement;
                }
            }
            // Null when there is no window, the root is neither type, or the content is not a
            // FrameworkElement.
            return element;
        }

        /// <summary>
        /// Depth-first search for the first child of type T; null when there is none.
        /// </summary>
        public static T GetChild<T>(this object parent) where T : DependencyObject
        {
            if (!(parent is DependencyObject reference))
            {
                return null;
            }
            var count = Windows.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(reference);
            for (var i = 0; i < count; i++)
            {
                var child = Windows.UI.Xaml.Media.VisualTreeHelper.GetChild(reference, i);
                if (child is T found)
                {
                    return found;
                }
                var descendant = child.GetChild<T>();
                if (descendant != null)
                {
                    return descendant;
                }
            }
            return null;
        }
    }
}
