/*
 * Builds the two lists a company app hub shows: a catalogue of company apps, read as JSON from a
 * web address or from a copy kept in application settings, and the installed packages of the
 * current publisher. LoadData runs LoadCompanyApps and then LoadInstalledApps, and only after both
 * finish sets IsDataLoaded. Each catalogue entry is marked Installed or NotInstalled by matching
 * its Id against installed product IDs, ignoring case. Both loaders clear and refill the same
 * ObservableCollection instances made in the constructor, so bound views keep one object and see
 * each change.
 */
using CompanyHub.Helpers;
using CompanyHub.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using Windows.Phone.Management.Deployment;
using Windows.Phone.Storage.SharedAccess;
using Windows.Storage;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;

namespace CompanyHub.ViewModels
{
    public class MainViewModel : BindableBase
    {
        #region 属性
        /// <summary>
        /// Settings key under which the last catalogue JSON is stored and read back when the
        /// network or server is unavailable.
        /// </summary>
        const String keyName = "AppList";
        private ObservableCollection<AppInfo> _companyApps;
        private readonly ObservableCollection<InstalledApp> _installedApps;
        /// <summary>
        /// Both collections are created once here and only cleared and refilled afterwards, so
        /// bindings to CompanyApps and installedApps stay valid across reloads.
        /// </summary>
        public MainViewModel()
        {
            _companyApps = new ObservableCollection<AppInfo>();
            _installedApps = new ObservableCollection<InstalledApp>();
        }

        /// <summary>
        /// A sample ViewModel property; this property is used to display how
        /// to bind to a property in ViewModel. You can use it to display the 
        /// page properties in a UI control.
        /// </summary>
        public string LocalizedSampleProperty
        {
            get
            {
                return AppResources.SampleProperty;
            }
        }
        /// <summary>
        /// A property to track if data from a webservice has been loaded.
        /// </summary>
        public bool IsDataLoaded { get; private set; }


        #endregion

        #region 方法
#pragma warning disable 1998
        /// <summary>
        /// Load data from a method. 
        /// Change the method body to load data from a webservice or local database.
        /// You can use await to call a webservice to make the app more responsive.
        /// </summary>
        /// <returns>Task results</returns>
        public async Task LoadData()
        {
            // Runs in sequence, not in parallel; if either call throws, IsDataLoaded stays false.
            await LoadCompanyApps();
            await LoadInstalledApps();
            IsDataLoaded = true;
        }
#pragma warning restore 1998
        #endregion



        #region 应用列表

        ///// <summary>
        ///// 用于个页面显示的数据集合
        ///// </summary>
        public ObservableCollection<AppInfo> CompanyApps
        {
            get
            {
                return _companyApps;
            }
        }

        public class AppInfo : BindableBase
        {
            public String Id { get; set; }
            public String Url { get; set; }
            public String Name { get; set; }
            public String Detail { get; set; }

            private string _ImageUri;
            /// <summary>
            /// Either an address containing "http" or a path inside isolated storage; LoadedSource
            /// chooses how to open it from this text.
            /// </summary>
            public string ImagePath
            {
                get
                {
                    return _ImageUri;
                }
                set
                {
                    if (_ImageUri == value)
                        return;

                    _ImageUri = value;
                    NotifyPropertyChanged("ImagePath");
                    // LoadedSource is computed from ImagePath, so bound images must be told to
                    // re-read it whenever the path changes.
                    NotifyPropertyChanged("LoadedSource");
                }
            }

            /// <summary>
            /// Kept out of data-contract serialization because it is rebuilt from ImagePath on each
            /// read.
            /// </summary>
            [IgnoreDataMember]
            public ImageSource LoadedSource
            {
                get
                {
                    if(ImagePath.Contains("http"))
                    {
                        return new BitmapImage(new Uri(_ImageUri, UriKind.Absolute));
                    }
                    else
                    {
                        // The stream is read into the bitmap before the using blocks dispose it,
                        // so the image does not depend on the file staying open.
                        BitmapImage bitmapImage = new BitmapImage();
                        using (System.IO.IsolatedStorage.IsolatedStorageFile fileStorage = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            using (System.IO.IsolatedStorage.IsolatedStorageFileStream fileStorageStream = fileStorage.OpenFile(this._ImageUri, System.IO.FileMode.Open))
                            {
                                bitmapImage.SetSource(fileStorageStream);
                            }
                        }
                        return bitmapImage;
                    }
                }

            }
            public enum PackageInstallState
            {
                NotInstalled,
                Installing,
                Installed
            }
            PackageInstallState _installState;
            public PackageInstallState InstallState
            {
                get
                {
                    return _installState;
                }
                set
                {
                    // Equal values return early without notification; because the field defaults
                    // to NotInstalled, assigning NotInstalled to a fresh entry raises no event.
                    if (_installState == value)
                        return;

                    _installState = value;
                    NotifyPropertyChanged("InstallState");

                }
            }

