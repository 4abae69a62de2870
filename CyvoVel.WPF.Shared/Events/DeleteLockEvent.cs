/*
 * DELETE_LOCK event for a lock; arguments follow LockEventBase's lockMeta-then-dalvotor order
 * unchanged.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class DeleteLockEvent : LockEventBase {
        public DeleteLockEvent(ILockMeta lockMeta, IDalvoTor dalvotor) : base(AppEventTypes.DELETE_LOCK, lockMeta, dalvotor) {
        }
    }
}
