/*
 * LOCK_NAME_ENTERED event carrying the entered lock name exactly as given, without trimming or
 * validation.
 */
namespace CyvoVel.WPF.Events {
    public class LockNameEvent : AppEvent {
        private string _name;

        public LockNameEvent( string name ) : base(AppEventTypes.LOCK_NAME_ENTERED) {
            _name = name;
        }

        public string Name {
            get { return _name; }
        }
    }
}
