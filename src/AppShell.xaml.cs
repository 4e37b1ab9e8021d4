/*
 * Sets up the app's Shell navigation, registering two page routes and starting on the home tab.
 */
using MobApp.Views;

namespace MobApp
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();


            // Each route string must match the name later passed to Shell navigation.
            Routing.RegisterRoute("PurchaseHistoryPage", typeof(PurchaseHistoryPage));
            Routing.RegisterRoute("StorageManagementPage", typeof(StorageManagementPage));


            CurrentItem = HomeTab;
        }
    }
}
