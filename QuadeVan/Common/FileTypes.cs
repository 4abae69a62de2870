/*
 * Named file type codes with explicit numbers that are not contiguous.
 */
namespace QuadeVan.Common
{
    public enum FileTypes
    {
        HOLIDAYS = 4,
        SCHEDULES = 5,
        ACCESSLIST = 7,
        LOSTFOBS = 8,
        MANUALFOBS = 9,
    }
}
