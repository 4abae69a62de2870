// Stand-in for the USB encoder device: one unit (the encoder itself, a fob, a knob, a DalvoTor
// lock or a FlashBox) with its configuration, status and event bytes, the files it received and
// its master password and settings switches, answering the commands the encoder passes to it.
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeVan.Models.Helpers;
using QuadeVan.Models.HW;

namespace EncoderDevice
{
    public enum UnitKind
    {
        Encoder,
        Fob,
        Knob,
        DalvoTor,
        FlashBox
    }

    /// <summary>
    /// A reply: status (see EncoderStandIn), confirm status, address and payload.
    /// </summary>
    public class Reply
    {
        public int Status, Confirm, Addr;
        public byte[] Payload = new byte[0];

        public Reply(int status, int confirm = 0, byte[] payload = null)
        {
            Status = status;
            Confirm = confirm;
            if (payload != null)
                Payload = payload;
        }
    }

    public class DeviceUnit
    {
        // confirm status of a command that was taken
        public const int cConfirmDone = 0, cConfirmNotVerified = 1, cConfirmBadValue = 2;

        const int cEventSize = 10;
        const int cEventsPerSector = 4096 / cEventSize;
        const int cEventsPerRead = 40;
        const int cMasterPWOffset = 20;

        const int cReadConfig_Sta = 0, cGetUnitID_Sta = 2, cReadStatus_Sta = 6;
        const int cRemoveEvent_Cfg = 9, cSetConfigID_Cfg = 12, cSetGroupID_Cfg = 13;
        const int cSetMasterPW_Cfg = 0x32, cSetRealTime_Cfg = 0x40, cResetFobID_Cfg = 85;
        const int cSetSpringBWard_Cfg = 15, cClearConfig_Cfg = 0x11, cUnblockFob_Cfg = 0x34;
        const int cControlBeep_Cfg = 69, cControlFOpenBeep_Cfg = 70, cEnablePadLockMode_Cfg = 86;
        const int cDisablePadLockMode_Cfg = 87, cControlCloseEvent_Cfg = 90, cControlLockBLoad_Cfg = 91;
        const int cControlHBFlash_Cfg = 93;
        const int cOpenlock_Acc = 0, cVerifyMPW_Acc = 1;

        public UnitKind Kind;
        public byte[] Config;
        public byte[] Status = new byte[64];
        /// <summary>Stored events, 10 bytes each, oldest first.</summary>
        public List<byte> Events = new List<byte>();
        /// <summary>The code that opens a lock (OpenLock), else its master password; OpenCount
        /// counts the openings.</summary>
        public byte[] OpenCode;
        public int OpenCount;
        /// <summary>A FlashBox's heartbeat LED flash, which no configuration field holds.</summary>
        public bool LedFlashOff;
        /// <summary>The last complete firmware (boot file) and the config files received.</summary>
        public byte[] Firmware;
        public List<byte[]> Files = new List<byte[]>();

        private byte[] mSeed;
        private List<byte> mIncoming;
        private int mIncomingCmd;

        /// <summary>
        /// A unit whose 8-byte id is its product letter, firmware major and minor, the 32-bit id
        /// (big-endian) and the CRC-8 of those 7 bytes.
        /// </summary>
        public DeviceUnit(UnitKind kind, uint id, int firmwareMajor, int firmwareMinor)
        {
            Kind = kind;
            Config = new byte[kind == UnitKind.Knob ? 32 : 128];
            // The encoder carries a fob-class id: the program turns it into a short id.
            Config[0] = (byte)"FFEeB"[(int)kind];
            Config[1] = (byte)firmwareMajor;
            Config[2] = (byte)firmwareMinor;
            Config[3] = (byte)(id >> 24);
            Config[4] = (byte)(id >> 16);
            Config[5] = (byte)(id >> 8);
            Config[6] = (byte)id;
            Config[7] = Util.Crc8(Config, 0, 7);
        }

        public bool IsLock
        {
            get { return Kind == UnitKind.DalvoTor || Kind == UnitKind.FlashBox; }
        }

        public int EventCount
        {
            get { return Events.Count / cEventSize; }
        }

        int FirmwareDecimal
        {
            get { return Config[1] * 100 + Config[2]; }
        }

        int EventCountOffset
        {
            get { return IsLock ? 4 : 2; }
        }

        int StatusBitsOffset
        {
            get { return Kind == UnitKind.FlashBox ? 12 : 8; }
        }

        int RtcOffset
        {
            get { return Kind == UnitKind.FlashBox ? 16 : Kind == UnitKind.DalvoTor ? -1 : 12; }
        }

        int AccessIdOffset
        {
            get { return IsLock ? 56 : 8; }
        }

