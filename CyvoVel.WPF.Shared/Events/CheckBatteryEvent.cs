/*
 * CHECK_BATTERY event for a lock; arguments go dalvotor first, reversed from LockEventBase's
 * order.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class CheckBatteryEvent : LockEventBase {
        public CheckBatteryEvent(IDalvoTor dalvotor, ILockMeta lockMeta) : base(AppEventTypes.CHECK_BATTERY, lockMeta, dalvotor) { }
    }
}
