/*
 * Declares read accessors for a fob's name, id, expiry text, config ids and pending-delete value.
 */
using QuadeVan.Models.HW;

namespace QuadeVan.Models.API
{
    /// <summary>
    /// Represents a slave fob.
    /// </summary>
    public interface IFobMeta
    {
        string GetFobName();
        int GetFobId();
        
        string GetFobExpires();

        int GetFobConfigId();

        int GetServerConfigId();
        int GetPendingDelete();
    }
}
