using CompanyHub.ViewModels;
using Microsoft.Phone.Controls;

namespace CompanyHub
{
    public partial class App : System.Windows.Application
    {
        private static MainViewModel viewModel = null;

        /// <summary>
        /// A static ViewModel used by the views to bind against; created on first use.
        /// </summary>
        public static MainViewModel ViewModel
        {
            get
            {
                if (viewModel == null)
                {
                    viewModel = new MainViewModel();
                }
                return viewModel;
            }
        }

        /// <summary>
        /// The root frame of the phone application, which the phone navigates to the first page.
        /// </summary>
        public static PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            RootFrame = new PhoneApplicationFrame();
        }
    }
}
