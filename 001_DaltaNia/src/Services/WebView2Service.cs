namespace DaltaNia.Services
{
    static class WebView2Service
    {
        private static string _fixedRuntimeFolderName;

        /// <summary>
        /// Setting the name points WebView2 at that bundled runtime, so it must be set before the
        /// first WebView2 is created.
        /// </summary>
        public static string FixedRuntimeFolderName
        {
            get => _fixedRuntimeFolderName;
            set
            {
                _fixedRuntimeFolderName = value;
                ApplicationManager2.SetupWebView2FixedRuntime(value);
            }
        }
    }
}
