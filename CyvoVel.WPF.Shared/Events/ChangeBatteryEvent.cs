using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class ChangeBatteryEvent : LockEventBase {
        /// <summary>
        /// Same dalvotor-first argument order as ChangeBatteryDoneEvent; there is no extra
        /// payload.
        /// </summary>
        public ChangeBatteryEvent(IDalvoTor dalvotor, ILockMeta lockMeta) : base(AppEventTypes.CHANGE_BATTERY, lockMeta, dalvotor) { }
    }
}