            private uint _InstalltionProgressPercent;
            /// <summary>
            /// The setter stores any uint; no 0 to 100 bound is applied here.
            /// </summary>
            public uint InstalltionProgressPercent
            {
                get { return _InstalltionProgressPercent; }
                set
                {
                    if (value == _InstalltionProgressPercent)
                        return;

                    _InstalltionProgressPercent = value;
                    NotifyPropertyChanged("InstalltionProgressPercent");
                }
            }
        }
        /// <summary>
        /// 从服务器或者本地加载数据。
        /// </summary>
        /// <returns></returns>
        private async Task LoadCompanyApps()
        {
            //判断当前程序的安装状态。
            this._companyApps.Clear();
            var appListJson = string.Empty;
            //Verify whether an application has an Internet access.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    try
                    {
                        // The address comes from the COMPANYHUB_APPLIST_URL environment variable
                        // when it is set, otherwise from the built-in default.
                        appListJson = await WebRequestHelper.DownloadStringTask(webClient, new Uri(Environment.GetEnvironmentVariable("COMPANYHUB_APPLIST_URL") ?? @"http://203.0.113.10/app/wp8/AppList.json"));
                    }
                    catch (WebException)
                    {
                        // The server can't be reached: the kept catalogue is used, as offline.
                        if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue(keyName, out appListJson))
                        {
                            // With no server and no stored copy, the method ends with CompanyApps
                            // left empty.
                            return;
                        }
                    }
                }
                // After a download, or after a fallback to the stored copy, the JSON is written
                // back under keyName so the next offline start can use it.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains(keyName))
                {
                    IsolatedStorageSettings.ApplicationSettings.Add(keyName, string.Empty);
                }
                IsolatedStorageSettings.ApplicationSettings[keyName] = appListJson;
            }
            else if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue(keyName, out appListJson))
            {
                // Offline with nothing stored: the list stays empty, as in the failed-download
                // case.
                return;
            }
            // From here the JSON is handled the same way whether it was downloaded or read from
            // settings.
            List<AppInfo> appInfoList = JsonHelper.Deserialize<List<AppInfo>>(appListJson);
            IEnumerable<Windows.ApplicationModel.Package> pkgs = InstallationManager.FindPackagesForCurrentPublisher();
            // Product IDs are lowercased, and the catalogue Id at the check below is too, so "ABC"
            // in the catalogue matches an installed "abc".
            var installedPkgIDs = pkgs.Select(a => a.Id.ProductId.ToLower()).ToList();
            foreach (AppInfo info in appInfoList)
            {
                // The entry is added before its state is set; the InstallState setter notifies, so
                // bound items still update.
                this._companyApps.Add(info);
                if (installedPkgIDs.Contains(info.Id.ToLower()))
                {
                    info.InstallState = AppInfo.PackageInstallState.Installed;
                }
                else
                {
                    info.InstallState = AppInfo.PackageInstallState.NotInstalled;
                }
            }
        }
        #endregion 应用列表


        #region 已安装的应用

        /// <summary>
        /// Wraps one installed package; Id and Name are read from the package on each access rather
        /// than copied.
        /// </summary>
        public class InstalledApp
        {
            readonly Windows.ApplicationModel.Package currentApp;
            public InstalledApp(Windows.ApplicationModel.Package app)
            {
                this.currentApp = app;
            }

            public string Id { get { return this.currentApp.Id.ProductId; } }

            string _imagePath;
            /// <summary>
            /// 图标
            /// </summary>
            public string ImagePath
            {
                // Stays null until LoadAppICON has completed; LoadInstalledApps does not call it.
                get { return _imagePath; }
            }
            public string Name { get { return this.currentApp.Id.Name; } }
            /// <summary>
            /// 图标缩略存储位置
            /// </summary>
            static string ICON_FOLDER_NAME = "ROUTES_FOLDER";
            public async Task LoadAppICON()
            {
                // Copies the package thumbnail into local storage and keeps the returned path of
                // that copy.
                this._imagePath = await this.ProcessExternalFile(this.currentApp.GetThumbnailToken());
            }

            /// <summary>
            /// 启动当前程序。
            /// </summary>
            /// <param name="parameter"></param>
            public void Launch(string parameter = "")
            {
                // A failed launch is caught, written to the console and reported with a message
                // box, so it never reaches the caller.
                try
                {
                     this.currentApp.Launch(parameter);
                }
                catch (Exception e)
                {
                     Console.WriteLine(e.ToString());
                     System.Windows.MessageBox.Show("启动失败！");
                }
            }
            
            /// <summary>
            /// Copy a file to a specific location.
            /// 
            /// </summary>
            /// <param name="fileToken"></param>
            /// <returns>Destination file path</returns>
            public async Task<string> ProcessExternalFile(string fileToken)
            {
                //Create a folder to save the copied file.
                StorageFolder sFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(ICON_FOLDER_NAME, CreationCollisionOption.OpenIfExists);

                String newFileNameString = SharedStorageAccessManager.GetSharedFileName(fileToken);
                // GenerateUniqueName means a repeated copy of the same icon gets a new name rather
                // than replacing the earlier file.
                StorageFile copiedFile = await SharedStorageAccessManager.CopySharedFileAsync(sFolder, newFileNameString, NameCollisionOption.GenerateUniqueName, fileToken);
                return copiedFile.Path;
            }
        }


        ///  <summary>
        /// 用于已安装应用的显示
        /// </summary>
        public ObservableCollection<InstalledApp> installedApps { get { return _installedApps; } }


        /// <summary>
        /// 加载已安装应用的列表，以及安装包状态
        /// </summary>
        /// <returns></returns>
        public async Task LoadInstalledApps()
        {
            // Clearing first means a second call rebuilds the list instead of appending
            // duplicates.
            this.installedApps.Clear();
            IEnumerable<Windows.ApplicationModel.Package> pkgs = InstallationManager.FindPackagesForCurrentPublisher();
            foreach (Windows.ApplicationModel.Package installpkg in pkgs)
            {
                // skip the hub app itself
                if (installpkg.Id.Name.Equals("企业中心"))
                {
                    continue;
                }
                InstalledApp app = new InstalledApp(installpkg);

                this.installedApps.Add(app);

            }
        }
        #endregion 已安装的应用
    }
}
