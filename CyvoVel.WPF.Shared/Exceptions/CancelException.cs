/*
 * Message-less exception signalling cancellation, told apart from other failures by its type.
 */
using System;

namespace CyvoVel.WPF.Exceptions {
    public class CancelException : Exception {
        public CancelException() { }
    }
}
