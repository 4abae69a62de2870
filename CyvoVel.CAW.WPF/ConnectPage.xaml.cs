using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using System.Windows;
using System.Windows.Controls;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// Logic for ConnectPage.xaml
    /// </summary>
    public partial class ConnectPage : Page
    {
        private PageInteractor mPageInteractor;

        public ConnectPage(PageInteractor pageInteractor)
        {
            InitializeComponent();
            mPageInteractor = pageInteractor;
            // ErrorMessage has no change notification, so it must be set before the bindings are
            // read for the bound label to pick it up.
            this.DataContext = this;
        }

        /// <summary>
        /// async void because it is an event handler; an exception thrown from the interactor is
        /// not caught here.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            var appEvent = new AppEvent(AppEventTypes.ConnectPageConnectButtonClick);
            await mPageInteractor.HandleAppEvent(appEvent);
        }

        public string ErrorMessage { get; set; }
    }
}
