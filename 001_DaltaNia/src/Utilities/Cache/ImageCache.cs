using System;
using Windows.Storage;
using Windows.UI.Xaml.Media.Imaging;

namespace DaltaNia.Utilities.Cache
{
    /// <summary>
    /// Caches ad images and hands them back as bitmaps of the stored file.
    /// </summary>
    class ImageCache : CacheBase<BitmapImage>
    {
        public static ImageCache Instance { get; } = new ImageCache();

        protected override BitmapImage FromFile(StorageFile file) => new BitmapImage(new Uri(file.Path));
    }
}
