/*
 * Holds one lock with its account, lock and knob firmware versions, access and keycode references,
 * group membership, and battery and added dates, and exposes it through ILockMeta. The getters and
 * setters mirror CustomerLockMeta member for member, so callers can treat either type alike. The
 * battery date lives in DateLastReplaced and DateLastReplacedTs, which the two setters write
 * independently.
 */
using System.Collections.Generic;

namespace QuadeVan.Models.API
{
    public class LockMeta : ILockMeta
    {
        /// <summary>
        /// GroupIds starts as an empty list, so callers can add to it without a null check; the
        /// public setter can still replace it.
        /// </summary>
        public LockMeta()
        {
            GroupIds = new List<uint>();
        }

        public int Account { get; set; }

        public string Name { get; set; }

        public string Serial { get; set; }

        public int LockId { get; set; }

        public string Image { get; set; }

        public int PendingDelete { get; set; }

        public int ServerConfigId { get; set; }

        public int LockConfigId { get; set; }

        public long KeycodePointer { get; set; }

        /// <summary>
        /// AccessID is a long here, while FobMeta.AccessId is a uint.
        /// </summary>
        public long AccessID { get; set; }

        public long FlashcodeFileID { get; set; }

        public bool FlashAccessBeep { get; set; }

        public List<uint> GroupIds { get; set; }

        public bool Programmed { get; set; }

        public int LockSwv { get; set; }

        public int LockBuild { get; set; }

        public int KnobSwv { get; set; }

        public int KnobBuild { get; set; }

        public string DateLastReplaced { get; set; }

        public long DateLastReplacedTs { get; set; }

        public string DateAdded { get; set; }

        public long DateAddedTs { get; set; }

        public string GetLockName()
        {
            return Name;
        }

        public int GetLockId()
        {
            return LockId;
        }

        public int GetLockConfigId()
        {
            return LockConfigId;
        }

        public int GetServerConfigId()
        {
            return ServerConfigId;
        }

        public int GetPendingDelete()
        {
            return PendingDelete;
        }

        public string GetBatteryLastChangedDate()
        {
            return DateLastReplaced;
        }

        public long GetBatteryLastChangedDateTs()
        {
            return DateLastReplacedTs;
        }

        public string GetAddedDate()
        {
            return DateAdded;
        }

        public long GetAddedDateTs()
        {
            return DateAddedTs;
        }

        public void SetDateLastReplacedTs(long dateBatteryReplacedTs)
        {
            DateLastReplacedTs = dateBatteryReplacedTs;
        }

        public void SetDateLastReplaced(string dateBatteryReplaced)
        {
            DateLastReplaced = dateBatteryReplaced;
        }
    }
}
