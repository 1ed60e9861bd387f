/*
 * Shows the company's app catalogue with install or launch actions, plus a two-row panel of tiles
 * for the apps already installed. Navigation starts a load through App.ViewModel unless one is
 * already running, and the visibility of LoadingBar is the only flag marking that a load is in
 * progress. Picking a catalogue entry launches it, ignores it, or starts an install depending on
 * its InstallState. Install callbacks are sent back to the UI thread, where they update the
 * entry's state and progress and rebuild the installed tiles after a successful install.
 */
using Windows.Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using System.Windows.Controls;
using CompanyHub.ViewModels;

namespace CompanyHub
{
    public partial class MainPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();
            // Every binding on the page resolves against the shared App.ViewModel, so the
            // catalogue list and this code read the same objects.
            this.DataContext = App.ViewModel;
        }

        /// <summary>
        /// The loading bar's visibility is the loading flag, so reading this property tells callers
        /// whether ReloadData is still between its start and its end.
        /// </summary>
        public Boolean IsLoadingAnimationVisible
        {
            get
            {
                return LoadingBar.Visibility == System.Windows.Visibility.Visible;
            }
            set
            {
                if (value == true)
                {
                    this.LoadingBar.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.LoadingBar.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        protected override async void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // A load that is still running (the loading bar shows) is not started again.
            if (!App.ViewModel.IsDataLoaded && !IsLoadingAnimationVisible)
            {
                ReloadData();
            }
            // Clearing the selection lets the same entry be picked again after returning, because
            // SelectionChanged fires only when the selection actually changes.
            CompanyAppList.SelectedItem = null;
        }

        private async void CompanyAppLongListSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is MainViewModel.AppInfo)
            {
                // Resetting the selection here raises SelectionChanged again with no added items,
                // and the Count check above makes that second call do nothing.
                this.CompanyAppList.SelectedItem = null;
                MainViewModel.AppInfo app = e.AddedItems[0] as MainViewModel.AppInfo;
                // An entry that is already installing is ignored, so repeated taps cannot start a
                // second AddPackageAsync for it.
                if (app.InstallState.Equals(MainViewModel.AppInfo.PackageInstallState.Installing))
                {
                    return;                  
                }
                else if (app.InstallState.Equals(MainViewModel.AppInfo.PackageInstallState.Installed))
                {
                    try
                    {
                        IEnumerable<Windows.ApplicationModel.Package> packages = Windows.Phone.Management.Deployment.InstallationManager.FindPackagesForCurrentPublisher();
                        // Matches the package name to the catalogue Name case-insensitively;
                        // Single throws on zero or several matches, and the catch below then
                        // says that the launch failed.
                        var package = packages.Single(a => a.Id.Name.ToLower().Equals(app.Name.ToLower()));
                        package.Launch("");
                    }
                    catch (Exception)
                    {
                        System.Windows.MessageBox.Show("启动失败！");
                    }
                    return;
                }
                else
                {
                    // Any state other than Installing or Installed leads to an install, which is
                    // attempted only while a network is reported available.
                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        System.Windows.MessageBox.Show("请连接网络");
                        return;
                    }
                    // The await finishes once the handlers are attached, not when the install
                    // ends; later changes arrive through the Progress and Completed callbacks.
                    await InstallApp(app);
                }
                return;
            }
        }

        private void installedApp_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The sender is one of the tile Grids built in InitInstalledAppPanel, whose
            // DataContext holds the InstalledApp it stands for.
            if ((sender as Panel).DataContext is MainViewModel.InstalledApp)
            {
                ((sender as Panel).DataContext as MainViewModel.InstalledApp).Launch("");
            }
        }


        private async void ReloadData()
        {
            // The bar is shown before the first await, so an OnNavigatedTo call made during the
            // load sees it and does not start a second load.
            IsLoadingAnimationVisible = true;
            await App.ViewModel.LoadData();
            // Tiles are built only after LoadData returns, because they are matched against
            // CompanyApps and installedApps from that load.
            InitInstalledAppPanel();
            IsLoadingAnimationVisible = false;
        }

        public void InitInstalledAppPanel()
        {
            // Both rows are emptied first, so calling this again after an install rebuilds the
            // panel instead of adding duplicate tiles.
            InstalledAppLineOne.Children.Clear();
            InstalledAppLineTwo.Children.Clear();
            foreach (MainViewModel.InstalledApp item in App.ViewModel.installedApps)
            {
                Grid oneApp = new Grid();
                oneApp.Width = 200;
                oneApp.Height = 200;
                oneApp.DataContext = item;
                oneApp.Margin = new System.Windows.Thickness(0, 0, 10, 10);
                oneApp.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0x00, 0x7D, 0xBF));
                oneApp.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(installedApp_Tap);

                TextBlock appName = new TextBlock();
                appName.Text = item.Name;
                appName.Margin = new System.Windows.Thickness(20, 0, 0, 15);
                appName.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                appName.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Bottom);
                // A tile is built only for an installed app that matches a catalogue entry's Id
                // case-insensitively; an app missing from CompanyApps gets no tile.
                MainViewModel.AppInfo appFromAvaliableList = App.ViewModel.CompanyApps.SingleOrDefault(a => a.Id.ToLower().Equals(item.Id.ToLower()));
                // SingleOrDefault also throws if two catalogue entries share the same Id apart
                // from letter case.
                if (appFromAvaliableList == null)
                {
                    continue;
                }
                Image applogo = new Image()
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Source = appFromAvaliableList.LoadedSource
                };
                oneApp.Children.Add(applogo);
                oneApp.Children.Add(appName);

                // Each tile goes to the shorter row, and ties go to row one. For example, with
                // counts 0/0 a tile goes to row one, with 1/0 to row two, and with 1/1 to row one,
                // so the rows alternate.
                if (InstalledAppLineOne.Children.Count <= InstalledAppLineTwo.Children.Count)
                {
                    InstalledAppLineOne.Children.Add(oneApp);
                }
                else
                {
                    InstalledAppLineTwo.Children.Add(oneApp);
                }
            }
        }

        public async Task InstallApp(MainViewModel.AppInfo app)
        {
            // The catalogue Name is passed as the package title and Url as the package source; new
            // Uri throws if Url is not a valid absolute URI.
            var resultInfo = Windows.Phone.Management.Deployment.InstallationManager.AddPackageAsync(app.Name, new Uri(app.Url));
            resultInfo.Progress =
            new AsyncOperationProgressHandler<
                Windows.Phone.Management.Deployment.PackageInstallResult, uint>(
                (info, progressInfo) => Dispatcher.BeginInvoke(
                    async () =>
                    {
                        switch (info.Status)
                        {
                            // Canceled and Error reset the entry and return before the progress
                            // value is written, so only Started and other states update
                            // InstalltionProgressPercent.
                            case AsyncStatus.Canceled:
                                app.InstallState = MainViewModel.AppInfo.PackageInstallState.NotInstalled;
                                return;
                            case AsyncStatus.Error:
                                System.Windows.MessageBox.Show("安装失败！");
                                app.InstallState = MainViewModel.AppInfo.PackageInstallState.NotInstalled;
                                return;
                            case AsyncStatus.Started:
                                app.InstallState = MainViewModel.AppInfo.PackageInstallState.Installing;
                                break;
                            default:
                                break;
                        }
                        app.InstalltionProgressPercent = progressInfo;
                    }));

            resultInfo.Completed =
            new AsyncOperationWithProgressCompletedHandler<
                Windows.Phone.Management.Deployment.PackageInstallResult, uint>(
                (info, status) => Dispatcher.BeginInvoke(
                    async() =>
                    {
                        // Only a completed operation whose package reports Installed changes the
                        // state and refreshes the installed tiles; any other outcome sets the state
                        // back to NotInstalled.
                        if (status == AsyncStatus.Completed)
                        {
                            if (info.GetResults().InstallState == Windows.Management.Deployment.PackageInstallState.Installed)
                            {
                                app.InstallState = MainViewModel.AppInfo.PackageInstallState.Installed;
                                // The installed list is reloaded before the tiles are rebuilt, so
                                // the new app gets its own tile.
                                await App.ViewModel.LoadInstalledApps();
                                InitInstalledAppPanel();
                            }
                        }
                        // This catches both a status other than Completed and a completed install
                        // whose package is not Installed, and sets either case back to
                        // NotInstalled.
                        if (app.InstallState != MainViewModel.AppInfo.PackageInstallState.Installed)
                        {
                            app.InstallState = MainViewModel.AppInfo.PackageInstallState.NotInstalled;
                        }
                    }));
        }
    }
}
