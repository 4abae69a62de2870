/*
 * LOGIN event carrying username, password and a remember-me flag, each held as given behind a
 * read-only getter. Nothing is validated here, so empty or null credentials reach whatever handles
 * LOGIN.
 */
namespace CyvoVel.WPF.Events {
    public class LoginAppEvent : AppEvent {
        private string _username;
        private string _password;
        private bool _rememberMe;

        public LoginAppEvent(string username, string password, bool rememberMe) : base(AppEventTypes.LOGIN) {
            _username = username;
            _password = password;
            _rememberMe = rememberMe;
        }

        public string Username {
            get { return _username;  }
        }

        public string Password {
            get { return _password; }
        }

        public bool RememberMe {
            get { return _rememberMe;  }
        }
    }
}
