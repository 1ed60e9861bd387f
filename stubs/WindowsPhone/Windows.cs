// Stand-in for the phone's packages, installer and storage: the phone's state is the folder phone/ under
// the program's folder (installed .xap files, LocalFolder, application settings); deleting it resets the phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Phone.Storage.SharedAccess;
using Windows.Storage;

namespace WindowsPhone
{
    static class Phone
    {
        internal static string Folder => Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "phone")).FullName;
    }
}

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        public string Name { get; internal set; }
        public string ProductId { get; internal set; }
    }

    /// <summary>An app on the phone, read from its WMAppManifest.xml.</summary>
    public sealed class Package
    {
        readonly string xap;
        readonly string iconPath;

        internal Package(XDocument manifest, string xap)
        {
            XElement app = manifest.Root.Element("App");
            Id = new PackageId { Name = (string)app.Attribute("Title"), ProductId = (string)app.Attribute("ProductID") };
            iconPath = (string)app.Element("IconPath");
            this.xap = xap;
        }

        public PackageId Id { get; }

        public void Launch(string parameters)
        {
            // Only prints the app's title; on the phone, Launch starts the app with the given
            // parameters, which this stub ignores.
            Console.WriteLine("launched " + Id.Name);
        }

        /// <summary>Shares the icon that IconPath names in the .xap and returns its token.</summary>
        public string GetThumbnailToken()
        {
            using (ZipArchive zip = ZipFile.OpenRead(xap))
            using (MemoryStream icon = new MemoryStream())
            {
                zip.GetEntry(iconPath).Open().CopyTo(icon);
                return SharedStorageAccessManager.AddFile(Path.GetFileName(iconPath), icon.ToArray());
            }
        }
    }
}

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        AsyncStatus Status { get; }
        TResult GetResults();
    }
}

namespace Windows.Management.Deployment
{
    public enum PackageInstallState { NotInstalled, Installed }
}

namespace Windows.Phone.Management.Deployment
{
    using Windows.ApplicationModel;

    public sealed class PackageInstallResult
    {
        public PackageInstallState InstallState { get; internal set; }
    }

