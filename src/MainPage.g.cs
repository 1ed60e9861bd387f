using System;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace CompanyHub
{
    public partial class MainPage : PhoneApplicationPage
    {
        internal ProgressBar LoadingBar;
        internal LongListSelector CompanyAppList;
        internal StackPanel InstalledAppLineOne;
        internal StackPanel InstalledAppLineTwo;

        public void InitializeComponent()
        {
            System.Windows.Application.LoadComponent(this, new Uri("/CompanyHub;component/MainPage.xaml", UriKind.Relative));
            this.LoadingBar = (ProgressBar)this.FindName("LoadingBar");
            this.CompanyAppList = (LongListSelector)this.FindName("CompanyAppList");
            this.InstalledAppLineOne = (StackPanel)this.FindName("InstalledAppLineOne");
            this.InstalledAppLineTwo = (StackPanel)this.FindName("InstalledAppLineTwo");
        }
    }
}
