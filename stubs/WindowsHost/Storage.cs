// Stand-in of the Windows host for building and testing off Windows: package, app data, files
// (a real temp directory), resources (read from the shipped .resw) and activation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using IOPath = System.IO.Path;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; }
        internal StorageFile(string path) { Path = path; }
        /// <summary>
        /// A missing file throws FileNotFoundException from this call itself in this stub, before
        /// anything is awaited, where Windows reports it through the returned operation.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
            => Task.FromResult(File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException(path)).AsAsyncOperation();
    }

    public sealed class StorageFolder
    {
        public string Path { get; }
        internal StorageFolder(string path) { Directory.CreateDirectory(path); Path = path; }
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
            => StorageFile.GetFileFromPathAsync(IOPath.Combine(Path, name));
    }

    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file) => File.ReadAllTextAsync(file.Path).AsAsyncOperation();
    }

    public sealed class ApplicationDataContainer
    {
        public IDictionary<string, object> Values { get; } = new ConcurrentDictionary<string, object>();
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();
        /// <summary>
        /// Values live only in memory in this stub and are gone when the process ends, unlike
        /// Windows, which keeps local settings between runs.
        /// </summary>
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
        public StorageFolder LocalFolder { get; } = new StorageFolder(IOPath.Combine(IOPath.GetTempPath(), "WindowsHostLocalFolder"));
    }
}

namespace Windows.ApplicationModel
{
    using Windows.Storage;
    using Windows.System;

    /// <summary>
    /// Always X64 in this stub, whatever the process runs on.
    /// </summary>
    public sealed class PackageId { public ProcessorArchitecture Architecture { get; } = ProcessorArchitecture.X64; }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
        public StorageFolder InstalledLocation { get; } = new StorageFolder(AppContext.BaseDirectory);
    }
}

namespace Windows.ApplicationModel.Activation
{
    public interface IActivatedEventArgs { }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        public string Arguments { get; }
    }

    public sealed class ToastNotificationActivatedEventArgs : IActivatedEventArgs
    {
        public string Argument { get; set; }
    }
}

namespace Windows.ApplicationModel.Resources
{
    /// <summary>Reads Strings/**/&lt;map name's last part&gt;.resw under the app's base directory.</summary>
    public sealed class ResourceLoader
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        private ResourceLoader(string name)
        {
            var dir = IOPath.Combine(AppContext.BaseDirectory, "Strings");
            var file = name.Split('/').Last() + ".resw";
            if (!Directory.Exists(dir)) return;
            // Every matching .resw in any subfolder is read, and TryAdd keeps the first value
            // found for a name. The stub therefore chooses by file order, not by the current
            // language as Windows does.
            foreach (var path in Directory.EnumerateFiles(dir, file, SearchOption.AllDirectories))
                foreach (var data in XDocument.Load(path).Root.Elements("data"))
                    _strings.TryAdd((string)data.Attribute("name"), (string)data.Element("value"));
        }

        public static ResourceLoader GetForCurrentView(string name) => new ResourceLoader(name);
        public string GetString(string resource) => _strings.TryGetValue(resource, out var value) ? value : string.Empty;
    }
}
