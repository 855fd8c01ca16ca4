using Windows.Storage;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// Caches ad videos and hands them back as the stored file.
    /// </summary>
    class FileCache : CacheBase<StorageFile>
    {
        public static FileCache Instance { get; } = new FileCache();

        protected override StorageFile FromFile(StorageFile file) => file;
    }
}
