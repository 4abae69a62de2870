using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {

    /// <summary>
    /// Shared holder for lock events; lockMeta precedes dalvotor here, while several subclasses
    /// take the reverse order.
    /// </summary>
    public abstract class LockEventBase : AppEvent {
        protected ILockMeta _lockMeta;
        protected IDalvoTor _dalvotor;

        public LockEventBase(AppEventTypes evtType, ILockMeta lockMeta, IDalvoTor dalvotor) : base(evtType) { 
            _lockMeta = lockMeta;
            _dalvotor = dalvotor;
        }

        public ILockMeta LockMeta {
            get { return _lockMeta;  }
        }

        public IDalvoTor DalvoTor {
            get { return _dalvotor; }
        }
    }
}
