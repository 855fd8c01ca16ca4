/*
 * Starts an H5 game: it marks the shared browser helper as remote and then starts it at the given
 * URI.
 */
using DaltaNia.Util;
using System;

namespace DaltaNia
{
    /// <summary>
    /// H5GameManager sınıfı, WebView üzerinden yayınlanan H5 oyun yönetimini gerçekleştirir. 
    /// </summary>
    public sealed class H5GameManager
    {
        public static event EventHandler<int> NavigationCompletedEvent
        {
            add => H5GameManager2.NavigationCompletedEvent += value;
            remove => H5GameManager2.NavigationCompletedEvent -= value;
        }

        public static void Start(string uri)
        {
            UWPApplicationHelper.Browser.IsRemote = true;
            UWPApplicationHelper.Browser.Start(uri);
        }
    }
}
