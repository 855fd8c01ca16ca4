// Stand-in of the Windows host for building and testing off Windows: Windows.UI.Xaml elements as
// plain objects (properties hold values, events can be raised; Loaded and Unloaded come as an
// element joins or leaves the live tree, which is what Window.Current.Content or an open Popup
// reaches); no rendering, layout or binding.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible = 0, Collapsed = 1 }
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Stretch = 3 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Stretch = 3 }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
    public delegate void WindowSizeChangedEventHandler(object sender, WindowSizeChangedEventArgs e);

    public class RoutedEventArgs : EventArgs { }
    public sealed class SizeChangedEventArgs : RoutedEventArgs { public Size NewSize { get; } public Size PreviousSize { get; } }

    public sealed class DependencyPropertyChangedEventArgs
    {
        public object NewValue { get; internal set; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback = null) { DefaultValue = defaultValue; PropertyChangedCallback = propertyChangedCallback; }
        public object DefaultValue { get; }
        public PropertyChangedCallback PropertyChangedCallback { get; }
    }

    public sealed class DependencyProperty
    {
        internal PropertyMetadata Metadata;
        /// <summary>
        /// The name and both types are ignored in this stub; only the metadata is kept, so there is
        /// no check against duplicate names.
        /// </summary>
        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata) => new DependencyProperty { Metadata = defaultMetadata };
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();
        public object GetValue(DependencyProperty dp) => _values.TryGetValue(dp, out var v) ? v : dp.Metadata?.DefaultValue;
        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            _values[dp] = value;
            // The callback runs only when the value differs by Equals. The event args carry only
            // NewValue, while Windows also gives OldValue and Property.
            if (!Equals(old, value))
                dp.Metadata?.PropertyChangedCallback?.Invoke(this, new DependencyPropertyChangedEventArgs { NewValue = value });
        }
    }

    public class UIElement : DependencyObject { }

    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double ActualWidth { get; }
        public double ActualHeight { get; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public object Tag { get; set; }
        public DependencyObject Parent { get; internal set; }
        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        /// <summary>
        /// Nothing in this stub raises SizeChanged, and ActualWidth and ActualHeight stay 0, since
        /// no layout ever runs.
        /// </summary>
        public event SizeChangedEventHandler SizeChanged;
        public void UpdateLayout() { }

        /// <summary>Set while the element is in the live tree.</summary>
        internal bool IsLive { get; private set; }
        internal virtual IEnumerable<object> VisualChildren => Enumerable.Empty<object>();

        /// <summary>Raises Loaded or Unloaded on the element, then on everything below it.</summary>
        internal void SetLive(bool live)
        {
            if (IsLive == live) return;
            IsLive = live;
            (live ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());
            foreach (var child in VisualChildren.OfType<FrameworkElement>().ToList()) child.SetLive(IsLive);
        }

        /// <summary>Makes this element the parent of the new child in place of the old one.</summary>
        internal void Replace(object old, object value, bool live)
        {
            if (ReferenceEquals(old, value)) return;
            if (old is FrameworkElement oldElement && oldElement.Parent == this)
            {
                oldElement.Parent = null;
                oldElement.SetLive(false);
            }
            if (value is FrameworkElement element)
            {
                element.Parent = this;
                element.SetLive(live);
            }
        }
    }

    public class DataTemplate : DependencyObject { }

    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);
    public sealed class UnhandledExceptionEventArgs
    {
        public Exception Exception { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class ApplicationInitializationCallbackParams { }
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class Application
    {
        /// <summary>
        /// Always this one base instance in this stub, even when the app builds its own Application
        /// subclass. On Windows, Current is the app's own Application object, so handlers the
        /// subclass adds in its constructor don't attach here.
        /// </summary>
        public static Application Current { get; } = new Application();
        public event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>
        /// Makes the calling thread the UI thread: runs the callback on it, then every callback the
        /// dispatcher, timers and awaits post, until Exit.
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            var previous = SynchronizationContext.Current;
            var context = new UiThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            CoreDispatcher.UiContext = context;
            try
            {
                context.Post(_ => callback(new ApplicationInitializationCallbackParams()), null);
                context.Run();
            }
            finally
            {
                CoreDispatcher.UiContext = null;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Ends the pump that Start runs, so Start returns; before Start or after it returns, this
        /// does nothing.
        /// </summary>
        public void Exit() => CoreDispatcher.UiContext?.Complete();

        internal void RaiseUnhandledException(UnhandledExceptionEventArgs args) => UnhandledException?.Invoke(this, args);
    }

    public sealed class Window
    {
        private UIElement _content;
        public static Window Current { get; } = new Window();
        /// <summary>
        /// Fixed at 1280 by 720 in this stub, and SizeChanged is never raised.
        /// </summary>
        public Rect Bounds { get; } = new Rect { Width = 1280, Height = 720 };
        public UIElement Content
        {
            get => _content;
            set
            {
                (_content as FrameworkElement)?.SetLive(false);
                _content = value;
                (value as FrameworkElement)?.SetLive(true);
            }
        }
        public event WindowSizeChangedEventHandler SizeChanged;
    }

    public class DispatcherTimer
    {
        private Timer _timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler<object> Tick;
        /// <summary>
        /// Before Application.Start, RunAsync invokes its callback at once, so Tick then fires on a
        /// thread-pool timer thread in this stub instead of the UI thread. The sender is the timer
        /// and the event data is always null.
        /// </summary>
        public void Start()
        {
            Stop();
            var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            // Ticks run on the UI thread while Application.Start pumps it.
            _timer = new Timer(state => _ = CoreWindow.GetForCurrentThread().Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () => { if (_timer != null) Tick?.Invoke(this, null); }), null, period, period);
        }
        public void Stop() { Interlocked.Exchange(ref _timer, null)?.Dispose(); }
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, string language);
        object ConvertBack(object value, Type targetType, object parameter, string language);
    }
}

