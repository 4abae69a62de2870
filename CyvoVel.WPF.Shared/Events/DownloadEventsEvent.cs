/*
 * DOWNLOAD_LOCK event for a lock with a Max count, stored as given; there is no range check, so
 * zero or negative values reach the handler.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class DownloadEventsEvent : LockEventBase {
        private int _max;

        public DownloadEventsEvent(ILockMeta lockMeta, IDalvoTor dalvotor, int max) : base(AppEventTypes.DOWNLOAD_LOCK, lockMeta, dalvotor) {
            _max = max;
        }

        public int Max {
            get { return _max; }
        }

    }
}
