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
    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }

    public interface IStorageItem { string Name { get; } string Path { get; } }

    public sealed class StorageFile : IStorageItem
    {
        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);
        internal StorageFile(string path) { Path = path; }
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
            => Task.FromResult(File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException(path)).AsAsyncOperation();
        public IAsyncAction DeleteAsync() { File.Delete(Path); return Task.CompletedTask.AsAsyncAction(); }
    }

    public sealed class StorageFolder : IStorageItem
    {
        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);
        internal StorageFolder(string path) { Directory.CreateDirectory(path); Path = path; }
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
            => StorageFile.GetFileFromPathAsync(IOPath.Combine(Path, name));
        public IAsyncOperation<StorageFile> CreateFileAsync(string name, CreationCollisionOption option = CreationCollisionOption.FailIfExists)
        {
            var path = IOPath.Combine(Path, name);
            if (!File.Exists(path) || option == CreationCollisionOption.ReplaceExisting) File.WriteAllBytes(path, Array.Empty<byte>());
            else if (option == CreationCollisionOption.FailIfExists) throw new IOException("File exists: " + path);
            return Task.FromResult(new StorageFile(path)).AsAsyncOperation();
        }
        public IAsyncOperation<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption option = CreationCollisionOption.FailIfExists)
            => Task.FromResult(new StorageFolder(IOPath.Combine(Path, name))).AsAsyncOperation();
        public IAsyncOperation<IStorageItem> TryGetItemAsync(string name)
        {
            var path = IOPath.Combine(Path, name);
            IStorageItem item = File.Exists(path) ? new StorageFile(path) : Directory.Exists(path) ? new StorageFolder(path) : null;
            return Task.FromResult(item).AsAsyncOperation();
        }
    }

    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file) => File.ReadAllTextAsync(file.Path).AsAsyncOperation();
        public static IAsyncAction WriteTextAsync(StorageFile file, string contents) => File.WriteAllTextAsync(file.Path, contents).AsAsyncAction();
        public static IAsyncAction WriteBytesAsync(StorageFile file, byte[] buffer) => File.WriteAllBytesAsync(file.Path, buffer).AsAsyncAction();
    }

    public sealed class ApplicationDataContainer
    {
        public IDictionary<string, object> Values { get; } = new ConcurrentDictionary<string, object>();
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
        public StorageFolder LocalFolder { get; } = new StorageFolder(IOPath.Combine(IOPath.GetTempPath(), "WindowsHostLocalFolder"));
    }
}

namespace Windows.ApplicationModel
{
    using Windows.Storage;
    using Windows.System;

    public sealed class PackageId { public ProcessorArchitecture Architecture { get; set; } = ProcessorArchitecture.X64; }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
        public StorageFolder InstalledLocation { get; set; } = new StorageFolder(AppContext.BaseDirectory);
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind { Launch = 0, ToastNotification = 1010 }
    public interface IActivatedEventArgs { ActivationKind Kind { get; } }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.Launch;
        public string Arguments { get; set; }
    }

    public sealed class ToastNotificationActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.ToastNotification;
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
            foreach (var path in Directory.EnumerateFiles(dir, file, SearchOption.AllDirectories))
                foreach (var data in XDocument.Load(path).Root.Elements("data"))
                    _strings.TryAdd((string)data.Attribute("name"), (string)data.Element("value"));
        }

        public static ResourceLoader GetForCurrentView(string name) => new ResourceLoader(name);
        public string GetString(string resource) => _strings.TryGetValue(resource, out var value) ? value : string.Empty;
    }
}