namespace Windows.UI.Xaml.Media
{
    using global::System.Collections.Generic;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Controls.Primitives;

    /// <summary>Children are a panel's Children, or the single Content of a content or user control.</summary>
    public static class VisualTreeHelper
    {
        private static IList<object> Children(DependencyObject reference) =>
            (reference as FrameworkElement)?.VisualChildren.ToList() ?? new List<object>();

        public static int GetChildrenCount(DependencyObject reference) => Children(reference).Count;

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => Children(reference)[childIndex] as DependencyObject;

        /// <summary>
        /// The window argument is ignored in this stub: every open popup is returned, in the order
        /// it was opened.
        /// </summary>
        public static IReadOnlyList<Popup> GetOpenPopups(Window window) => Popup.Open.ToList();
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : DependencyObject
    {
        public BitmapImage() { }
        /// <summary>
        /// The URI is ignored in this stub; nothing is loaded and no UriSource can be read back.
        /// </summary>
        public BitmapImage(Uri uriSource) { }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public class NavigationTransitionInfo : DependencyObject { }
    public sealed class EntranceNavigationTransitionInfo : NavigationTransitionInfo { }
}

namespace Windows.UI.Xaml.Navigation
{
    using Windows.UI.Xaml.Media.Animation;

    public enum NavigationMode { New = 0, Back = 1, Forward = 2, Refresh = 3 }

    public sealed class NavigationEventArgs
    {
        public object Parameter { get; set; }
        public Type SourcePageType { get; set; }
        public NavigationMode NavigationMode { get; set; }
    }

