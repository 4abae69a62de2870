/*
 * Holds one fob with its serial, contact link, access ID and firmware fields, and exposes name,
 * ID, expiry, config IDs and pending delete through IFobMeta. Unlike CustomerFobMeta, its expiry
 * is a single string.
 */
namespace QuadeVan.Models.API
{
    public class FobMeta : IFobMeta
    {
        public int FobId { get; set; }

        public string Name { get; set; }

        public string Serial { get; set; }

        public int ContactId { get; set; }

        public int FobConfigId { get; set; }

        public int ServerConfigId { get; set; }

        public int PendingDelete { get; set; }

        public string Expires { get; set; }

        /// <summary>
        /// AccessId is unsigned, unlike the int IDs around it.
        /// </summary>
        public uint AccessId { get; set; }

        public int Swv { get; set; }

        public int Build { get; set; }

        public string GetFobName()
        {
            return Name;
        }

        public int GetFobId()
        {
            return FobId;
        }

        public string GetFobExpires()
        {
            return Expires;
        }

        public int GetFobConfigId()
        {
            return FobConfigId;
        }

        public int GetServerConfigId()
        {
            return ServerConfigId;
        }

        public int GetPendingDelete()
        {
            return PendingDelete;
        }
    }
}
