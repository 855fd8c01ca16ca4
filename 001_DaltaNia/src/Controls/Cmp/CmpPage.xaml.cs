/*
 * Hosts the consent view model and hands it each navigation's mode, parameter and source page on
 * arrival and departure, so the view model can read the popup's navigation parameter and react to
 * leaving.
 */
using DaltaNia.ViewModels;

using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace DaltaNia.Controls.Cmp
{
  internal sealed partial class CmpPage : Page
  {
    public CmpPage()
    {
      InitializeComponent();

      this.Vm = new CmpViewModel();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      base.OnNavigatedTo(e);

      Vm?.OnNavigatedTo(e.NavigationMode, e.Parameter, e.SourcePageType);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
      base.OnNavigatedFrom(e);

      Vm?.OnNavigatedFrom(e.NavigationMode, e.Parameter, e.SourcePageType);
    }

    protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
      base.OnNavigatingFrom(e);

      // Only a back navigation runs the view model's clean-up; other departures leave it as is.
      if (e.NavigationMode == NavigationMode.Back)
      {
        this.Vm?.OnCleanUp();
      }
    }
    public CmpViewModel Vm { get; set; }
  }
}
