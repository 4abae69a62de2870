/*
 * Wraps a lock's LockInfo, plus an optional KnobInfo, and answers questions about the lock by
 * reading the Configure and Status sections of that LockInfo. The base class answers the lock-wide
 * queries from those shared fields. Subclasses supply the knob, battery, clock, beep and
 * firmware-validation answers. The lock type is fixed at construction: the one-argument
 * constructor yields FlashBox and the two-argument one yields DalvoTor.
 */
using QuadeVan.Models.HW;

namespace QuadeVan.Locks
{
    abstract class AbstractDalvoTor : IDalvoTor
    {
        /// <summary>
        /// Set only by the constructors and returned by GetLockType; IsFlashBox, IsDalvoTor and
        /// IsPadLock ask LockInfo instead, so they do not read this field.
        /// </summary>
        protected LockType _lockType;
        protected LockInfo _lockInfo;
        /// <summary>
        /// Stays null when the single-argument constructor is used, and GetKnobInfo hands it back
        /// unchanged.
        /// </summary>
        protected KnobInfo _knobInfo;

        /// <summary>
        /// Chains to the two-argument constructor first, which sets DalvoTor, then overwrites the
        /// type with FlashBox; keep the assignment here after the chained call.
        /// </summary>
        public AbstractDalvoTor(LockInfo lockInfo) : this(lockInfo, null)
        {
            _lockType = LockType.FlashBox;
        }


        /// <summary>
        /// Stores both references as given, without checks; the getters below dereference _lockInfo
        /// on each call.
        /// </summary>
        public AbstractDalvoTor(LockInfo lockInfo, KnobInfo knobInfo)
        {
            _lockInfo = lockInfo;
            _knobInfo = knobInfo;
            _lockType = LockType.DalvoTor;
        }

        public FenmenexLongId GetLockVid()
        {
            return _lockInfo.Configure.vid;
        }

        public short GetNumberLostFobs()
        {
            return _lockInfo.Configure.numLostFobIDs;
        }

        public byte GetKCRMode()
        {
            return _lockInfo.Configure.kcrMode;
        }

        public long GetAccessID()
        {
            return _lockInfo.Configure.accessID;
        }

        public int GetConfigID()
        {
            return _lockInfo.Configure.configID;
        }

        public uint GetKeycodeFileID()
        {
            return _lockInfo.Configure.keycodeFileID;
        }

        /// <summary>
        /// The pointer is worked out by Status, which needs the rolling size held in Configure, so
        /// both sections must be populated.
        /// </summary>
        public long GetCurrentKeycodePointer()
        {
            return _lockInfo.Status.currentKCPointer((int)_lockInfo.Configure.kcRollingSize);
        }

        public uint[] GetGroupIDs()
        {
            return _lockInfo.Configure.groupIDs;
        }

        public int GetNumFobIDs()
        {
            return _lockInfo.Configure.numFobIDs;
        }

        public LockType GetLockType()
        {
            return _lockType;
        }

        /// <summary>
        /// Knob-related members are left to subclasses, since only some lock kinds have a knob.
        /// </summary>
        public abstract byte[] GetKnobHwSerialBytes();

        public abstract string GetKnobShortSerial();

        public byte[] GetLockHwSerialBytes()
        {
            return _lockInfo.Configure.vid.getEight();
        }

        public string GetLockShortSerial()
        {
            return _lockInfo.Configure.vid.ToShortId();
        }

        public bool IsVerified()
        {
            return _lockInfo.Status.statusBits.masterPWVerified;
        }

        public bool IsProgrammed()
        {
            // Programmed means at least one fob ID is configured; a count of zero or below gives
            // false.
            return _lockInfo.Configure.numFobIDs > 0;
        }

        public bool NeedsMPWToBootload()
        {
            return _lockInfo.Configure.opMode.masterPWBLoad;
        }

        public bool IsSaveLockCloseEvent()
        {
            return _lockInfo.Configure.opMode.saveLockCloseEvent;
        }

        public LockInfo GetLockInfo()
        {
            return _lockInfo;
        }

        public KnobInfo GetKnobInfo()
        {
            return _knobInfo;
        }

        public bool IsFlashBox()
        {
            return _lockInfo.IsFlashBox();
        }

        public bool IsDalvoTor()
        {
            return _lockInfo.IsDalvoTor();
        }

        public bool IsPadLock()
        {
            return _lockInfo.IsPadlock();
        }

        public bool IsInPadLockMode()
        {
            return _lockInfo.InPadlockMode();
        }

        public int GetLockFirmwareDecimal()
        {
            // Packs major and minor into one number, e.g. major 3 and minor 12 give 3 * 100 + 12 =
            // 312; the packing stays unambiguous only while minor is below 100.
            return GetLockVid().firmwareMajor * 100 + GetLockVid().firmwareMinor;
        }

        public int GetLockFirmwareMajor()
        {
            return _lockInfo.Configure.vid.firmwareMajor;
        }

        public int GetLockFirmwareMinor()
        {
            return _lockInfo.Configure.vid.firmwareMinor;
        }

        public abstract bool IsOldLockFirmware();

        public abstract bool IsValidFirmware(byte[] firmware);

        public abstract FenmenexLongId GetKnobVid();

        public abstract int GetKnobFirmwareDecimal();

        public abstract int GetKnobFirmwareMajor();

        public abstract int GetKnobFirmwareMinor();

        public abstract double GetBatteryVoltage();

        public abstract string GetTimeStrUTC();

        public abstract int GetTimezoneOffset();

        public abstract bool IsLowBattery();

        public abstract bool GetDisableFOBeep();

        public abstract bool GetDisableBeep();
    }
}
