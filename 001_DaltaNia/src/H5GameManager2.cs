/*
 * Opens a web game in an H5Loader popup through SafeInvoke, only after ApplicationManager2 holds a
 * token, and raises NavigationCompletedEvent with value 1 when the loader's navigation-completed
 * callback runs.
 */
namespace DaltaNia;

internal sealed class H5GameManager2
{
#region NavigationCompletedEvent
    public static event System.EventHandler<int> NavigationCompletedEvent;
#endregion

    public static void Start(string uri)
    {
        if (ApplicationManager2.SetupCompletedSuccessfully == false)
        {
            return;
        }

        Utilities.DispatcherHelper.SafeInvoke(() =>
        {
            var popup = new DaltaNia.Controls.Game.H5Loader();
            popup.SetNavigationCompletedCallback(() => { NavigationCompletedEvent?.Invoke(null, 1); });
            popup.Show(uri);
        });
    }
}
