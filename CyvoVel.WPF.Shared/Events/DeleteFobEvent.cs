/*
 * DELETE_FOB event carrying the fob's metadata, hardware info and contact, passed straight to
 * FobEventBase.
 */
using QuadeVan.Models.API;
using QuadeVan.Models.HW;

namespace CyvoVel.WPF.Events {
    public class DeleteFobEvent : FobEventBase {
        public DeleteFobEvent(IFobMeta fobMeta, FobInfo fobInfo, ContactMeta contact) : base(AppEventTypes.DELETE_FOB, fobMeta, fobInfo, contact) { }
    }
}
