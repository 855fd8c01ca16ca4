/*
 * Shows a popup sized to the current window and kept in step with window resizes. Setting IsOpen
 * drives every transition through SetState: opening navigates the frame to CmpPage with the URL,
 * options, completion source, frame and a closing callback, while closing stops resize tracking
 * and clears the frame. ForceClose closes the popup and completes the waiting task with a
 * successful result carrying the payload.
 */
using System.Threading.Tasks;

using DaltaNia.Models;
using DaltaNia.Services.Core.Common;

using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DaltaNia.Controls.Cmp
{
  internal sealed partial class CmpPopupWindow : UserControl
  {
    public CmpPopupWindow()
    {
      this.InitializeComponent();

      this.LayoutRoot.Width = Window.Current.Bounds.Width;
      this.LayoutRoot.Height = Window.Current.Bounds.Height;

      Window.Current.SizeChanged += Current_SizeChanged;
    }

    private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
    {
      this.LayoutRoot.Width = e.Size.Width;
      this.LayoutRoot.Height = e.Size.Height;
    }
    private bool _isOpen;
    public bool IsOpen
    {
      get { return _isOpen; }
      set
      {
        // Only a real change runs SetState, so setting the same value again neither navigates nor
        // unsubscribes twice.
        if (_isOpen != value)
        {
          _isOpen = value;

          this.SetState();
        }
      }
    }

    private void SetState()
    {
      if (IsOpen)
      {
        // Url, Tcs and Options are read here, so they must be set before IsOpen becomes true.
        var param = new CmpNavigationParam
        {
          Url = Url,
          Tcs = Tcs,
          Callback = () =>
          {
            this.IsOpen = false;
          },
          CurrentFrame = this.Frame,
          Options = this.Options
        };
        this.Frame.Navigate(typeof(CmpPage), param);
      }
      else
      {
        Window.Current.SizeChanged -= Current_SizeChanged;

        this.Frame.Content = null;
      }

      this.Popup.IsOpen = this.IsOpen;
    }

    public void ForceClose(string payload)
    {
      this.IsOpen = false;

      // TrySetResult leaves an already completed task as it is instead of throwing.
      this.Tcs?.TrySetResult(
          new ApiResult
          {
            Tag = new CmpResult
            {
              Success = true,
              Payload = payload
            }
          });
    }

    public string Url { get; set; }
    public ICmpSettingOptions Options { get; set; }
    public TaskCompletionSource<ApiResult> Tcs { get; set; }
  }
}