    public static class InstallationManager
    {
        /// <summary>The app itself (WMAppManifest.xml beside it) and each .xap installed on the phone.</summary>
        public static IEnumerable<Package> FindPackagesForCurrentPublisher()
        {
            // Lists the app and every .xap in the phone folder whatever its publisher, whereas the
            // phone lists only packages from the caller's publisher.
            List<Package> packages = new List<Package> { new Package(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml")), null) };
            foreach (string xap in Directory.GetFiles(WindowsPhone.Phone.Folder, "*.xap"))
            {
                using (ZipArchive zip = ZipFile.OpenRead(xap))
                {
                    packages.Add(new Package(XDocument.Load(zip.GetEntry("WMAppManifest.xml").Open()), xap));
                }
            }
            return packages;
        }

        public static IAsyncOperationWithProgress<PackageInstallResult, uint> AddPackageAsync(string title, Uri sourceLocation)
        {
            // The title is ignored, and the .xap is only downloaded into the phone folder; nothing
            // is checked or unpacked as the phone's installer does.
            return new InstallOperation(sourceLocation);
        }

        /// <summary>Begins when its Completed handler is set and runs to its end there.</summary>
        sealed class InstallOperation : IAsyncOperationWithProgress<PackageInstallResult, uint>
        {
            readonly Uri source;
            AsyncOperationWithProgressCompletedHandler<PackageInstallResult, uint> completed;

            public InstallOperation(Uri source)
            {
                this.source = source;
            }

            public AsyncOperationProgressHandler<PackageInstallResult, uint> Progress { get; set; }
            public AsyncStatus Status { get; private set; }

            public AsyncOperationWithProgressCompletedHandler<PackageInstallResult, uint> Completed
            {
                get { return completed; }
                set
                {
                    completed = value;
                    Run();
                }
            }

            public PackageInstallResult GetResults()
            {
                return new PackageInstallResult { InstallState = Status == AsyncStatus.Completed ? PackageInstallState.Installed : PackageInstallState.NotInstalled };
            }

            void Run()
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    using (HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Get, source), HttpCompletionOption.ResponseHeadersRead).EnsureSuccessStatusCode())
                    using (Stream download = response.Content.ReadAsStream())
                    {
                        MemoryStream xap = new MemoryStream();
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = download.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            xap.Write(buffer, 0, read);
                            Status = AsyncStatus.Started;
                            Progress?.Invoke(this, (uint)(xap.Length * 100 / response.Content.Headers.ContentLength.Value));
                        }
                        File.WriteAllBytes(Path.Combine(WindowsPhone.Phone.Folder, Path.GetFileName(source.LocalPath)), xap.ToArray());
                    }
                }
                catch (HttpRequestException)
                {
                    Status = AsyncStatus.Error;
                    Progress?.Invoke(this, 0);
                    completed?.Invoke(this, AsyncStatus.Error);
                    return;
                }
                Status = AsyncStatus.Completed;
                completed?.Invoke(this, AsyncStatus.Completed);
            }
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption { OpenIfExists }

    public enum NameCollisionOption { GenerateUniqueName }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder => new StorageFolder(Directory.CreateDirectory(Path.Combine(WindowsPhone.Phone.Folder, "LocalFolder")).FullName);
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>OpenIfExists: an existing folder is kept.</summary>
        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            // Finishes before returning and gives an already completed Task; the real method
            // returns an IAsyncOperation.
            return Task.FromResult(new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(Path, desiredName)).FullName));
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Windows.Phone.Storage.SharedAccess
{
    /// <summary>Files that packages share, by token.</summary>
    public static class SharedStorageAccessManager
    {
        static readonly Dictionary<string, (string Name, byte[] Data)> files = new Dictionary<string, (string Name, byte[] Data)>();

        internal static string AddFile(string name, byte[] data)
        {
            string token = Guid.NewGuid().ToString();
            files[token] = (name, data);
            return token;
        }

        public static string GetSharedFileName(string fileId)
        {
            return files[fileId].Name;
        }

        /// <summary>GenerateUniqueName: a name that is taken becomes "name (2).ext", "name (3).ext" and so on.</summary>
        public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option, string existingFileId)
        {
            // This also returns a completed Task rather than an IAsyncOperation, and the option
            // argument is never read.
            string path = Path.Combine(destinationFolder.Path, desiredNewName);
            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(destinationFolder.Path, Path.GetFileNameWithoutExtension(desiredNewName) + " (" + i + ")" + Path.GetExtension(desiredNewName));
            }
            File.WriteAllBytes(path, files[existingFileId].Data);
            return Task.FromResult(new StorageFile(path));
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>The app's settings, written to the phone's folder on each change and read back on first use; it keeps strings.</summary>
    public sealed class IsolatedStorageSettings
    {
        static IsolatedStorageSettings applicationSettings;
        readonly string file = Path.Combine(WindowsPhone.Phone.Folder, "ApplicationSettings.json");
        readonly Dictionary<string, string> values;

        IsolatedStorageSettings()
        {
            values = File.Exists(file) ? Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        public static IsolatedStorageSettings ApplicationSettings => applicationSettings ?? (applicationSettings = new IsolatedStorageSettings());

        public object this[string key]
        {
            get { return values[key]; }
            set
            {
                // Only strings are kept, so storing any other type throws InvalidCastException,
                // and every change is written to disk at once; the phone's settings keep any
                // serializable value and write it on Save or at exit.
                values[key] = (string)value;
                Save();
            }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            values.Add(key, (string)value);
            Save();
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            bool found = values.TryGetValue(key, out string text);
            value = found ? (T)(object)text : default(T);
            return found;
        }

        void Save()
        {
            File.WriteAllText(file, Text.Json.JsonSerializer.Serialize(values));
        }
    }
}
