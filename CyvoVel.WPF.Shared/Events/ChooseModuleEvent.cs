/*
 * CHOOSE_MODULE event carrying a string naming the chosen module; any string passes, including
 * null or empty, since nothing checks it.
 */
namespace CyvoVel.WPF.Events {
    public class ChooseModuleEvent : AppEvent {
        private string _locksOrFobs;

        public ChooseModuleEvent( string locksOrFobs ) : base(AppEventTypes.CHOOSE_MODULE) {
            _locksOrFobs = locksOrFobs;
        }

        public string LocksOrFobs {
            get { return _locksOrFobs; }
        }
    }
}