        int OperationOffset
        {
            get { return Kind == UnitKind.Knob ? 8 : 16; }
        }

        int ConfigIdOffset
        {
            get { return IsLock ? 104 : 80; }
        }

        uint VerifiedBit
        {
            get
            {
                switch (Kind)
                {
                    case UnitKind.Fob: return (uint)FobStatusBitPosition.flMasterOK;
                    case UnitKind.Knob: return (uint)KnobStatusBitPosition.kMPWVerify;
                    case UnitKind.DalvoTor: return (uint)LockStatusBitPosition.lMPWVerified;
                    default: return (uint)FlashBoxStatusBitPosition.isMasterPWVerified;
                }
            }
        }

        int BootFileSize
        {
            get { return Kind == UnitKind.Encoder ? 131586 : Kind == UnitKind.DalvoTor ? 65792 : 131328; }
        }

        /// <summary>
        /// A fob is programmed once it holds a master password, a lock once it holds fob ids.
        /// </summary>
        public bool IsProgrammed
        {
            get
            {
                if (IsLock)
                    return Util.uint16_from_LE(Config, 40) > 0;
                return (Util.uint32_from_LE(Config, 16) & (uint)FobOperationBitPosition.fMasterPW) != 0;
            }
        }

        public bool IsVerified
        {
            get { return (Util.uint32_from_LE(Status, StatusBitsOffset) & VerifiedBit) != 0; }
        }

        public byte[] MasterPW
        {
            get { return Config.Skip(cMasterPWOffset).Take(8).ToArray(); }
        }

        public byte[] AccessID
        {
            get { return Config.Skip(AccessIdOffset).Take(4).ToArray(); }
        }

        public byte[] Clock
        {
            get { return RtcOffset < 0 ? null : Status.Skip(RtcOffset).Take(8).ToArray(); }
        }

        public uint ConfigID
        {
            get { return Util.uint32_from_LE(Config, ConfigIdOffset); }
        }

        /// <summary>
        /// Sets (or clears) bits of the operation word (configuration offset 8 on a knob, 16 on
        /// the others).
        /// </summary>
        public void SetOperationBits(uint bits, bool on)
        {
            uint word = Util.uint32_from_LE(Config, OperationOffset);
            Util.uint32_to_LE(on ? word | bits : word & ~bits, Config, OperationOffset);
        }

        /// <summary>
        /// The operation bit a settings switch turns on or off on this kind of unit; 0 when the
        /// unit has no such switch. A FlashBox holds its knob's switches itself.
        /// </summary>
        uint SettingBit(int subCmd)
        {
            switch ((Kind, subCmd))
            {
                case (UnitKind.Fob, cSetSpringBWard_Cfg): return (uint)FobOperationBitPosition.fSpringBWard;
                case (UnitKind.Fob, cUnblockFob_Cfg): return (uint)FobOperationBitPosition.fBlocked;
                case (UnitKind.Knob, cSetSpringBWard_Cfg): return (uint)KnobOperationBitPosition.kSpringBWard;
                case (UnitKind.Knob, cControlBeep_Cfg): return (uint)KnobOperationBitPosition.kDisableBeep;
                case (UnitKind.Knob, cControlFOpenBeep_Cfg): return (uint)KnobOperationBitPosition.kDisFOBeep;
                case (UnitKind.DalvoTor, cEnablePadLockMode_Cfg):
                case (UnitKind.DalvoTor, cDisablePadLockMode_Cfg): return (uint)LockOperationBitPosition.lPadlockMode;
                case (UnitKind.DalvoTor, cControlCloseEvent_Cfg): return (uint)LockOperationBitPosition.lSaveCloseEvent;
                case (UnitKind.DalvoTor, cControlLockBLoad_Cfg): return (uint)LockOperationBitPosition.lMaster;
                case (UnitKind.FlashBox, cSetSpringBWard_Cfg): return (uint)FlashBoxOperationBitPosition.lSpringBWard;
                case (UnitKind.FlashBox, cControlBeep_Cfg): return (uint)FlashBoxOperationBitPosition.lDisableBeep;
                case (UnitKind.FlashBox, cControlFOpenBeep_Cfg): return (uint)FlashBoxOperationBitPosition.lDisFOBeep;
                case (UnitKind.FlashBox, cControlCloseEvent_Cfg): return (uint)FlashBoxOperationBitPosition.lSaveCloseEvent;
                case (UnitKind.FlashBox, cControlLockBLoad_Cfg): return (uint)FlashBoxOperationBitPosition.lMaster;
            }
            return 0;
        }

        void SetVerified(bool verified)
        {
            uint word = Util.uint32_from_LE(Status, StatusBitsOffset);
            Util.uint32_to_LE(verified ? word | VerifiedBit : word & ~VerifiedBit, Status, StatusBitsOffset);
        }

