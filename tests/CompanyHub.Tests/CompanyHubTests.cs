/*
 * Runs the hub app in-process against the stubbed phone and a local Python web server, checking
 * catalogue loading, tile layout, installing, launching and icon handling. Most tests begin with
 * Start, which wipes the phone folder, copies the chosen .xap files in and opens the main page;
 * Open reopens the page on the phone as it stands. Because the view model is a lazily created
 * static, Open clears it by reflection before each start. Console output is captured on each Open,
 * since the stubbed MessageBox and Package.Launch write there. Offline cases run the PhoneShell
 * program in a separate process that has no network.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CompanyHub;
using CompanyHub.ViewModels;
using Microsoft.Phone.Controls;
using Windows.Phone.Management.Deployment;
using Xunit;

public class CompanyHubTests
{
    /// <summary>
    /// The folder the local web server serves; tests also copy .xap files onto the phone from its
    /// app/wp8 folder.
    /// </summary>
    static readonly string Server = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/server");
    static readonly string Phone = Path.Combine(AppContext.BaseDirectory, "phone");
    static StringWriter output;

    static CompanyHubTests()
    {
        // python's http.server logs each request to stderr, and redirecting stderr keeps that log
        // out of the test output.
        Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server 8080 --bind 127.0.0.1 --directory " + Server) { RedirectStandardError = true });
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
        Environment.SetEnvironmentVariable("COMPANYHUB_APPLIST_URL", "http://127.0.0.1:8080/app/wp8/AppList.json");
        // Waits up to ten seconds for the server to accept a TCP connection.
        SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", 8080).Dispose(); return true; } catch (SocketException) { return false; } }, 10000);
    }

    /// <summary>Resets the phone, installs the named .xap files and starts the app as the shell does.</summary>
    static MainPage Start(params string[] installed)
    {
        if (Directory.Exists(Phone))
        {
            Directory.Delete(Phone, true);
        }
        Directory.CreateDirectory(Phone);
        foreach (string xap in installed)
        {
            File.Copy(Path.Combine(Server, "app/wp8", xap + ".xap"), Path.Combine(Phone, xap + ".xap"));
        }
        return Loaded(Open());
    }

    /// <summary>Starts the app on the phone as it stands, as the shell does.</summary>
    static MainPage Open()
    {
        // App.ViewModel creates its model only while this field is null, so clearing it makes the
        // page load from scratch, as a new process would.
        typeof(App).GetField("viewModel", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Console.SetOut(output = new StringWriter());
        // Sets Application.Current and a new RootFrame; the stubbed Navigate finds the page class
        // in the assembly of Application.Current.
        new App();
        App.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        return (MainPage)App.RootFrame.Content;
    }

    static MainPage Loaded(MainPage page)
    {
        Assert.True(SpinWait.SpinUntil(() => !page.IsLoadingAnimationVisible, 10000));
        return page;
    }

    static MainViewModel.AppInfo Entry(string name) => App.ViewModel.CompanyApps.Single(a => a.Name == name);

    /// <summary>
    /// Setting SelectedItem raises SelectionChanged in the stub, as a finger tap on that entry
    /// would.
    /// </summary>
    static void Tap(MainPage page, string name) => ((LongListSelector)page.FindName("CompanyAppList")).SelectedItem = Entry(name);

    /// <summary>
    /// Each tile is a panel whose second child is the TextBlock holding the app's name.
    /// </summary>
    static string[] Tiles(MainPage page, string row) => ((Panel)page.FindName(row)).Children.Select(tile => ((TextBlock)((Panel)tile).Children[1]).Text).ToArray();

    static string Shell(string input)
    {
        // unshare -n runs the shell in its own network namespace with no outside network, so the
        // app inside starts offline while sharing this folder's phone state.
        Process shell = Process.Start(new ProcessStartInfo("unshare", "-n dotnet PhoneShell.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true });
        shell.StandardInput.Write(input);
        shell.StandardInput.Close();
        string text = shell.StandardOutput.ReadToEnd();
        shell.WaitForExit();
        Assert.Equal(0, shell.ExitCode);
        return text;
    }

    [Fact]
    public void StartLoadsTheCatalogueAndTilesTheInstalledApps()
    {
        MainPage page = Start("contacts");
        Assert.Equal(new[] { "通讯录", "日程", "报销", "考勤" }, ((LongListSelector)page.FindName("CompanyAppList")).ItemsSource.Cast<MainViewModel.AppInfo>().Select(a => a.Name));
        Assert.Equal(MainViewModel.AppInfo.PackageInstallState.Installed, Entry("通讯录").InstallState);
        Assert.Equal(MainViewModel.AppInfo.PackageInstallState.NotInstalled, Entry("日程").InstallState);
        Assert.Equal(new[] { "通讯录" }, Tiles(page, "InstalledAppLineOne"));
        Assert.Empty(Tiles(page, "InstalledAppLineTwo"));
        // Start must leave the catalogue text in the AppList setting, which the offline test
        // relies on.
        Assert.Contains("考勤", (string)IsolatedStorageSettings.ApplicationSettings["AppList"]);
    }

    [Fact]
    public void ReturningToThePageWhileItLoadsLoadsOnce()
    {
        Start();
        MainPage page = Open();
        // Calls OnNavigatedTo a second time while the first load is still running; the sleep after
        // loading gives any second load time to add entries, and a count of 4 shows that none were
        // added.
        typeof(MainPage).GetMethod("OnNavigatedTo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null });
        Loaded(page);
        Thread.Sleep(500);
        Assert.Equal(4, App.ViewModel.CompanyApps.Count);
    }

    [Fact]
    public void TilesAlternateBetweenTheTwoRows()
    {
        MainPage page = Start("contacts", "calendar", "expenses");
        Assert.Equal(2, Tiles(page, "InstalledAppLineOne").Length);
        Assert.Single(Tiles(page, "InstalledAppLineTwo"));
    }

    [Fact]
    public void OfflineStartListsTheKeptCatalogueAndInstallsNothing()
    {
        Start();
        // The shell runs offline, with the catalogue kept by Start; the fourth number must label
        // the fourth entry, and tapping it must ask for a network connection.
        string kept = Shell("tap 4\n");
        Assert.Contains("[4] 考勤", kept);
        Assert.Contains("请连接网络", kept);
        string url = Environment.GetEnvironmentVariable("COMPANYHUB_APPLIST_URL");
        // Nothing listens on port 1, so the in-process fetch also fails, and the page must still
        // list the four kept entries.
        Environment.SetEnvironmentVariable("COMPANYHUB_APPLIST_URL", "http://127.0.0.1:1/app/wp8/AppList.json");
        try
        {
            Assert.Equal(4, ((LongListSelector)Loaded(Open()).FindName("CompanyAppList")).ItemsSource.Cast<object>().Count());
        }
        finally
        {
            Environment.SetEnvironmentVariable("COMPANYHUB_APPLIST_URL", url);
        }
        File.Delete(Path.Combine(Phone, "ApplicationSettings.json"));
        File.Copy(Path.Combine(Server, "app/wp8/contacts.xap"), Path.Combine(Phone, "contacts.xap"));
        // With neither a kept catalogue nor a network, the offline shell must not show that
        // catalogue entry.
        Assert.DoesNotContain("考勤", Shell(""));
    }

    [Fact]
    public void TapOnANotInstalledEntryInstallsItAndShowsItsTile()
    {
        MainPage page = Start();
        Tap(page, "日程");
        Assert.Equal(MainViewModel.AppInfo.PackageInstallState.Installed, Entry("日程").InstallState);
        // After a successful install, the entry must report full progress and get a tile, and its
        // downloaded .xap must be listed by the stubbed InstallationManager.
        Assert.Equal(100u, Entry("日程").InstalltionProgressPercent);
        Assert.Equal(new[] { "日程" }, Tiles(page, "InstalledAppLineOne"));
        Assert.Contains(InstallationManager.FindPackagesForCurrentPublisher(), p => p.Id.Name == "日程");
    }

    [Fact]
    public void AFailedInstallSaysSoAndLeavesTheEntryNotInstalled()
    {
        MainPage page = Start();
        Tap(page, "考勤");
        // The stubbed MessageBox writes to the console that Open captures.
        Assert.Contains("安装失败！", output.ToString());
        Assert.Equal(MainViewModel.AppInfo.PackageInstallState.NotInstalled, Entry("考勤").InstallState);
        Assert.Empty(Tiles(page, "InstalledAppLineOne"));
    }

    [Fact]
    public void TapWhileInstallingIsIgnored()
    {
        MainPage page = Start();
        // Marks the entry as installing by hand; the tap must neither change that state nor
        // download a package, so only the hub's own package stays listed.
        Entry("报销").InstallState = MainViewModel.AppInfo.PackageInstallState.Installing;
        Tap(page, "报销");
        Assert.Equal(MainViewModel.AppInfo.PackageInstallState.Installing, Entry("报销").InstallState);
        Assert.Single(InstallationManager.FindPackagesForCurrentPublisher());
    }

    [Fact]
    public void TapOnAnInstalledEntryLaunchesIt()
    {
        Tap(Start("calendar"), "日程");
        Assert.Equal("launched 日程", output.ToString().Trim());
    }

    [Fact]
    public void TapOnATileLaunchesItsApp()
    {
        ((Panel)Start("expenses").FindName("InstalledAppLineOne")).Children[0].RaiseTap();
        Assert.Equal("launched 报销", output.ToString().Trim());
    }

    [Fact]
    public void LoadedSourceIsTheWebImageOrTheIsolatedStorageFile()
    {
        MainViewModel.AppInfo app = new MainViewModel.AppInfo { ImagePath = "http://127.0.0.1:8080/app/wp8/contacts.png" };
        Assert.Equal(new Uri(app.ImagePath), ((BitmapImage)app.LoadedSource).UriSource);
        using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
        using (IsolatedStorageFileStream file = storage.CreateFile("icon.png"))
        {
            file.Write(new byte[] { 1, 2, 3 });
        }
        app.ImagePath = "icon.png";
        // A path that is not a web address is read from isolated storage into the image, whose
        // stub keeps the bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, ((BitmapImage)app.LoadedSource).Data);
    }

    [Fact]
    public async Task LoadAppIconCopiesTheIconOutOfTheXap()
    {
        Start("contacts");
        // Single: the running hub's own package, which FindPackagesForCurrentPublisher also
        // returns, must not be among the installed apps.
        MainViewModel.InstalledApp app = App.ViewModel.installedApps.Single();
        await app.LoadAppICON();
        using (ZipArchive xap = ZipFile.OpenRead(Path.Combine(Phone, "contacts.xap")))
        using (MemoryStream icon = new MemoryStream())
        {
            xap.GetEntry("ApplicationIcon.png").Open().CopyTo(icon);
            Assert.Equal(icon.ToArray(), File.ReadAllBytes(app.ImagePath));
        }
        // The copy must land in the ROUTES_FOLDER folder inside LocalFolder in the phone folder.
        Assert.StartsWith(Path.Combine(Phone, "LocalFolder", "ROUTES_FOLDER"), app.ImagePath);
    }

    [Fact]
    public void LocalizedSamplePropertyComesFromTheResources()
    {
        Assert.Equal("Sample Runtime Property Value", App.ViewModel.LocalizedSampleProperty);
    }
}
