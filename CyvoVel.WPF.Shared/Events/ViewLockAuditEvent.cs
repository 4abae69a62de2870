using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class ViewLockAuditEvent : LockEventBase {
        private int _auditId;
        private int _max;

        /// <summary>
        /// Max comes before lockAuditId; both are ints, so swapped arguments still compile.
        /// </summary>
        public ViewLockAuditEvent(ILockMeta lockMeta, IDalvoTor dalvotor, int max, int lockAuditId) : base(AppEventTypes.VIEW_LOCK_AUDIT, lockMeta, dalvotor) {
            _auditId = lockAuditId;
            _max = max;
        }

        public int Max {
            get { return _max; }
        }

        public int LockAuditId {
            get { return _auditId; }
        }
    }
}
