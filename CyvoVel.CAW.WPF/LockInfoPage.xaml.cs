using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// This page displays the synced FL. It allows the user to look
    /// at its information or take additional actions such as Resync or selecting an
    /// action item from the popup menu.
    /// </summary>
    public partial class LockInfoPage : Page
    {
        private QuadeVan.Locks.IDalvoTor mDalvoTor;
        private QuadeVan.Models.API.ILockMeta mLockMeta;
        private PageInteractor mPageInteractor;

        public LockInfoPage(PageInteractor interactor)
        {
            InitializeComponent();
            mPageInteractor = interactor;
            // Hooked in code because the XAML declares no MouseDown handler on BatteryChangePanel.
            BatteryChangePanel.MouseDown += BatteryChangePanel_MouseDown;
            this.DataContext = this;
        }

        private async void BatteryChangePanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var result = new CyberLib.Confirm.Builder()
                .Title(CyvoVel.WPF.Properties.Resources.battery_replaced_confirm_title)
                .Message(CyvoVel.WPF.Properties.Resources.battery_replaced_confirm_msg)
                .Owner(Window.GetWindow(this))
                .Build()
                .Show();
            // The battery-replaced event is sent only when the user confirms; dismissing the
            // dialog does nothing.
            if (result.Result)
            {
                // Passes the current LockMeta and DalvoTor fields as they stand at click time.
                var appEvent = new BatteryReplacedEvent(mLockMeta, mDalvoTor);
                await mPageInteractor.HandleAppEvent(appEvent);
            }
        }

        /// <summary>
        /// Handler for the resync button.
        /// </summary>
        private async void ResyncButton_Click(object sender, RoutedEventArgs e)
        {
            // go back to page worker
            await mPageInteractor.GoBack();
            // signal start of FL resync
            var appEvent = new AppEvent(AppEventTypes.StartFlResync);
            await mPageInteractor.HandleAppEvent(appEvent);
        }

        /// <summary>
        /// Handler for the menu button.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // The popup has StaysOpen false, so clicking elsewhere also closes it.
            PopupMenu.IsOpen = !PopupMenu.IsOpen;
        }

        /// <summary>
        /// Handler for item selected from the popup menu.
        /// </summary>
        private void ListItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Closed first so the popup is gone before the item's action navigates or shows a
            // dialog.
            PopupMenu.IsOpen = false;
            ((sender as Grid).DataContext as ListItem).Click();
        }
        /// <summary>
        /// Handler for the list item click.
        /// </summary>
        public async void ListItemHandler(ListItem item, EventArgs e)
        {
            // Each ListItem from MenuItems carries this method as its click callback.
            await mPageInteractor.HandleAppEvent(item.AppEvent);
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

        //
        // Data bound properties
        //

        /// <summary>
        /// The details of the device presented by the page.
        /// </summary>
        public QuadeVan.Locks.IDalvoTor DalvoTor
        {
            get
            {
                return this.mDalvoTor;
            }
            set
            {
                this.mDalvoTor = value;
            }
        }
        /// <summary>
        /// Cloud meta information about the FL.
        /// </summary>
        public QuadeVan.Models.API.ILockMeta LockMeta
        {
            get
            {
                return this.mLockMeta;
            }
            set
            {
                this.mLockMeta = value;
            }
        }

        /// <summary>
        /// The FL's icon image based on if it is a DalvoTor, FlashBox, or PadLock.
        /// </summary>
        public string LockImage
        {
            get
            {
                // A null DalvoTor falls through to the default DalvoTor image.
                if (DalvoTor != null && DalvoTor.IsFlashBox())
                {
                    return "/CyvoVel.WPF.Shared;component/Images/FlashBox.png";
                }
                else if (DalvoTor != null && DalvoTor.IsPadLock())
                {
                    return "/CyvoVel.WPF.Shared;component/Images/PadLock.png";
                }
                else
                {
                    return "/CyvoVel.WPF.Shared;component/Images/DalvoTor.png";
                }
            }
        }

        /// <summary>
        /// Serial number of the selected FL.
        /// </summary>
        public string LockSerial
        {
            get
            {
                // Throws if DalvoTor has not been set, unlike LockImage.
                return DalvoTor.GetLockShortSerial();
            }
        }
        /// <summary>
        /// Name of the selected FL.
        /// </summary>
        public string LockName
        {
            get
            {
                return LockMeta.GetLockName();
            }
        }
        /// <summary>
        /// The date and time that the battery has been last changed.
        /// </summary>
        public string LockBatteryChangeDate
        {
            get
            {
                // An empty or null date is shown as the "no record" text.
                var date = LockMeta.GetBatteryLastChangedDate();
                if (string.IsNullOrEmpty(date))
                {
                    date = CyvoVel.WPF.Properties.Resources.no_record;
                }
                return date;
            }
        }
        /// <summary>
        /// When the FL information was last updated.
        /// </summary>
        public string LockLastUpdated
        {
            get
            {
                return CyvoVel.WPF.Properties.Resources.just_now;
            }
        }
        /// <summary>
        /// List of menu items to display in the popup menu.
        /// </summary>
        public List<ListItem> MenuItems
        {
            get
            {
                var lockMeta = LockMeta;
                var dalvoTor = DalvoTor;
                // Throws if DalvoTor is null; MenuItems is read by the popup binding when the
                // page loads.
                var isFlashBox = dalvoTor.IsFlashBox();
                var listItems = new List<ListItem>();
                listItems.Add(new ListItem(CyvoVel.WPF.Properties.Resources.action_download_events, new DownloadEventsEvent(lockMeta, dalvoTor, 100), ListItemHandler));
                listItems.Add(new ListItem(CyvoVel.WPF.Properties.Resources.action_check_battery, new CheckBatteryStartEvent(dalvoTor, lockMeta), ListItemHandler));
                // Change battery is offered only for FlashBox devices; the other two actions are
                // always listed.
                if (isFlashBox)
                {
                    listItems.Add(new ListItem(CyvoVel.WPF.Properties.Resources.action_change_battery, new ChangeBatteryEvent(dalvoTor, lockMeta), ListItemHandler));
                }
                return listItems;
            }
        }
    }
}
