using System;
using System.IO;
using Windows.Storage;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// Caches ad images and hands them back as bitmaps of the stored file, named by its
    /// ms-appdata:///local/ URI, since image sources take no file path.
    /// </summary>
    class ImageCache : CacheBase<BitmapImage>
    {
        public static ImageCache Instance { get; } = new ImageCache();

        protected override BitmapImage FromFile(StorageFile file) => new BitmapImage(new Uri("ms-appdata:///local/"
            + Path.GetRelativePath(ApplicationData.Current.LocalFolder.Path, file.Path).Replace('\\', '/')));
    }
}
