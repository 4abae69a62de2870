/*
 * Holds what one fob flashing session needs: serials, config ID, reset and delete flags, the
 * config files, and two master records. One master record comes from the server and the other is
 * read from the device. The nested Builder fills a single instance and build returns it, so
 * setters called later still change that instance. mastersMatch compares the two master passwords
 * only after the null and length checks pass.
 */
using System.Collections.Generic;
using QuadeVan.Models.API;
using QuadeVan.Models.HW;

namespace QuadeVan.Models
{
    public class FobConfiguration
    {
        private string mHardwareSerial = "";
        private string mSerial = "";
        private long mConfigId = 0; // config ID of the fob for this flashing session
        private MasterMeta mServerMaster = new MasterMeta(); // master meta from the server
        private MasterMeta mCurrentMaster = new MasterMeta(); // master meta read from the device
        private bool mReset = false; // true to enable factory reset
        private bool mDelete = false;
        private List<byte[]> mConfigFiles = new List<byte[]>(); // config file array from the server
        private bool mFobIsKnown; // tell flasher whether the fob is new = (no config marker in the fob / empty fob)

        public string getHWSerial() { return mHardwareSerial; }
        public string getSerial() { return mSerial; }
        public bool getKnownFob() { return mFobIsKnown; }
        public long getConfID() { return mConfigId; }
        public bool getReset() { return mReset; }
        public bool getDelete() { return mDelete; }
        public MasterMeta getServerMaster() { return mServerMaster; }
        /// <summary>
        /// True when the record or either of its AccessIDBytes or MasterPW members is null;
        /// setServerMaster(null) is covered here.
        /// </summary>
        public bool isServerMasterNull()
        {
            return mServerMaster == null || mServerMaster.AccessIDBytes == null || mServerMaster.MasterPW == null;
        }
        /// <summary>
        /// False rather than throwing when the record or its password is null; otherwise true only
        /// for a length of exactly 8.
        /// </summary>
        public bool isServerMasterPWValid() { return (mServerMaster != null && mServerMaster.MasterPW != null) ? mServerMaster.MasterPW.Length == 8 : false; }
        public MasterMeta getCurrentMaster() { return mCurrentMaster; }
        public bool isCurrentMasterNull() { return mCurrentMaster == null || mCurrentMaster.AccessIDBytes == null || mCurrentMaster.MasterPW == null; }
        public bool isCurrentMasterPWValid() { return (mCurrentMaster != null && mCurrentMaster.MasterPW != null) ? mCurrentMaster.MasterPW.Length == 8 : false; }

        /// <summary>
        /// Returns false unless both records pass the null and length-8 checks, then compares the
        /// eight password elements in order. For example, passwords differing only in the last
        /// element give false.
        /// </summary>
        public bool mastersMatch()
        {
            if (isCurrentMasterNull() ||
                !isCurrentMasterPWValid() ||
                isServerMasterNull() ||
                !isServerMasterPWValid()) return false;

            bool result = true;
            for (int i = 0; i < 8; i++)
                result = result && mCurrentMaster.MasterPW[i] == mServerMaster.MasterPW[i];
            return result;
        }

        public List<byte[]> getConfigFiles() { return mConfigFiles; }

        /// <summary>
        /// After this, getCurrentMaster returns null and the current-master checks report null, so
        /// mastersMatch returns false.
        /// </summary>
        public void clearCurrentMaster() { this.mCurrentMaster = null; }

        public class Builder {
            /// <summary>
            /// An unset field keeps these defaults: empty serials, config ID 0, empty master
            /// records and an empty file list.
            /// </summary>
            private FobConfiguration mFobConfig = new FobConfiguration();

            public Builder setHardwareSerial(string hwSerial) { mFobConfig.mHardwareSerial = hwSerial; return this; }
            public Builder setSerial(string serial) { mFobConfig.mSerial = serial; return this; }
            public Builder setKnownFob(bool knownFob) { mFobConfig.mFobIsKnown = knownFob; return this; }
            public Builder setConfigId(long confID) { mFobConfig.mConfigId = confID; return this; }
            public Builder setReset(bool reset) { mFobConfig.mReset = reset; return this; }
            public Builder setDelete(bool delete) { mFobConfig.mDelete = delete; return this; }
            public Builder setServerMaster(MasterMeta serverMaster) { mFobConfig.mServerMaster = serverMaster; return this; }
            public Builder setCurrentMaster(MasterMeta currentMaster) { mFobConfig.mCurrentMaster = currentMaster; return this; }
            public Builder setConfigFiles(List<byte[]> configFiles) { mFobConfig.mConfigFiles = configFiles; return this; }
            public FobConfiguration build() { return mFobConfig; }
        }
    }
}