    public sealed class NavigatingCancelEventArgs
    {
        public NavigationMode NavigationMode { get; set; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    using Windows.Media.Core;
    using Windows.Media.Playback;
    using Windows.UI.Xaml.Media.Animation;
    using Windows.UI.Xaml.Navigation;

    public class Control : FrameworkElement { }

    public class ContentControl : Control
    {
        private object _content;
        public object Content
        {
            get => _content;
            set
            {
                var old = _content;
                _content = value;
                Replace(old, value, IsLive);
            }
        }
        internal override IEnumerable<object> VisualChildren => _content == null ? base.VisualChildren : new[] { _content };
    }

    public class UserControl : Control
    {
        private UIElement _content;
        public UIElement Content
        {
            get => _content;
            set
            {
                var old = _content;
                _content = value;
                Replace(old, value, IsLive);
            }
        }
        internal override IEnumerable<object> VisualChildren => _content == null ? base.VisualChildren : new[] { _content };
    }

    /// <summary>A panel's children: each one added or removed joins or leaves the panel's tree.</summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly Panel _owner;
        internal UIElementCollection(Panel owner) { _owner = owner; }
        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); _owner.Replace(null, item, _owner.IsLive); }
        protected override void SetItem(int index, UIElement item) { var old = this[index]; base.SetItem(index, item); _owner.Replace(old, item, _owner.IsLive); }
        protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); _owner.Replace(old, null, false); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var item in old) _owner.Replace(item, null, false); }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        internal override IEnumerable<object> VisualChildren => Children;
    }

    public class Grid : Panel { }

    public class DataTemplateSelector
    {
        public DataTemplate SelectTemplate(object item, DependencyObject container) => SelectTemplateCore(item, container);
        protected virtual DataTemplate SelectTemplateCore(object item, DependencyObject container) => null;
    }

    public class Page : UserControl
    {
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
    }

    /// <summary>Navigate creates the page, makes it Content and calls its navigation overrides.</summary>
    public class Frame : ContentControl
    {
        private readonly Stack<(Type type, object parameter)> _back = new Stack<(Type, object)>();
        private (Type type, object parameter) _current;
        public bool CanGoBack => _back.Count > 0;

        /// <summary>
        /// Always returns true in this stub: NavigatingCancelEventArgs here has no Cancel, so the
        /// old page can't stop the navigation.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter = null)
        {
            Show(sourcePageType, parameter, NavigationMode.New);
            return true;
        }

        /// <summary>
        /// The transition argument is ignored, and there is no forward stack; with an empty back
        /// stack, the call does nothing in this stub.
        /// </summary>
        public void GoBack(NavigationTransitionInfo transitionInfoOverride = null) { if (CanGoBack) { var (t, p) = _back.Pop(); Show(t, p, NavigationMode.Back); } }

        private void Show(Type type, object parameter, NavigationMode mode)
        {
            var old = Content as Page;
            old?.OnNavigatingFrom(new NavigatingCancelEventArgs { NavigationMode = mode });
            // A new page instance is built on every navigation, going back included, so no page
            // state survives in this stub. Windows can reuse a page according to its
            // NavigationCacheMode.
            var page = (Page)Activator.CreateInstance(type, true);
            if (mode == NavigationMode.New && _current.type != null) _back.Push(_current);
            _current = (type, parameter);
            var args = new NavigationEventArgs { Parameter = parameter, SourcePageType = type, NavigationMode = mode };
            old?.OnNavigatedFrom(args);
            Content = page;
            page.OnNavigatedTo(args);
        }
    }

    public sealed class MediaPlayerElement : Control
    {
        public MediaSource Source { get; set; }
        public MediaPlayer MediaPlayer { get; } = new MediaPlayer();
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    /// <summary>The child is in the live tree while the popup is open, wherever the popup is.</summary>
    public sealed class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        private bool _isOpen;
        private UIElement _child;
        public UIElement Child
        {
            get => _child;
            set
            {
                var old = _child;
                _child = value;
                Replace(old, value, _isOpen);
            }
        }
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                if (value) Open.Add(this); else Open.Remove(this);
                (_child as FrameworkElement)?.SetLive(value);
            }
        }
    }
}