        /// <summary>
        /// Answers a command of this unit's family; the low nibble of cmd tells its kind.
        /// </summary>
        public Reply Answer(int cmd, int subCmd, int param, byte[] data, byte[] encoderFour)
        {
            Util.uint16_to_LE((ushort)EventCount, Status, EventCountOffset);
            switch (cmd & 0x0F)
            {
                case 0:
                    return Configure(subCmd, param, data);
                case 1:
                    return ReadStatus(cmd, subCmd, param);
                case 2:
                    return Access(subCmd, data, encoderFour);
                case 6:
                case 8:
                    return TakePacket(cmd, data);
                case 7:
                    return ReadEvents((subCmd << 16) | param);
            }
            return new Reply(EncoderStandIn.cStatusRefused);
        }

        Reply ReadStatus(int cmd, int subCmd, int param)
        {
            switch (subCmd)
            {
                case cReadConfig_Sta:
                    // Before firmware 3.00 (and always on a FlashBox) the status follows the
                    // configuration in the same reply.
                    if (Kind == UnitKind.FlashBox)
                        return Done(Config.Concat(Status).ToArray());
                    if (Kind == UnitKind.Knob && FirmwareDecimal < 300)
                        return Done(Config.Concat(Status).ToArray());
                    if (Kind == UnitKind.DalvoTor && FirmwareDecimal < 300)
                        return Done(Config.Take(56).Concat(Status).ToArray());
                    return Done(Config);
                case cReadStatus_Sta:
                    return Done(Status);
                case cGetUnitID_Sta:
                    // The seed of the next access request: the parameter and the CRC-16 of the
                    // request's command, sub-command, two zero bytes and the parameter.
                    byte[] request = new byte[] { (byte)cmd, (byte)subCmd, 0, 0, (byte)param, (byte)(param >> 8) };
                    ushort crc = Util.Crc16(request, 0, 6);
                    mSeed = new byte[] { request[4], request[5], (byte)crc, (byte)(crc >> 8) };
                    return Done(Config.Skip(3).Take(4).ToArray());
            }
            return new Reply(EncoderStandIn.cStatusRefused);
        }

        Reply Access(int subCmd, byte[] data, byte[] encoderFour)
        {
            if (mSeed == null || data.Length < 36)
                return new Reply(EncoderStandIn.cStatusRefused);
            byte[] code = data.Skip(24).Take(8).ToArray();
            Util.scrambleFobCode(8, code, mSeed);

            if (subCmd == cVerifyMPW_Acc)
            {
                if (!data.Take(4).SequenceEqual(encoderFour))
                    return new Reply(EncoderStandIn.cStatusRefused);
                byte[] accessId = data.Skip(4).Take(4).ToArray();
                uint setNewBit = IsLock ? 0x200u : 0x100u;
                bool verified;
                if ((Util.uint32_from_LE(data, 20) & setNewBit) != 0 && !IsProgrammed)
                {
                    // no master password yet: the one sent becomes it, with its access id (a
                    // lock keeps it as its own access id too, which its status report reads)
                    Array.Copy(code, 0, Config, cMasterPWOffset, 8);
                    Array.Copy(accessId, 0, Config, AccessIdOffset, 4);
                    Array.Copy(accessId, 0, Config, 8, 4);
                    if (Kind == UnitKind.Fob)
                        SetOperationBits((uint)FobOperationBitPosition.fMasterPW, true);
                    verified = true;
                }
                else
                    verified = code.SequenceEqual(MasterPW) && accessId.SequenceEqual(AccessID);
                SetVerified(verified);
                return Done(null, verified ? cConfirmDone : cConfirmNotVerified);
            }
            if (subCmd == cOpenlock_Acc && IsLock)
            {
                // a lock given a wrong code stays shut and does not answer; with no code of
                // its own it opens with its master password
                if (!code.SequenceEqual(OpenCode ?? MasterPW))
                    return new Reply(EncoderStandIn.cStatusNoAnswer);
                OpenCount++;
                return Done(null);
            }
            return new Reply(EncoderStandIn.cStatusRefused);
        }

