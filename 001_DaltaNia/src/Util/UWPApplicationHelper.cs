namespace DaltaNia.Util
{
    /// <summary>
    /// The browser that H5 games run in.
    /// </summary>
    static class UWPApplicationHelper
    {
        public static H5Browser Browser { get; } = new H5Browser();
    }

    class H5Browser
    {
        /// <summary>
        /// True when the game is a remote page rather than one packaged with the app.
        /// </summary>
        public bool IsRemote { get; set; }

        public void Start(string uri)
        {
            H5GameManager2.Start(uri);
        }
    }
}
