using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// This page displays the synced Fob. It allows the user to
    /// look at its information or take additional actions (e.g. Resync).
    /// </summary>
    public partial class FobInfoPage : Page
    {
        private QuadeVan.Models.HW.FobInfo mFobInfo;
        private QuadeVan.Models.API.IFobMeta mFobMeta;
        private QuadeVan.Models.API.ContactMeta mContactMeta;
        private PageInteractor mPageInteractor;

        public FobInfoPage(PageInteractor interactor)
        {
            InitializeComponent();
            mPageInteractor = interactor;
            // The page binds to itself; FobInfo, FobMeta and ContactMeta must be assigned before
            // the bindings read them, since setting them later does not refresh the bindings.
            this.DataContext = this;
        }

        /// <summary>
        /// Handler for the back button.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return new CyberLib.RelayCommand(obj => this.mPageInteractor.GoBack());
            }
        }

        /// <summary>
        /// The resync button handler.
        /// </summary>
        private async void ResyncButton_Click(object sender, RoutedEventArgs e)
        {
            // go back to page worker
            await mPageInteractor.GoBack();
            // signal start of Fob resync
            var appEvent = new AppEvent(AppEventTypes.StartFobResync);
            await mPageInteractor.HandleAppEvent(appEvent);
        }

        //
        // Data bound properties.
        //

        /// <summary>
        /// The details of the device presented by the page.
        /// </summary>
        public QuadeVan.Models.HW.FobInfo FobInfo
        {
            get
            {
                return this.mFobInfo;
            }
            set
            {
                this.mFobInfo = value;
            }
        }
        public QuadeVan.Models.API.IFobMeta FobMeta
        {
            get
            {
                return this.mFobMeta;
            }
            set
            {
                this.mFobMeta = value;
            }
        }
        public QuadeVan.Models.API.ContactMeta ContactMeta
        {
            get
            {
                return this.mContactMeta;
            }
            set
            {
                this.mContactMeta = value;
            }
        }

        /// <summary>
        /// Serial number of the selected Fob.
        /// </summary>
        public string FobSerial
        {
            // Throws if FobInfo has not been set; only FobOwner tolerates missing data.
            get { return FobInfo.GetDeviceId(); }
        }
        /// <summary>
        /// When the Fob expires.
        /// </summary>
        public string FobExpires
        {
            // Throws if FobMeta has not been set.
            get { return FobMeta.GetFobExpires(); }
        }
        /// <summary>
        /// When Fob information was last updated.
        /// </summary>
        public string FobLastUpdated
        {
            // Always shows the "just now" text rather than a stored timestamp.
            get { return CyvoVel.WPF.Properties.Resources.just_now; }
        }
        /// <summary>
        /// Who the Fob belongs to.
        /// </summary>
        public string FobOwner
        {
            get
            {
                // A missing contact or an empty name both fall back to the "not assigned" text.
                if (ContactMeta != null && !string.IsNullOrEmpty(ContactMeta.Name))
                {
                    return ContactMeta.Name;
                }
                else
                {
                    return CyvoVel.WPF.Properties.Resources.not_assigned;
                }
            }
        }
    }
}
