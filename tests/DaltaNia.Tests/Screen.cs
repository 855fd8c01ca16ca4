using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace DaltaNia.Tests;

/// <summary>What the user sees: the elements below the app's own content and the open popups.</summary>
internal static class Screen
{
    /// <summary>The element and everything below it.</summary>
    public static IEnumerable<DependencyObject> Below(DependencyObject e) => e == null
        ? Enumerable.Empty<DependencyObject>()
        : new[] { e }.Concat(Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(e)).SelectMany(i => Below(VisualTreeHelper.GetChild(e, i))));

    /// <summary>The elements of the type in the open popups.</summary>
    public static List<T> InPopups<T>() =>
        VisualTreeHelper.GetOpenPopups(Window.Current).SelectMany(p => Below(p.Child)).OfType<T>().ToList();
}
