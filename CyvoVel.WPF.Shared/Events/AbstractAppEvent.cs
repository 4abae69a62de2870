/*
 * Root of the app event classes: holds the event type, set once by the constructor and only
 * readable afterwards.
 */
namespace CyvoVel.WPF.Events {

    public abstract class AbstractAppEvent {
        private AppEventTypes _evtType;

        public AbstractAppEvent(AppEventTypes evtType) {
            _evtType = evtType;
        }

        public AppEventTypes EventType {
            get { return _evtType; }
        }
    }
}
