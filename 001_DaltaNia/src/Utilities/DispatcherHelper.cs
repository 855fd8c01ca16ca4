/*
 * Runs an action on the UI thread: at once when the caller is already on it, otherwise queued on
 * the window's dispatcher.
 */
using System;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DaltaNia.Utilities
{
    static class DispatcherHelper
    {
        public static async void SafeInvoke(Action action)
        {
            var dispatcher = Window.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasThreadAccess)
            {
                action();
                return;
            }

            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action());
        }
    }
}
