/*
 * Tracks a lock firmware load as separate lock and knob loaded flags, a success flag and an error
 * message.
 */
using System;

namespace QuadeVan.Models
{
    public class LockFirmwareResult
    {
        private String mErrorMsg = "";

        private bool mLockFWLoaded;
        private bool mKnobFWLoaded;
        private bool mSuccess;
        /// <summary>
        /// True only when both the lock and knob flags are set; e.g. lock loaded but knob not gives
        /// false.
        /// </summary>
        public bool isLoaded() { return mLockFWLoaded && mKnobFWLoaded; }
        public bool isLockFWLoaded() { return mLockFWLoaded; }
        public void setLockFWLoaded(bool lockFWLoaded) { this.mLockFWLoaded = lockFWLoaded; }
        public bool isKnobFWLoaded() { return mKnobFWLoaded; }
        public void setSuccess(bool success) { this.mSuccess = success; }
        public bool getSuccess() { return mSuccess; }
        public void setKnobFWLoaded(bool knobFWLoaded) { this.mKnobFWLoaded = knobFWLoaded; }

        public void setErrorMessage(String errorMsg)
        {
            this.mErrorMsg = errorMsg;
        }

        public String getErrorMessage()
        {
            return mErrorMsg;
        }
    }
}
