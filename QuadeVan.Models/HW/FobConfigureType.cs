/*
 * Decodes a fob's configuration block into public fields, reading multi-byte values little-endian
 * at fixed offsets. The operation word at offset 16 is split into named flags by FobOperationBits,
 * and isMaster answers from one of them. The 8-byte device ID at offset 0 is kept as a
 * FenmenexLongId and handed out by getFobID. FobInfo wraps this object together with the decoded
 * status block.
 */
using QuadeVan.Models.Helpers;
using System;

namespace QuadeVan.Models.HW
{
    public class FobConfigureType : IConfigure
    {
        public FenmenexLongId vid;
        public uint accessID;
        public int familyCode;
        public FobOperationBits opMode;
        public byte[] masterPW;
        public short numHolidays, numLockIDs;
        public byte fobSWV, fobBuild, knobSWV, knobBuild, lockSWV, lockBuild;
        public short numPasswords, eventPtr, numSchedules, numGroupIDs;
        /// <summary>
        /// The array is created with eight slots before the constructor body runs, and the loop
        /// below fills all eight.
        /// </summary>
        public int[] groupIDs = new int[8];
        public byte baseYear, TZ;
        public int configID;
        public byte numDSTDates;

        /// <summary>
        /// Offsets 0 to 84 are read, so the array must hold at least 85 bytes. The 16-bit counts
        /// are cast to short, so a raw value above 32767 reads as negative.
        /// </summary>
        public FobConfigureType(byte[] configureBytes)
        {
            // The 8-byte device ID at offset 0 is read by FenmenexLongId.
            vid = new FenmenexLongId(configureBytes, 0);
            accessID = Util.uint32_from_LE(configureBytes, 8);
            familyCode = (int)Util.uint32_from_LE(configureBytes, 12);
            opMode = new FobOperationBits((int)Util.uint32_from_LE(configureBytes, 16));
            masterPW = new byte[8];
            // masterPW gets its own 8-byte array, filled from offsets 20 to 27, so later changes
            // to configureBytes do not reach it.
            Array.Copy(configureBytes, 20, masterPW, 0, 8);
            numHolidays = (short)Util.uint16_from_LE(configureBytes, 28);
            numLockIDs = (short)Util.uint16_from_LE(configureBytes, 30);
            fobSWV = configureBytes[32];
            fobBuild = configureBytes[33];
            knobSWV = configureBytes[34];
            knobBuild = configureBytes[35];
            lockSWV = configureBytes[36];
            lockBuild = configureBytes[37];
            numPasswords = (short)Util.uint16_from_LE(configureBytes, 38);
            eventPtr = (short)Util.uint16_from_LE(configureBytes, 40);
            numSchedules = (short)Util.uint16_from_LE(configureBytes, 42);
            numGroupIDs = (short)Util.uint16_from_LE(configureBytes, 44);
            baseYear = configureBytes[46];
            TZ = configureBytes[47];
            // Group IDs fill offsets 48 to 79 at four bytes each; for example, i = 2 reads offset
            // 56. All eight are read whatever numGroupIDs holds.
            for (int i = 0; i < 8; ++i)
            {
                groupIDs[i] = (int)Util.uint32_from_LE(configureBytes, 48 + 4 * i);
            }
            configID = (int)Util.uint32_from_LE(configureBytes, 80);
            numDSTDates = configureBytes[84];
        }

        /// <summary>
        /// Returns the same FenmenexLongId instance held in vid.
        /// </summary>
        public FenmenexLongId getFobID()
        {
            return vid;
        }
        /// <summary>
        /// Throws when opMode is null. The constructor always sets opMode, so this happens only if
        /// the public field is cleared afterwards.
        /// </summary>
        public bool isMaster()
        {
            if (opMode == null)
            {
                throw new Exception("No fob info retrieved");
            }
            return opMode.isMaster;
        }
    }
}
