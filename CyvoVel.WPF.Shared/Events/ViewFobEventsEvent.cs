/*
 * VIEW_FOB_EVENTS event for a fob; it always passes null as the contact, so Contact reads null.
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;

namespace CyvoVel.WPF.Events {
    public class ViewFobEventsEvent : FobEventBase {
        public ViewFobEventsEvent(IFobMeta fobMeta, FobInfo fobInfo) : base(AppEventTypes.VIEW_FOB_EVENTS, fobMeta, fobInfo, null) { }
    }
}
