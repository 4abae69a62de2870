/*
 * Declares an empty internal model class with no members.
 */
namespace QuadeVan.Models
{
    class LockFirmware
    {

    }
}
