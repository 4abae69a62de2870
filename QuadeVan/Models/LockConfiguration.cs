/*
 * Holds what one lock configuration session needs: serials, config ID, beep, LED, reset and delete
 * flags, group IDs, config files, and the server and device master records. Instances come only
 * from the nested Builder, which fills one object and returns it from build. Unlike the fob
 * version, masters start null and there are no password checks.
 */
using QuadeVan.Models.API;
using System;
using System.Collections.Generic;

namespace QuadeVan.Models
{
    public class LockConfiguration
    {
        private String mHardwareSerial;
        private String mSerial;
        private long mConfigId;
        private bool mFlashBeep;
        private bool mReset;
        private bool mEnableFlashBoxLED;
        private bool mDelete;
        private List<long> mGroupIds;
        private MasterMeta mServerMaster;
        private MasterMeta mCurrentMaster;
        private List<byte[]> mConfigFiles;

        /// <summary>
        /// Private so only Builder creates instances. Lists start empty but both master records
        /// start null, so isServerMasterNull and isCurrentMasterNull are true until they are set.
        /// </summary>
        private LockConfiguration()
        {
            mGroupIds = new List<long>();
            mConfigFiles = new List<byte[]>();
        }

        public String getHardwareSerial() { return mHardwareSerial; }
        public String getSerial() { return mSerial; }
        public long getConfigId() { return mConfigId; }
        public bool getFlashBeep() { return mFlashBeep; }
        public bool getEnableFlashBoxLED() { return mEnableFlashBoxLED; }
        public bool getReset() { return mReset; }
        public bool getDelete() { return mDelete; }
        /// <summary>
        /// Returns the stored list itself, so changes by the caller are seen by this configuration.
        /// </summary>
        public List<long> getGroupIds() { return mGroupIds; }
        public MasterMeta getServerMaster() { return mServerMaster; }
        public MasterMeta getCurrentMaster() { return mCurrentMaster; }
        public List<byte[]> getConfigFiles() { return mConfigFiles; }

        /// <summary>
        /// True when the record is null or its AccessIDBytes or MasterPW is null.
        /// </summary>
        public bool isServerMasterNull()
        {
            return mServerMaster == null || mServerMaster.AccessIDBytes == null || mServerMaster.MasterPW == null;
        }

        public bool isCurrentMasterNull()
        {
            return mCurrentMaster == null || mCurrentMaster.AccessIDBytes == null || mCurrentMaster.MasterPW == null;
        }

        public class Builder {
            /// <summary>
            /// Each Builder owns one configuration, and setters called after build still change the
            /// returned object. Passing null to setGroupIds or setConfigFiles replaces the empty
            /// lists.
            /// </summary>
            private LockConfiguration mConfiguration = new LockConfiguration();

            public Builder setHardwareSerial(string serial) { mConfiguration.mHardwareSerial = serial; return this; }
            public Builder setSerial(string serial) { mConfiguration.mSerial = serial; return this; }
            public Builder setConfigId(long configId) { mConfiguration.mConfigId = configId; return this; }
            public Builder setFlashBeep(bool beep) { mConfiguration.mFlashBeep = beep; return this; }
            public Builder setEnableFlashBoxLED(bool flash) { mConfiguration.mEnableFlashBoxLED = flash; return this; }
            public Builder setReset(bool reset) { mConfiguration.mReset = reset; return this; }
            public Builder setDelete(bool delete) { mConfiguration.mDelete = delete; return this; }
            public Builder setGroupIds(List<long> groupIds) { mConfiguration.mGroupIds = groupIds; return this; }
            public Builder setServerMaster(MasterMeta serverMaster) { mConfiguration.mServerMaster = serverMaster; return this; }
            public Builder setCurrentMaster(MasterMeta currentMaster) { mConfiguration.mCurrentMaster = currentMaster; return this; }
            public Builder setConfigFiles(List<byte[]> configFiles) { mConfiguration.mConfigFiles = configFiles; return this; }
            public LockConfiguration build() { return mConfiguration; }
        }
    }

}
