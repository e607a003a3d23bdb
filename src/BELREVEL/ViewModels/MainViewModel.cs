/*
 * Builds the page view models and the navigation list, and tracks which page is shown. The
 * constructor creates one API client and one Mihomo manager, and hands the client to both the
 * account and home pages. Selecting a navigation item swaps ActivePage, which in turn raises a
 * change notice for CurrentPageTitle. The first item starts selected.
 */
using System.Collections.ObjectModel;
using BELREVEL.Models;
using BELREVEL.Services;

namespace BELREVEL.ViewModels
{
    public sealed class MainViewModel : ObservableObject
    {
        private NavigationItem _selectedNavigationItem;
        private PageViewModel _activePage;

        public MainViewModel(AppSettings settings, JsonSettingsStore settingsStore, FileLogger logger)
        {
            var apiClient = new BelrevelApiClient(settings, settingsStore);
            var mihomoManager = new MihomoManager();

            // One route collection is created here and the same instance is passed to both
            // AccountPage and HomePage, so both pages work on a single shared list.
            RouteOptions = AccountPageViewModel.CreateInitialRoutes();
            AccountPage = new AccountPageViewModel(apiClient, logger, RouteOptions);
            HomePage = new HomePageViewModel(logger, apiClient, mihomoManager, RouteOptions);
            SettingsPage = new SettingsPageViewModel(settings, settingsStore, logger);

            NavigationItems = new ObservableCollection<NavigationItem>
            {
                new NavigationItem("首页", "⌂", HomePage),
                new NavigationItem("设置", "⚙", SettingsPage),
                new NavigationItem("账户", "○", AccountPage)
            };
            // The fields are assigned directly instead of through the properties, so no change
            // notifications fire during construction.
            _selectedNavigationItem = NavigationItems[0];
            _activePage = _selectedNavigationItem.Page;
        }

        public ObservableCollection<NavigationItem> NavigationItems { get; private set; }

        public HomePageViewModel HomePage { get; private set; }

        public SettingsPageViewModel SettingsPage { get; private set; }

        public AccountPageViewModel AccountPage { get; private set; }

        public ObservableCollection<RouteOption> RouteOptions { get; private set; }

        public NavigationItem SelectedNavigationItem
        {
            get { return _selectedNavigationItem; }
            set
            {
                // An unchanged selection returns early, leaving ActivePage as it is.
                if (!SetProperty(ref _selectedNavigationItem, value))
                {
                    return;
                }

                // A null selection keeps the previous page active instead of clearing it.
                if (value != null)
                {
                    ActivePage = value.Page;
                }
            }
        }

        public PageViewModel ActivePage
        {
            get { return _activePage; }
            private set
            {
                if (SetProperty(ref _activePage, value))
                {
                    // CurrentPageTitle is computed from ActivePage and has no field of its own, so
                    // it needs its own notification whenever the page changes.
                    OnPropertyChanged("CurrentPageTitle");
                }
            }
        }

        public string CurrentPageTitle
        {
            // ActivePage starts as the first item's page and is only replaced by a selected item's
            // page, so it is non-null for the three items built here.
            get { return ActivePage.Title; }
        }
    }
}
