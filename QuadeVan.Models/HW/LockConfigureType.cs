/*
 * Decodes a lock's configuration block into public fields read little-endian at fixed offsets,
 * with a layout that depends on the device ID. The ID at offset 0 is read first because every
 * later branch asks it whether the lock is a Flash Box or a DalvoTor. That answer decides the
 * operation-bit layout, the meaning of offset 44, where decoding stops and what bytes 111 onward
 * hold. LockInfo wraps the result together with the status block.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class LockConfigureType : IConfigure
    {
        public FenmenexLongId vid;
        public uint accessID;
        public int familyCode;
        public LockOperationBits opMode;
        public byte[] masterPW;
        public uint keycodeFileSize, keycodeFileID;
        public short maxBackKC, maxForwardKC, numFobIDs, eventInfoPtr, numFobSingleIDs, numFobGroupIDs;
        public uint[] groupIDs = new uint[8];
        public short numLostFobIDs, numPasswords, numSchedules, numHolidays;
        public byte baseYear, TZ, numDSTDates;
        public short doorHall, knobHall, motorHall;
        public byte kcDeviceSize, kcFlashingSize, kcRollingSize, fobIDSector;
        public int kcRollTime;
        public uint masterFobID;
        public int configID;
        public byte[] masterFobIDBytes;
        public byte kcrMode;
        public long knobAccessID;
        public int kcParam;
        public short openTime, doorHallR;

        /// <summary>
        /// Offsets 0 to 59 are read for every lock, so the array must hold at least 60 bytes before
        /// the size rules described further down apply.
        /// </summary>
        public LockConfigureType(byte[] configureBytes)
        {
            vid = new FenmenexLongId(configureBytes, 0);
            accessID = Util.uint32_from_LE(configureBytes, 8);
            familyCode = (int)Util.uint32_from_LE(configureBytes, 12);
            // The Flash Box test picks the LockOperationBits layout. Any ID that is not a Flash
            // Box gets the DalvoTor layout, whether or not it is a DalvoTor.
            opMode = new LockOperationBits((int)Util.uint32_from_LE(configureBytes, 16), vid.IsFlashBoxId());
            masterPW = new byte[8];
            Array.Copy(configureBytes, 20, masterPW, 0, 8);
            keycodeFileSize = Util.uint32_from_LE(configureBytes, 28);
            keycodeFileID = Util.uint32_from_LE(configureBytes, 32);
            maxBackKC = (short)Util.uint16_from_LE(configureBytes, 36);
            maxForwardKC = (short)Util.uint16_from_LE(configureBytes, 38);
            numFobIDs = (short)Util.uint16_from_LE(configureBytes, 40);
            eventInfoPtr = (short)Util.uint16_from_LE(configureBytes, 42);
            // Offset 44 holds knobHall on a DalvoTor and doorHall on any other lock.
            if (vid.IsDalvoTorId())
            {
                knobHall = (short)Util.uint16_from_LE(configureBytes, 44);
            }
            else
            {
                doorHall = (short)Util.uint16_from_LE(configureBytes, 44);
            }
            motorHall = (short)Util.uint16_from_LE(configureBytes, 46);
            kcDeviceSize = configureBytes[48];
            kcFlashingSize = configureBytes[49];
            kcRollingSize = configureBytes[50];

            fobIDSector = configureBytes[51];
            kcRollTime = (int)Util.uint32_from_LE(configureBytes, 52);
            // masterFobID and masterFobIDBytes hold the same four bytes at offsets 56 to 59, once
            // as a little-endian number and once raw.
            masterFobID = Util.uint32_from_LE(configureBytes, 56);
            masterFobIDBytes = new byte[4];
            Array.Copy(configureBytes, 56, masterFobIDBytes, 0, 4);

            // A DalvoTor with firmware below 300 stops here, so only the first 60 bytes are
            // needed. The fields after this point stay zero.
            if (vid.IsDalvoTorId() && vid.getFWDecimal() < 300)
            {
                return;
            }

            // From this point the block must hold at least 111 bytes: 116 for a Flash Box and 118
            // for a DalvoTor.
            for (int i = 0; i < 8; ++i)
            {
                // Group IDs fill offsets 60 to 91 at four bytes each; i = 7 reads offset 88.
                groupIDs[i] = Util.uint32_from_LE(configureBytes, 60 + 4 * i);
            }
            numFobSingleIDs = (short)Util.uint16_from_LE(configureBytes, 92);
            numFobGroupIDs = (short)Util.uint16_from_LE(configureBytes, 94);

            numLostFobIDs = (short)Util.uint16_from_LE(configureBytes, 96);
            numPasswords = (short)Util.uint16_from_LE(configureBytes, 98);

            baseYear = configureBytes[100];
            TZ = configureBytes[101];
            numSchedules = (short)Util.uint16_from_LE(configureBytes, 102);
            configID = (int)Util.uint32_from_LE(configureBytes, 104);

            numHolidays = (short)Util.uint16_from_LE(configureBytes, 108);
            numDSTDates = configureBytes[110];
            // Bytes 111 onward mean different things on a DalvoTor and a Flash Box. Other ID
            // types read neither set.
            if (vid.IsDalvoTorId())
            {
                // knobAccessID is a long that holds an unsigned 32-bit read, so it is never
                // negative.
                kcrMode = configureBytes[111];
                knobAccessID = Util.uint32_from_LE(configureBytes, 112);
                // kcParam keeps the full 16-bit value as an int, unlike the short fields above,
                // which turn negative above 32767.
                kcParam = Util.uint16_from_LE(configureBytes, 116);
            }
            else if(vid.IsFlashBoxId())
            {
                // The Flash Box branch starts at offset 112, so offset 111 is read only on a
                // DalvoTor.
                openTime = (short)Util.uint16_from_LE(configureBytes, 112);
                doorHallR = (short)Util.uint16_from_LE(configureBytes, 114);
            }
        }

        /// <summary>
        /// Returns the vid object itself; LockInfo.IsPadlock builds its short ID through this.
        /// </summary>
        public FenmenexLongId getLockID()
        {
            return vid;
        }
    }
}
