using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class CheckBatteryStartEvent : LockEventBase {
        /// <summary>
        /// Uses START_CHECK_BATTERY; dalvotor comes before lockMeta in the arguments.
        /// </summary>
        public CheckBatteryStartEvent(IDalvoTor dalvotor, ILockMeta lockMeta) : base(AppEventTypes.START_CHECK_BATTERY, lockMeta, dalvotor) { }
    }
}
