// Stand-in of the Windows host for building and testing off Windows: namespaces the library imports
// without using any type from them; one empty type each so the using directives resolve.
namespace Windows.Foundation.Collections { public interface IPropertySet { } }
namespace Windows.UI.ViewManagement { public sealed class ApplicationView { } }
namespace Windows.UI.Xaml.Markup { public interface IComponentConnector { } }
namespace Windows.UI.Xaml.Input { public sealed class TappedRoutedEventArgs : Windows.UI.Xaml.RoutedEventArgs { } }
namespace Microsoft.UI.Xaml.Media { public sealed class RevealBrush { } }
