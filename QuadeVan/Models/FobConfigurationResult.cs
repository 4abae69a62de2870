/*
 * Carries the result of configuring one fob, keyed by hardware serial and config ID. It holds
 * success, canceled, reset and delete flags, an error message and the resulting FobInfo. Most
 * flags have both a bool getter and a string getter.
 */
using System;
using QuadeVan.Models.HW;

namespace QuadeVan.Models
{
    public class FobConfigurationResult
    {
        private FobInfo mResultFobInfo;

        private string mHWSerial;
        private long mConfigID;
        private bool mSuccess;
        private bool mCanceled;
        private bool mReset;
        private bool mDelete;
        private String mErrorMessage = "";

        /// <summary>
        /// All flags start false and the error message empty; FobInfo stays null until setFobInfo.
        /// </summary>
        public FobConfigurationResult(string hwSerial, long configID)
        {
            mHWSerial = hwSerial;
            mConfigID = configID;
            mSuccess = false;
            mCanceled = false;
            mReset = false;
        }

        public FobInfo getFobInfo() { return mResultFobInfo; }
        public void setFobInfo(FobInfo fobInfo) { mResultFobInfo = fobInfo; }
        public string getHWSerial() { return mHWSerial; }
        /// <summary>
        /// Config ID is returned as decimal text, e.g. 42 becomes "42".
        /// </summary>
        public string getConfigID() { return mConfigID.ToString(); }
        /// <summary>
        /// String getters return lowercase "true" or "false".
        /// </summary>
        public string getSuccess() { return (mSuccess) ? "true" : "false"; }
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

        public string getCanceled() { return (mCanceled) ? "true" : "false"; }
        public void setCanceled(bool canceled) { mCanceled = canceled; }
        public bool getCanceledBool() { return mCanceled; }
        /// <summary>
        /// Reset has only the string getter.
        /// </summary>
        public string getReset() { return (mReset) ? "true" : "false"; }
        public void setReset(bool reset) { mReset = reset; }
        public string getDelete() { return (mDelete) ? "true" : "false"; }
        public bool getDeleteBool() { return mDelete; }
        public void setDelete(bool delete) { mDelete = delete; }
    }
}
