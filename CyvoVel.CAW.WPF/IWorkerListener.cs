/*
 * Declares the callbacks a worker uses to drive the WPF interface: moving between the splash,
 * connect, home, last and settings pages, showing progress, footer and information text, showing
 * fob, lock and battery test screens, opening a folder chooser, reaching the main window and
 * exiting. LockSettingsHelper uses only ShowProgress, once before each verification step.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;
using CyvoVel.WPF;
using CyvoVel.WPF.Events;
using System.Collections.Generic;

namespace CyvoVel.CAW.WPF
{
    public interface IWorkerListener
    {
        void ShowSplashPage();
        void ShowConnectPage(string error = "");
        void ShowHomePage();
        void ShowLastPage();
        void UpdateFooter(string message);
        void ShowProgress(string line1, string line2 = "");
        void ShowProgressIncrement(int nDone, int nTotal);
        void ShowInfo(string title, string subTitle = "");
        void ShowInfoAction(string title, bool showAction, bool showBack, string actionText, List<string> infos, AppEvent appEvent, bool addToBackStack = true);
        void ShowFobInfo(FobInfo fobInfo, IFobMeta fobMeta, ContactMeta contact);
        void ShowLockInfo(IDalvoTor dalvotor, ILockMeta lockMeta);
        void ShowCheckBatteryStart(IDalvoTor dalvotor, ILockMeta lockMeta);
        void ShowBatteryResults(BatteryTestResult testResult, IDalvoTor dalvotor);
        void ShowBatteryMoreInfo(BatteryTestResult testResult, BatteryMoreInfoTypes moreInfoType, IDalvoTor dalvotor);
        void ShowSettings();
        void ShowFolderChooserDialog(string msg);
        System.Windows.Window GetWindow();
        void Exit();
    }
}
