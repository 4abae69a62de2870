using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class BatteryReplacedEvent : LockEventBase {
        /// <summary>
        /// Parameter order here is lockMeta then dalvotor, unlike the other battery events.
        /// </summary>
        public BatteryReplacedEvent(ILockMeta lockMeta, IDalvoTor dalvotor) : base(AppEventTypes.BATTERY_REPLACED, lockMeta, dalvotor) { }
    }
}
