/*
 * Shows a consent page in a popup that fills the window, with the view model supplying the
 * embedded browser's address and size. Show puts the control inside a new Popup sized to the
 * current window bounds and opens it. It then initialises the view model with the given arguments
 * and hands it Close, so the view model can dismiss the popup. While the popup is open, window
 * resizes keep the popup and its root grid at full window size. The control's Loaded and Unloaded
 * events are passed on to the view model.
 */
using DaltaNia.ViewModels;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Markup;
using DaltaNia.Models;
using Windows.UI.Core;

namespace DaltaNia.Controls.Advertising
{
    internal sealed partial class CmpPopupWebViewControl : UserControl
    {
        #region Fields

        private Popup _popup;

        #endregion Fields

        #region Constructors

        public CmpPopupWebViewControl()
        {
            InitializeComponent();

            Vm = new CmpPopupWebViewViewModel();

            Loaded += CmpPopupWebViewControl_Loaded;
            Unloaded += CmpPopupWebViewControl_Unloaded;
        }

        #endregion Constructors

        #region Methods

        public void Show(CmpWebArgs e)
        {
            if (Vm == null)
                return;

            // The control becomes the popup's own content, so opening the popup is what puts it on
            // screen.
            _popup = new Popup { Child = this };

            // The popup and the root grid get the same size, taken from the window as it is when
            // Show runs.
            _popup.Width = LayoutRoot.Width = Window.Current.Bounds.Width;
            _popup.Height = LayoutRoot.Height = Window.Current.Bounds.Height;
            _popup.IsOpen = true;

            Vm.Init(e);
            // Close is what the view model calls to hide the popup and stop the resize tracking.
            Vm.SetOnCloseAction(Close);
            Window.Current.SizeChanged += Current_SizeChanged;
        }
        #endregion Methods

        #region Properties

        public CmpPopupWebViewViewModel Vm { get; set; }

        #endregion Properties
        
        #region Event Handlers
        private void CmpPopupWebViewControl_Loaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnLoaded();
        }

        private void CmpPopupWebViewControl_Unloaded(object sender, RoutedEventArgs args)
        {
            Vm?.OnUnloaded();
        }

        private void Close()
        {
            if (_popup == null)
                return;

            _popup.IsOpen = false;
            // Removing the handler stops a closed popup from following later window resizes.
            Window.Current.SizeChanged -= Current_SizeChanged;
        }

        private void Current_SizeChanged(object sender, Windows.UI.Core.WindowSizeChangedEventArgs e)
        {
            if (_popup == null)
                return;

            // e.Size is the window's new size, so the popup keeps filling the window after each
            // resize.
            _popup.Width = LayoutRoot.Width = e.Size.Width;
            _popup.Height = LayoutRoot.Height = e.Size.Height;
        }

        #endregion Event Handlers
    }
}
