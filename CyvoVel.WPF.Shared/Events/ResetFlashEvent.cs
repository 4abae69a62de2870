/*
 * RESET_FLASH event for a lock, built with the base's lockMeta-then-dalvotor argument order.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class ResetFlashEvent : LockEventBase {
        public ResetFlashEvent(ILockMeta lockMeta, IDalvoTor dalvotor) : base(AppEventTypes.RESET_FLASH, lockMeta, dalvotor) { }
    }
}
