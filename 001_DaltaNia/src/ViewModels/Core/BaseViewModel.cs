/*
 * Base view model for pages that derives from NotifyBase and implements INavigationAware. It
 * forces a full garbage collection when a page is navigated to and when it is navigated from. The
 * load, unload and cleanup hooks are empty virtual methods for subclasses to fill in.
 */
using DaltaNia.Models.Core;
using Windows.UI.Xaml.Navigation;

namespace DaltaNia.ViewModels.Core
{
    internal class BaseViewModel : NotifyBase, INavigationAware
    {
        /// <summary>
        /// VieModel初期化.
        /// </summary>
        /// <param name="e">遷移パラメータ.</param>
        /// <param name="param">遷移時パラメータ.</param>
        /// <param name="sourcePageType">遷移先ページの型.</param>
        public virtual void OnNavigatedTo(NavigationMode e, object param, System.Type sourcePageType)
        {
            // This runs a blocking collection of all generations on each arrival. An override that
            // does not call base skips it.
            System.GC.Collect();
        }

        /// <summary>
        /// VieModel後始末.
        /// </summary>
        /// <param name="e">遷移パラメータ.</param>
        /// <param name="param">遷移時パラメータ.</param>
        /// <param name="sourcePageType">遷移元ページの型.</param>
        public virtual void OnNavigatedFrom(NavigationMode e, object param, System.Type sourcePageType)
        {
            // The same forced collection runs on each departure.
            System.GC.Collect();
        }

        /// <summary>
        /// Page読込時イベントハンドラ.
        /// </summary>
        public virtual void OnLoaded()
        {
        }

        /// <summary>
        /// Page離脱時イベントハンドラ.
        /// </summary>
        public virtual void OnUnloaded()
        {
        }

        /// <summary>
        /// クリーンアップ時.
        /// </summary>
        public virtual void OnCleanUp()
        {
        }
    }
}
