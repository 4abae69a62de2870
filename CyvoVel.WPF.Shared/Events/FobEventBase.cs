/*
 * Base for fob events: stores fob metadata, hardware fob info and a contact, exposing each through
 * a read-only property. The fields are protected, so a subclass can still replace them after
 * construction. Contact may be null, as ViewFobEventsEvent passes null for it.
 */
using QuadeVan.Models.API;
using QuadeVan.Models.HW;

namespace CyvoVel.WPF.Events {
    
    public abstract class FobEventBase : AppEvent {
        protected IFobMeta _fobMeta;
        protected FobInfo _fobInfo;
        protected ContactMeta _contact;

        public FobEventBase(AppEventTypes evtType, IFobMeta fobMeta, FobInfo fobInfo, ContactMeta contact) : base(evtType) {
            _fobMeta = fobMeta;
            _fobInfo = fobInfo;
            _contact = contact;
        }

        public IFobMeta FobMeta {
            get { return _fobMeta; }
        }

        public FobInfo FobInfo {
            get { return _fobInfo; }
        }

        public ContactMeta Contact {
            get { return _contact; }
        }
    }
}
