using System.Runtime.ExceptionServices;
using Windows.UI.Xaml;

namespace DaltaNia.Tests;

/// <summary>
/// Runs a test body on the UI thread of the Windows host stand-in, as the calling app calls the
/// library from its UI thread.
/// </summary>
internal static class UiThread
{
    public static void Run(Func<Task> body)
    {
        ExceptionDispatchInfo failure = null;
        Application.Start(async _ =>
        {
            try { await body(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { Application.Current.Exit(); }
        });
        failure?.Throw();
    }
}
