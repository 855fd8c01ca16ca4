/*
 * Runs an action on the UI thread: at once when the caller is already on it, otherwise queued on
 * the dispatcher of the app's main view, which any thread can reach.
 */
using System;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace DaltaNia.Utilities
{
    static class DispatcherHelper
    {
        public static async void SafeInvoke(Action action)
        {
            var dispatcher = CoreApplication.MainView?.CoreWindow?.Dispatcher;
            if (dispatcher == null || dispatcher.HasThreadAccess)
            {
                action();
                return;
            }

            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action());
        }
    }
}
