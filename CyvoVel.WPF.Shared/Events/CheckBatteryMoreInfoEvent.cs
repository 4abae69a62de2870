/*
 * SHOW_BATTERY_MORE_INFO event carrying a battery test result and which detail to show, alongside
 * the lock and dalvotor. The constructor takes result and kind first, then dalvotor before
 * lockMeta.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;

namespace CyvoVel.WPF.Events {
    public class CheckBatteryMoreInfoEvent : LockEventBase {
        public CheckBatteryMoreInfoEvent(BatteryTestResult testResult, BatteryMoreInfoTypes type, IDalvoTor dalvotor, ILockMeta lockMeta) : base(AppEventTypes.SHOW_BATTERY_MORE_INFO, lockMeta, dalvotor) {
            TestResult = testResult;
            Type = type;
        }

        public BatteryTestResult TestResult { get; set; }
        public BatteryMoreInfoTypes Type { get; set; }
    }
}
