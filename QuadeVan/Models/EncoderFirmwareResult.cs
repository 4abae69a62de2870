/*
 * Records the outcome of an encoder firmware load: loaded and success flags plus an error message,
 * each set and read through paired accessor methods.
 */
using System;

namespace QuadeVan.Models
{
    public class EncoderFirmwareResult
    {
        /// <summary>
        /// Starts empty rather than null, so getErrorMessage returns "" until a message is set.
        /// </summary>
        private String mErrorMsg = "";

        private bool mLoaded;
        private bool mSuccess;
        #region CONSTRUCTORS
        public EncoderFirmwareResult()
        {
        }
        #endregion 
        #region METHODS
        public bool isLoaded()
        {
            return mLoaded;
        }
        public void setLoaded(bool loaded)
        {
            this.mLoaded = loaded;
        }

      
        public void setSuccess(bool success)
        {
            this.mSuccess = success;
        }
       

        public bool getSuccess()
        {
            return mSuccess;
        }

        public void setErrorMessage(String errorMsg)
        {
            this.mErrorMsg = errorMsg;
        }

        public String getErrorMessage()
        {
            return mErrorMsg;
         }
        #endregion
    }
}
