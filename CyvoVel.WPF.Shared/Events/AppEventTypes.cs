/*
 * Lists every app event kind as one enum whose plain members take sequential values, followed by
 * aliases that reuse earlier values. Handlers switch on EventType, so a page raising an alias
 * lands in its target's case.
 */
namespace CyvoVel.WPF.Events {
    public enum AppEventTypes {
        /// <summary>
        /// First member, so it is 0 and the value of default(AppEventTypes), the type an unset
        /// field holds.
        /// </summary>
        NA,

        STOP,
        CANCEL,
        CHECK_LOGIN,
        LOGIN,
        LOGOUT,
        BACK,
        ENCODER_IN,
        ENCODER_OUT,
        SYNC_LOCK_START,
        RESYNC_LOCK_START,
        DELETE_LOCK,
        DOWNLOAD_LOCK,
        VIEW_LOCK_AUDIT,
        LOCK_NAME_ENTERED,
        RESET_FLASH,
        SET_BEEP,

        SYNC_START,
        SYNC_FOB_START,
        RESYNC_FOB_START,
        DELETE_FOB,

        RETRY_LAST,
        REGISTER_MASTER,
        RETRY_CONNECT,

        DONE,

        DOWNLOAD_NEW_VERSION,

        CHOOSE_MODULE,
        SHOW_SETTINGS,

        VIEW_FOB_EVENTS,
        MISSION_NUMBER_ENTERED,

        SETTINGS_CHANGED,
        ACCEPT_CERT,
        FILE_SELECTED,
        CONFIRM,

        DIALOG_RESULT,

        CHECK_BATTERY,
        START_CHECK_BATTERY,
        BATTERY_REPLACED,
        SHOW_BATTERY_MORE_INFO,
        CHANGE_BATTERY,
        CHANGE_BATTERY_DONE,

        CHECK_FOR_UPDATES,

        // Names the CAW handlers switch on that have no counterpart above.
        CHECK_CONNECTION,
        CONNECT,
        DISCONNECT,
        RESET_CONNECTION,
        UpgradeEncoder,
        ACTION_FOB_SYNC,
        ACTION_FOB_WRITE_SETTINGS,
        SyncLock,
        SyncLockOnline,
        ShowHomePage,
        ShowGenIPrompt,
        ShowConnectEncoder,

        // Second names the CAW pages raise: each has the value of the name its handler switches on,
        // so they add no new values.
        ConnectPageConnectButtonClick = CONNECT,
        GetServerInfo = CHECK_CONNECTION,
        Disconnect = DISCONNECT,
        UpdateEncoderFirmware = UpgradeEncoder,
        GetBatteryStatus = SYNC_START,
        StartFobResync = ACTION_FOB_WRITE_SETTINGS,
        StartFlResync = SyncLockOnline,
        DownloadLockEvents = DOWNLOAD_LOCK,
        CheckBatteryStart = START_CHECK_BATTERY,
        ChangeBattery = CHANGE_BATTERY,
        CheckBattery = CHECK_BATTERY,
        BatteryMoreInfo = SHOW_BATTERY_MORE_INFO,
        BatteryReplaced = BATTERY_REPLACED,
        ChangeBatteryDone = CHANGE_BATTERY_DONE,
        /// <summary>
        /// Three names share ShowHomePage's value, and ToString on that value may return any of
        /// them, so don't key logging or lookups on the name.
        /// </summary>
        ACTION_RESET = ShowHomePage,
        Default = ShowHomePage,
        GoDownloadSuccessfulPage = ShowHomePage,
        Back = BACK,
        /// <summary>
        /// Each alias has an initializer; a member appended after this one without a value would
        /// take CANCEL + 1, which is CHECK_LOGIN's value, so give it an explicit value.
        /// </summary>
        Cancel = CANCEL
    }
}
