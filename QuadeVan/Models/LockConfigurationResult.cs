/*
 * Carries the result of configuring one lock, keyed by hardware serial and config ID, with
 * success, canceled, reset and delete flags, an error message and the resulting IDalvoTor. String
 * getters give lowercase "true" or "false", while bool getters exist for success, canceled and
 * delete.
 */
using QuadeVan.Locks;
using System;

namespace QuadeVan.Models
{
    public class LockConfigurationResult
    {
        private IDalvoTor mResultDalvotor;

        private String mHWSerial;
        private long mConfigID;
        private bool mSuccess;
        private bool mCanceled;
        private bool mReset;
        private bool mDelete;
        private String mErrorMessage = "";

        /// <summary>
        /// Flags start false, the error message empty and the IDalvoTor null until setDalvoTor.
        /// </summary>
        public LockConfigurationResult(String hwSerial, long configID)
        {
            mHWSerial = hwSerial;
            mConfigID = configID;
            mSuccess = false;
            mCanceled = false;
            mReset = false;
        }

        /// <summary>
        /// Returns the object stored by setDalvoTor.
        /// </summary>
        public IDalvoTor getLockInfo() { return mResultDalvotor; }
        public void setDalvoTor(IDalvoTor dalvotor) { mResultDalvotor = dalvotor; }
        public String getHWSerial() { return mHWSerial; }
        /// <summary>
        /// Config ID comes back as decimal text, e.g. 7 becomes "7".
        /// </summary>
        public String getConfigID() { return mConfigID.ToString(); }
        public String getSuccess() { return (mSuccess) ? "true" : "false"; }
        public bool getSuccessBool() { return mSuccess; }
        public void setSuccess(bool success) { mSuccess = success; }

        public String getErrorMessage()
        {
            return mErrorMessage;
        }

        public void setErrorMessage(string errorMessage)
        {
            mErrorMessage = errorMessage;
        }

        public String getCanceled() { return (mCanceled) ? "true" : "false"; }
        public void setCanceled(bool canceled) { mCanceled = canceled; }
        public bool getCanceledBool() { return mCanceled; }

        /// <summary>
        /// Reset has only this string form.
        /// </summary>
        public String getReset() { return (mReset) ? "true" : "false"; }
        public void setReset(bool reset) { mReset = reset; }

        public String getDelete() { return (mDelete) ? "true" : "false"; }
        public bool getDeleteBool() { return mDelete; }
        public void setDelete(bool delete) { mDelete = delete; }
    }
}
