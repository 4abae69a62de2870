/*
 * Holds one lock from the customer side and exposes it through ILockMeta. The getters map the lock
 * name, ID, both config IDs and the pending-delete value, plus the battery replacement date and
 * the added date. Each date is kept in two forms, a display string and a long timestamp. The two
 * setters write the battery string and timestamp separately, and nothing here keeps them in step,
 * so updating one leaves the other as it was.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.API
{
    public class CustomerLockMeta : ILockMeta
    {
        public int LockID { get; set; }

        public string LockOwner { get; set; }

        public string LockName { get; set; }

        public string LockSerial { get; set; }

        public int LockAdminID { get; set; }

        /// <summary>
        /// IsPadlock is an int rather than a bool, and no getter exposes it.
        /// </summary>
        public int IsPadlock { get; set; }

        public int PendingDelete { get; set; }

        /// <summary>
        /// GetServerConfigId and GetLockConfigId return these two values separately, so any
        /// comparison between them is left to callers.
        /// </summary>
        public int ServerConfigID { get; set; }

        public int LockConfigID { get; set; }

        public bool LockNeedsUpdate { get; set; }

        public string LockImage { get; set; }

        public string BatteryLastReplaced { get; set; }

        public long BatteryLastReplacedTs { get; set; }

        public string DateAdded { get; set; }

        public long DateAddedTs { get; set; }

        public string GetLockName()
        {
            return LockName;
        }

        public int GetLockId()
        {
            return LockID;
        }

        public int GetLockConfigId()
        {
            return LockConfigID;
        }

        public int GetServerConfigId()
        {
            return ServerConfigID;
        }

        public int GetPendingDelete()
        {
            return PendingDelete;
        }

        public string GetBatteryLastChangedDate()
        {
            return BatteryLastReplaced;
        }

        public long GetBatteryLastChangedDateTs()
        {
            return BatteryLastReplacedTs;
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
            BatteryLastReplacedTs = dateBatteryReplacedTs;
        }

        public void SetDateLastReplaced(string dateBatteryReplaced)
        {
            BatteryLastReplaced = dateBatteryReplaced;
        }
    }
}
