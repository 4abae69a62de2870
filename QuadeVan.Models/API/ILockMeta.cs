/*
 * Declares accessors for a lock's name, ids, pending-delete value, and its added and
 * battery-change dates, each date as a string and a long.
 */
using QuadeVan.Models.HW;

namespace QuadeVan.Models.API
{
    public interface ILockMeta
    {
        string GetLockName();
        
        int GetLockId();
        int GetLockConfigId();
        int GetServerConfigId();
        int GetPendingDelete();
        string GetBatteryLastChangedDate();

        string GetAddedDate();

        long GetAddedDateTs();

        long GetBatteryLastChangedDateTs();

        /// <summary>
        /// Only the battery-replacement date has setters here.
        /// </summary>
        void SetDateLastReplacedTs(long dateBatteryReplacedTs);

        void SetDateLastReplaced(string dateBatteryReplaced);
    }
}
