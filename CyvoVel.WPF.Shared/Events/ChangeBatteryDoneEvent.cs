using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class ChangeBatteryDoneEvent : LockEventBase {
        /// <summary>
        /// Takes dalvotor first, then lockMeta; the base constructor expects the reverse order.
        /// </summary>
        public ChangeBatteryDoneEvent(IDalvoTor dalvotor, ILockMeta lockMeta ) : base(AppEventTypes.CHANGE_BATTERY_DONE, lockMeta, dalvotor) { }
    }
}
