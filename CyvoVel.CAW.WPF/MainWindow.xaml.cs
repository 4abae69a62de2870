/*
 * Hosts a single frame that shows one page at a time and routes application events from pages and
 * menu items to an ordered list of action handlers, with a small switch for events that no handler
 * claims. Every Show* method posts its work to the window's dispatcher, so handlers on background
 * threads can call it. It reuses a page of the same type if one is already shown, then pushes its
 * data into that page and rebinds it. A back stack holds the pages that navigation can return to.
 * StartSync ties these together: it checks encoder firmware once, reads the device type, and turns
 * that type into the next event.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CyvoVel.CAW.WPF.Worker;
using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using QuadeVan.Context;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;
using System.Windows.Controls;
using CyvoVel.WPF.Exceptions;
using QuadeVan.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syroot.Windows.IO;
using QuadeVan.Encoders;
using QuadeVan.HID;
using QuadeVan.Models.Helpers;
using QuadeVan.Locks;

namespace CyvoVel.CAW.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IWorkerListener, PageInteractor
    {
        /// <summary>
        /// Holds only pages shown with addToBackStack set. Its top is the current page whenever
        /// that page was stacked, and ShowLastPage relies on this.
        /// </summary>
        private Stack<Page> mBackStack;
        /// <summary>
        /// FindActionHandler returns the first handler whose CanPerform accepts an event, so list
        /// order decides which handler wins when two claim the same type. StartSync also takes
        /// First() as the handler it uses to talk to the encoder.
        /// </summary>
        private List<AbstractActionHandler> mActionHandlers;
        /// <summary>
        /// Typed as object and null until the first SetCurrentPage call; the Show* methods test its
        /// type to decide between reusing a page and building a new one.
        /// </summary>
        private object mCurrentPage;

        public MainWindow() {
            // A second instance is refused here: the window is closed before it is shown, which
            // ends the program, and the rest of the constructor does not run.
            if (QuadeVan.Models.Helpers.Util.AlreadyRunning()) {
                MessageBox.Show("An instance of DalvoTor Assistant is already running!","Error");
                this.Close();
                return;
            }

            // Loads the XAML, including mMainFrame, whose template holds the Footer text block and
            // the Settings and Logout menu items looked up later.
            InitializeComponent();

            // initialize back stack
            mBackStack = new Stack<Page>();
            // init action handlers
            // ORDER IS IMPORTANT
            mActionHandlers = new List<AbstractActionHandler>()
            {
                new EncoderActionHandler(this),
                new ConnectActionHandler(this),
                new FobActionHandler(this),
                new LockActionHandler(this)
            };

            // Subscribed last, so the back stack and handler list exist before MainWindow_Loaded
            // can raise the first event.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// With no server URL stored, shows the connect page and opens settings. Otherwise it
        /// stacks a ConnectPage without showing it, so Back from later pages can land there, and
        /// asks for server info.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            // if not logged in, show Connect Page
            if (string.IsNullOrEmpty(CawContext.ServerUrl)) {
                ShowConnectPage();

                ShowSettings();
            }
            else {
                // Pushed but not displayed: mCurrentPage is still null and the frame stays empty
                // until a handler calls a Show* method.
                mBackStack.Push(new ConnectPage(this));

                // Runs on a thread pool thread and is not awaited. Handlers reached from here must
                // use the dispatching Show* methods to touch the UI.
                Task.Run(() => HandleAppEvent(new AppEvent(AppEventTypes.GetServerInfo)));
            }
        }

        /**
         * handlers
         */

        private AbstractActionHandler FindActionHandler(AppEventTypes eventType) {
            // Linear scan in list order; a null result sends HandleAppEvent to its fallback
            // switch.
            foreach (AbstractActionHandler actionHandler in mActionHandlers) {
                if (actionHandler.CanPerform(eventType)) {
                    return actionHandler;
                }
            }

            return null;
        }

        /// <summary>
        /// Called at the start of every HandleAppEvent, so each handler starts every event from its
        /// reset state.
        /// </summary>
        private void ResetActionHandlers() {
            foreach (AbstractActionHandler actionHandler in mActionHandlers) {
                actionHandler.Reset();
            }
        }

        /// <summary>
        /// Cancels every handler, not just the one running, because this class does not track which
        /// handler is active.
        /// </summary>
        private void CancelAll() {
            foreach (AbstractActionHandler actionHandler in mActionHandlers) {
                actionHandler.ForceCancel();
            }
        }

        /**
         * Pages
         */

        /**
         * Handle Action from Page
        */

        public void ShowSplashPage() {
            // Each Show* method keeps an existing page of the same type and only refreshes its
            // data; ShowInfoAction replaces it. A second call therefore never stacks a duplicate
            // page.
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // show the page if different
                if (!(GetCurrentPage() is SplashPage)) {
                    SetCurrentPage(new SplashPage());
                }

                // update footer
                UpdateFooter(CyvoVel.WPF.Properties.Resources.copyright_footer);
            }));
        }

        /// <summary>
        /// The default empty error clears any message left from an earlier failed attempt. The cast
        /// below holds because the check above has just made a ConnectPage current.
        /// </summary>
        public void ShowConnectPage(string error = "") {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // add to backstack if different
                if (!(GetCurrentPage() is ConnectPage)) {
                    SetCurrentPage(new ConnectPage(this), true);
                }

                // update error
                ((ConnectPage)GetCurrentPage()).ErrorMessage = error;
                // ErrorMessage is set after the page exists, so the binding shows it only after
                // this rebind.
                RefreshBindings((Page)GetCurrentPage());

                // update footer
                UpdateFooter(CyvoVel.WPF.Properties.Resources.copyright_footer);
            }));
        }

        /// <summary>
        /// Only the first visit builds and stacks a HomePage; later calls keep the page and rewrite
        /// the footer.
        /// </summary>
        public void ShowHomePage() {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // add to backstack if different
                if (!(GetCurrentPage() is HomePage)) {
                    SetCurrentPage(new HomePage(this), true);
                }

                // update footer
                UpdateFooter(CyvoVel.WPF.Properties.Resources.account_lbl + " " + CawContext.AccountName + "\n" +
                    CyvoVel.WPF.Properties.Resources.communicator_lbl + " " + CawContext.CommSerial + "\n" +
                    CyvoVel.WPF.Properties.Resources.server_url_lbl + " " + CawContext.ServerUrl);
            }));
        }

        /// <summary>
        /// Not dispatched: it reads mBackStack and sets frame content directly, so it must run on
        /// the UI thread. Example: stack [Connect, Home, FobInfo] with FobInfo current pops FobInfo
        /// and shows Home without pushing it again. Home stays on top, so the next Back pops Home
        /// and shows Connect. If the current page was never stacked, as with a ProgressPage,
        /// nothing is popped and the top page is shown.
        /// </summary>
        public void ShowLastPage() {
            // if currentpage is backstack's peek, remove from backstack
            if (GetCurrentPage().Equals(mBackStack.Peek())) {
                mBackStack.Pop();
            }

            // show stackpeek if there are still items
            if (mBackStack.Count > 0) {
                SetCurrentPage(mBackStack.Peek());
            }
        }

        public void UpdateFooter(string message) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // Footer lives in the frame's control template, so it is found by name with the
                // frame as templated parent rather than through a generated field.
                TextBlock footer = (TextBlock)mMainFrame.Template.FindName("Footer", mMainFrame);
                footer.Text = message;
            }));
        }

        /// <summary>
        /// ProgressPage is never stacked, so Back skips over progress screens.
        /// </summary>
        public void ShowProgress(string line1, string line2 = "") {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // show the page if different
                if (!(GetCurrentPage() is ProgressPage)) {
                    SetCurrentPage(new ProgressPage(this));
                }

                // update progress
                ((ProgressPage)GetCurrentPage()).UpdateProgress(line1, line2);
            }));
        }

        /// <summary>
        /// Same page as ShowProgress, using the count overload of UpdateProgress, for example 3 of
        /// 10 items done.
        /// </summary>
        public void ShowProgressIncrement(int nDone, int nTotal) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // show the page if different
                if (!(GetCurrentPage() is ProgressPage)) {
                    SetCurrentPage(new ProgressPage(this));
                }

                // update progress
                ((ProgressPage)GetCurrentPage()).UpdateProgress(nDone, nTotal);
            }));
        }

        /// <summary>
        /// Title and subtitle reach the page only when it is built; if an InfoPage is already
        /// current, this call leaves its earlier text in place.
        /// </summary>
        public void ShowInfo(string title, string subTitle = "") {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // show the page if different
                if (!(GetCurrentPage() is InfoPage)) {
                    SetCurrentPage(new InfoPage(title, subTitle));
                }
            }));
        }

        public void ShowInfoAction(string title, bool showAction, bool showBack,
            string actionText, List<string> infos, AppEvent appEvent, bool addToBackStack = true)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Only the first entry is shown. An empty list, as after a cancelled sync, gives
                // an empty info line.
                string info = infos.Count > 0 ? infos[0] : string.Empty;
                // The page takes its title, info and event only when built, so a shown one is
                // replaced, and first taken off the back stack so that it is not stacked twice.
                if (GetCurrentPage() is InfoActionPage && mBackStack.Count > 0 && GetCurrentPage().Equals(mBackStack.Peek()))
                {
                    mBackStack.Pop();
                }
                SetCurrentPage(new InfoActionPage(this, title, info, showAction,
                    showBack, actionText, appEvent), addToBackStack);
            }));
        }

        /// <summary>
        /// Fob data is assigned after the page exists, which is why RefreshBindings is required for
        /// it to appear.
        /// </summary>
        public void ShowFobInfo(FobInfo fobInfo,
            IFobMeta fobMeta, ContactMeta contact)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // add to backstack if different
                if (!(GetCurrentPage() is FobInfoPage)) {
                    SetCurrentPage(new FobInfoPage(this), true);
                }

                FobInfoPage fobInfoPage = (FobInfoPage)GetCurrentPage();
                fobInfoPage.FobInfo = fobInfo;
                fobInfoPage.FobMeta = fobMeta;
                fobInfoPage.ContactMeta = contact;
                RefreshBindings(fobInfoPage);
            }));
        }

        /// <summary>
        /// Stacks the lock page once, then replaces its device and metadata on every call.
        /// </summary>
        public void ShowLockInfo(IDalvoTor dalvotor, ILockMeta lockMeta) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // add to backstack if different
                if (!(GetCurrentPage() is LockInfoPage)) {
                    SetCurrentPage(new LockInfoPage(this), true);
                }

                LockInfoPage lockInfoPage = (LockInfoPage)GetCurrentPage();
                lockInfoPage.DalvoTor = dalvotor;
                lockInfoPage.LockMeta = lockMeta;
                RefreshBindings(lockInfoPage);
            }));
        }

        /// <summary>
        /// Built without addToBackStack, so this start page is never a Back target, unlike the
        /// results pages that follow it.
        /// </summary>
        public void ShowCheckBatteryStart(IDalvoTor dalvotor, ILockMeta lockMeta)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!(GetCurrentPage() is CheckBatteryStartPage))
                {
                    SetCurrentPage(new CheckBatteryStartPage(this));
                }


                CheckBatteryStartPage checkBatteryStartPage = 
                    (CheckBatteryStartPage)GetCurrentPage();
                checkBatteryStartPage.DalvoTor = dalvotor;
                checkBatteryStartPage.LockMeta = lockMeta;
                RefreshBindings(checkBatteryStartPage);
            }));
            
        }

        /// <summary>
        /// Results are stacked, so Back from the more-info page returns here.
        /// </summary>
        public void ShowBatteryResults(BatteryTestResult testResult, IDalvoTor dalvotor)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!(GetCurrentPage() is BatteryResultsPage))
                {
                    SetCurrentPage(new BatteryResultsPage(this), true);
                }

                BatteryResultsPage batteryResultsPage = (BatteryResultsPage)GetCurrentPage();
                batteryResultsPage.TestResult = testResult;
                batteryResultsPage.DalvoTor = dalvotor;
                RefreshBindings(batteryResultsPage);
            }));
        }

        /// <summary>
        /// moreInfoType is passed to the page so it knows which part of the same test result to
        /// present.
        /// </summary>
        public void ShowBatteryMoreInfo(BatteryTestResult testResult,
           BatteryMoreInfoTypes moreInfoType, IDalvoTor dalvotor)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!(GetCurrentPage() is BatteryMoreInfoPage))
                {
                    SetCurrentPage(new BatteryMoreInfoPage(this), true);
                }

                BatteryMoreInfoPage batteryMoreInfoPage = (BatteryMoreInfoPage)GetCurrentPage();
                batteryMoreInfoPage.TestResult = testResult;
                batteryMoreInfoPage.TestResultType = moreInfoType;
                batteryMoreInfoPage.DalvoTor = dalvotor;
                RefreshBindings(batteryMoreInfoPage);
            }));
        }

        /// <summary>
        /// Modeless and owned by this window; not dispatched, so callers must already be on the UI
        /// thread, as MainWindow_Loaded is.
        /// </summary>
        public void ShowSettings()
        {
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.Owner = this;

            settingsWindow.Show();
        }

        public void ShowFolderChooserDialog(string msg)
        {
        }

        /// <summary>
        /// Exposes this window through the PageInteractor interface.
        /// </summary>
        public Window GetWindow()
        {
            return this;
        }

        public void Exit()
        {
            Close();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow aboutWindow = new AboutWindow(this);
            aboutWindow.Show();
        }

        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowSettings();
        }

        /// <summary>
        /// An async void event handler: Disconnect goes through the normal handler dispatch and is
        /// awaited before the click handler finishes.
        /// </summary>
        private async void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await HandleAppEvent(new AppEvent(AppEventTypes.Disconnect));
        }

        private void TechSupportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The version is the ProductVersion of the running assembly's file, paired with the
            // app name for the support log window.
            VersionInfo vi = new VersionInfo();
            vi.AppName = CyvoVel.WPF.Properties.Resources.app_name_mfl + " PC";
            vi.AppVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            new TechSupportLogWindow(vi) { Owner = this }.Show();
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /**
         * Handle events from Pages
         */

        public async Task Cancel()
        {
            // Nothing is awaited, so the returned Task is already complete once every handler has
            // been told to cancel.
            CancelAll();
        }

        public async Task GoBack()
        {
            // Completes synchronously; like ShowLastPage itself, it must be called on the UI
            // thread.
            ShowLastPage();
        }

        public async Task HandleAppEvent(AppEvent appEvent)
        {
            // Reset comes before the lookup, so even the handler about to run starts clean.
            ResetActionHandlers();

            // does an action handler handle this?
            AbstractActionHandler actionHandler = 
                FindActionHandler(appEvent.EventType);

            if (actionHandler != null)
            {
                // A claiming handler fully replaces the switch below; the switch cases only apply
                // to event types that no handler's CanPerform accepts.
                await actionHandler.Execute(appEvent);
            }
            else
            {
                switch (appEvent.EventType)
                {
                    case AppEventTypes.GetBatteryStatus:
                        // The retry page built by StartSync raises GetBatteryStatus again, which
                        // lands here and starts another sync.
                        await StartSync();
                        break;
                    case AppEventTypes.ShowHomePage:
                        ShowHomePage();
                        break;
                    case AppEventTypes.Back:
                        ShowLastPage();
                        break;
                    case AppEventTypes.Cancel:
                        CancelAll();
                        break;
                    default:
                        // Unclaimed event types are only logged and produce no page change.
                        SupportLog.log("Unhandled AppEvent: " + appEvent.EventType.ToString(), true);
                        break;
                }
            }
        } // end handle app event

        /// <summary>
        /// Runs the encoder firmware update once, finds the device type, then routes to the GenI
        /// prompt, the connect-encoder prompt, the fob or lock sync or a retry page.
        /// </summary>
        public async Task StartSync()
        {
            // update firmware, if not checked before
            if (!mEncoderFirmwareChecked)
            {
                // Runs through the normal dispatch, so whichever handler claims
                // UpdateEncoderFirmware performs it. The flag is set only after the await returns,
                // so an exception leaves it false and the next sync tries again.
                await HandleAppEvent(new AppEvent(AppEventTypes.UpdateEncoderFirmware));
                mEncoderFirmwareChecked = true;
            }

            // These locals are captured by the lambda below and filled only in its catch blocks;
            // they build the retry page if the device type stays Unknown.
            string title = string.Empty;
            string actionText = string.Empty;
            List<string> infos = new List<string>();

            // Keeps the encoder wait and device query off the UI thread; the lambda's ShowProgress
            // call reaches the UI through the dispatcher.
            DeviceTypes deviceType = await Task.Run(async () => {
                // get some info about the device
                AbstractActionHandler actionHandler = mActionHandlers.First();
                Encoder encoder = await actionHandler.WaitForEncoderIn(50, false);

                ShowProgress(CyvoVel.WPF.Properties.Resources.retrieving_device_info);
                try
                {
                    return EncoderHelper
                        .getDeviceInfo(encoder, actionHandler).GetDeviceType();
                }
                catch (DeviceCmdFailedEx dcfe)
                {
                    SupportLog.log(dcfe);
                    title = CyvoVel.WPF.Properties.Resources.failed_to_communicate_device_err;
                    actionText = CyvoVel.WPF.Properties.Resources.retry_lbl;
                    infos = new List<string>() { CyvoVel.WPF.Properties.Resources.device_communication_err };
                }
                catch (CancelException ce)
                {
                    SupportLog.log("Cancelled: " + AppEventTypes.GetBatteryStatus.ToString(), true);
                    SupportLog.log(ce);
                    title = CyvoVel.WPF.Properties.Resources.task_cancelled_msg;
                    actionText = CyvoVel.WPF.Properties.Resources.retry_lbl;
                }

                // Reached only after one of the catches above. Other exceptions are not caught and
                // leave StartSync through the awaited task.
                return DeviceTypes.Unknown;
            });
            
            // Each known device type becomes another event sent back through HandleAppEvent.
            // Unknown, including a failed or cancelled query, falls to the retry page.
            if (deviceType == DeviceTypes.GenI) {
                // gen1 device then
                await HandleAppEvent(
                    new AppEvent(AppEventTypes.ShowGenIPrompt));

            }
            else if (deviceType == DeviceTypes.NoDevice) {
                await HandleAppEvent(
                    new AppEvent(AppEventTypes.ShowConnectEncoder));
            }
            else if (deviceType == DeviceTypes.Fob) {
                await HandleAppEvent(new AppEvent(AppEventTypes.ACTION_FOB_SYNC));
            }
            else if (deviceType == DeviceTypes.Lock) {
                await HandleAppEvent(new AppEvent(AppEventTypes.SyncLock));
            }
            else {
                // show sync button
                // but don't add to back stack. it's sync-related page
                // and not where we want user to return to normally
                ShowInfoAction(title, true, true,
                    actionText, infos,
                new AppEvent(AppEventTypes.GetBatteryStatus), false);
            }
        }

        /// <summary>
        /// The pages bind to themselves without change notification, and their data is set after
        /// the page is built, so the bindings read it only when the DataContext is set again.
        /// </summary>
        private static void RefreshBindings(Page page)
        {
            // Setting the same object again would not count as a change; going through null first
            // makes every binding on the page read its data again.
            page.DataContext = null;
            page.DataContext = page;
        }

        /// <summary>
        /// Returns object rather than Page because the field may still be null before the first
        /// page is set.
        /// </summary>
        private object GetCurrentPage()
        {
            return mCurrentPage;
        }

        private void SetCurrentPage(Page page, bool addToBackStack = false)
        {
            // Tracked separately from the frame content so that type checks and back stack
            // comparisons use the exact page instance set here.
            mCurrentPage = page;
            mMainFrame.Content = page;

            // add to backstack for non sync-related pages
            if (addToBackStack)
            {
                // The same instance is pushed, so ShowLastPage and ShowInfoAction can detect it
                // with Equals against Peek.
                mBackStack.Push(page);
            }

            // hide/show menu items according to page
            MenuItem settingsMenuItem = (MenuItem)mMainFrame.Template.FindName("SettingsMenuItem", mMainFrame);
            MenuItem logoutMenuItem = (MenuItem)mMainFrame.Template.FindName("LogoutMenuItem", mMainFrame);

            // Settings is offered only on the connect page and Logout everywhere else. Showing any
            // other page, including progress pages, swaps them back.
            if (page is ConnectPage)
            {
                settingsMenuItem.Visibility = System.Windows.Visibility.Visible;
                logoutMenuItem.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                settingsMenuItem.Visibility = System.Windows.Visibility.Collapsed;
                logoutMenuItem.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Nothing in this class sets it back to false, so once one firmware check completes, later
        /// syncs in the same window skip it.
        /// </summary>
        private bool mEncoderFirmwareChecked = false;
    }
}
