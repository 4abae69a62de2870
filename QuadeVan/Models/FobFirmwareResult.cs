/*
 * Holds a fob firmware load outcome as loaded, success and error message properties.
 */
using System;

namespace QuadeVan.Models
{
    public class FobFirmwareResult
    {
        private bool mLoaded;
        private bool mSuccess;
        public bool IsLoaded { get; set; }
        public bool IsSuccess { get; set; }
        public String ErrorMessage { get; set; }
        private String mErrorMsg = "";
    }
}