        Reply Configure(int subCmd, int param, byte[] data)
        {
            uint settingBit = SettingBit(subCmd);
            if (settingBit != 0 || subCmd == cControlHBFlash_Cfg && Kind == UnitKind.FlashBox)
            {
                // a switch takes 1 (on) or 0 (off) as its parameter; the padlock mode and the
                // unblock commands set their bit by themselves
                if (param > 1)
                    return Done(null, cConfirmBadValue);
                bool on = subCmd == cEnablePadLockMode_Cfg
                    || subCmd != cDisablePadLockMode_Cfg && subCmd != cUnblockFob_Cfg && param == 1;
                if (settingBit == 0)
                    LedFlashOff = on;
                SetOperationBits(settingBit, on);
                return Done(null);
            }
            switch (subCmd)
            {
                case cClearConfig_Cfg when Kind == UnitKind.Fob:
                    // back to a new fob: all but the 8-byte id is cleared, the master password
                    // with it
                    Array.Clear(Config, 8, Config.Length - 8);
                    SetVerified(false);
                    return Done(null);
                case cSetRealTime_Cfg:
                    if (RtcOffset < 0 || data.Length != 8)
                        return new Reply(EncoderStandIn.cStatusRefused);
                    if (!IsClock(data))
                        return Done(null, cConfirmBadValue);
                    Array.Copy(data, 0, Status, RtcOffset, 8);
                    return Done(null);
                case cSetConfigID_Cfg:
                    if (data.Length != 4)
                        return new Reply(EncoderStandIn.cStatusRefused);
                    Array.Copy(data, 0, Config, ConfigIdOffset, 4);
                    return Done(null);
                case cSetGroupID_Cfg:
                    if (!IsLock || data.Length != 32)
                        return new Reply(EncoderStandIn.cStatusRefused);
                    Array.Copy(data, 0, Config, 60, 32);
                    return Done(null);
                case cRemoveEvent_Cfg:
                    if (param == 0)
                        return Done(null, cConfirmBadValue);
                    Events.RemoveRange(0, Math.Min(param * cEventsPerSector, EventCount) * cEventSize);
                    return Done(null);
                case cSetMasterPW_Cfg when Kind == UnitKind.Fob:
                    // clears the master password of a verified fob, which makes it new
                    if (!IsVerified)
                        return Done(null, cConfirmNotVerified);
                    Array.Clear(Config, cMasterPWOffset, 8);
                    SetOperationBits((uint)FobOperationBitPosition.fMasterPW, false);
                    return Done(null);
                case cResetFobID_Cfg when IsLock:
                    if (!IsVerified)
                        return Done(null, cConfirmNotVerified);
                    Util.uint16_to_LE(0, Config, 40);
                    return Done(null);
            }
            return new Reply(EncoderStandIn.cStatusRefused);
        }

        /// <summary>
        /// Seconds, minutes, hours, day, month, weekday, year since 1996 and timezone, the first
        /// seven in BCD (the weekday 0-6).
        /// </summary>
        static bool IsClock(byte[] data)
        {
            for (int i = 0; i < 7; i++)
                if ((data[i] & 0x0F) > 9 || (data[i] >> 4) > 9)
                    return false;
            return Util.fromBCD(data[0]) < 60 && Util.fromBCD(data[1]) < 60 && Util.fromBCD(data[2]) < 24
                && Util.fromBCD(data[3]) >= 1 && Util.fromBCD(data[3]) <= 31
                && Util.fromBCD(data[4]) >= 1 && Util.fromBCD(data[4]) <= 12 && data[5] <= 6;
        }

        /// <summary>
        /// A packet is the offset, the file length and bytes. It is taken when it starts a file
        /// (offset 0) or goes on from a byte already received; the reply is the next offset.
        /// </summary>
        Reply TakePacket(int cmd, byte[] data)
        {
            if (data.Length <= 8)
                return new Reply(EncoderStandIn.cStatusRefused);
            int offset = (int)Util.uint32_from_LE(data, 0);
            int total = (int)Util.uint32_from_LE(data, 4);
            bool bootFile = (cmd & 0x0F) == 6;
            if (offset == 0)
            {
                mIncoming = new List<byte>();
                mIncomingCmd = cmd;
            }
            if (bootFile && total != BootFileSize || mIncoming == null || mIncomingCmd != cmd
                || offset > mIncoming.Count || offset + data.Length - 8 > total)
                return new Reply(EncoderStandIn.cStatusRefused);
            mIncoming.RemoveRange(offset, mIncoming.Count - offset);
            mIncoming.AddRange(data.Skip(8));
            if (mIncoming.Count == total)
            {
                if (bootFile)
                    Firmware = mIncoming.ToArray();
                else
                    Files.Add(mIncoming.ToArray());
            }
            byte[] next = new byte[4];
            Util.uint32_to_LE((uint)mIncoming.Count, next, 0);
            return Done(next);
        }

        Reply ReadEvents(int byteOffset)
        {
            int count = Math.Max(0, Math.Min(cEventsPerRead * cEventSize, Events.Count - byteOffset));
            return Done(Events.Skip(byteOffset).Take(count).ToArray());
        }

        static Reply Done(byte[] payload, int confirm = cConfirmDone)
        {
            return new Reply(EncoderStandIn.cStatusDone, confirm, payload);
        }
    }
}
