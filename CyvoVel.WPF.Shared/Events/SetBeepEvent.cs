/*
 * SET_BEEP event for a lock; TurnOn carries whether the beep should be switched on (true) or off
 * (false).
 */
using QuadeVan.Locks;
using QuadeVan.Models.API;

namespace CyvoVel.WPF.Events {
    public class SetBeepEvent : LockEventBase {
        private bool _turnOn;

        public SetBeepEvent(ILockMeta lockMeta, IDalvoTor dalvotor, bool turnOn) : base(AppEventTypes.SET_BEEP, lockMeta, dalvotor) {
            _turnOn = turnOn;
        }

        public bool TurnOn {
            get { return _turnOn; }
        }
    }
}
