/*
 * Looks up strings in the DaltaNia/Resources resource map through one loader created on first use.
 */
using Windows.ApplicationModel.Resources;

namespace DaltaNia.Utilities
{
    /// <summary>
    /// 为WinRTAdAdapter获取资源文件内容
    /// </summary>
    internal static class ResourceLoaderHelper
    {
        private static ResourceLoader _loader;
        /// <summary>
        /// The loader is fetched for the view current at the first call and reused for all later
        /// lookups.
        /// </summary>
        private static ResourceLoader CurrentResourceLoader => _loader ?? (_loader = ResourceLoader.GetForCurrentView("DaltaNia/Resources"));
        /// <summary>
        /// 获取当前ResourceLoader所在的字段
        /// </summary>
        public static string GetString(string key)
        {
            return CurrentResourceLoader.GetString(key);
        }
    }
}
