/*
 * Downloads a URI once into a folder of the app's local storage and hands back the stored copy
 * afterwards. Each URI is kept under a name made from its hash, so ClearAsync can spare the URIs
 * it is told to keep and delete the other files older than the given duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;

namespace DaltaNia.Utilities.Cache
{
    abstract class CacheBase<T> where T : class
    {
        private static readonly HttpClient Client = new HttpClient();

        public TimeSpan CacheDuration { get; set; } = TimeSpan.FromDays(7);

        protected abstract T FromFile(StorageFile file);

        /// <summary>
        /// Gives null when the download fails, or throws when throwOnError is set.
        /// </summary>
        public async Task<T> GetFromCacheAsync(Uri uri, string folder, bool throwOnError = false)
        {
            try
            {
                var path = GetFilePath(uri, folder);
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var bytes = uri.IsFile
                        ? await File.ReadAllBytesAsync(uri.LocalPath)
                        : await Client.GetByteArrayAsync(uri);
                    await File.WriteAllBytesAsync(path, bytes);
                }

                // The awaits resume on the caller's thread, where FromFile may build a XAML object.
                return FromFile(await StorageFile.GetFileFromPathAsync(path));
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
                return null;
            }
        }

        public Task ClearAsync(TimeSpan duration, string folder, List<string> exceptUrls)
        {
            var directory = Path.Combine(RootPath, folder ?? string.Empty);
            if (Directory.Exists(directory))
            {
                var kept = (exceptUrls ?? new List<string>()).Select(url => FileName(new Uri(url))).ToHashSet();
                foreach (var file in Directory.GetFiles(directory))
                {
                    if (!kept.Contains(Path.GetFileName(file)) && File.GetLastWriteTimeUtc(file) < DateTime.UtcNow - duration)
                    {
                        File.Delete(file);
                    }
                }
            }
            return Task.CompletedTask;
        }

        private string RootPath => Path.Combine(ApplicationData.Current.LocalFolder.Path, GetType().Name);

        private string GetFilePath(Uri uri, string folder) => Path.Combine(RootPath, folder ?? string.Empty, FileName(uri));

        private static string FileName(Uri uri)
        {
            return uri.AbsoluteUri.Md5() + Path.GetExtension(uri.AbsolutePath);
        }
    }
}
