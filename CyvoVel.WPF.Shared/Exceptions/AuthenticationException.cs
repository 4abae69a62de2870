/*
 * Exception for failed authentication, with an optional message passed to Exception.
 */
using System;

namespace CyvoVel.WPF.Exceptions {
    public class AuthenticationException : Exception {
        public AuthenticationException() { }

        public AuthenticationException(string msg) : base(msg) { }
    }
}
