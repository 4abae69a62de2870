/*
 * Concrete event for types that carry nothing beyond EventType; subclasses add payload.
 */
namespace CyvoVel.WPF.Events {
    public class AppEvent : AbstractAppEvent {
        public AppEvent(AppEventTypes evtType) : base(evtType) { }
    }
}
