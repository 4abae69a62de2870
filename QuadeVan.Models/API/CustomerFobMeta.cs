/*
 * Holds one fob from the customer side and exposes it through IFobMeta, whose getters map its
 * name, ID, expiry date, config IDs and pending-delete value. GetFobExpires returns only
 * FobExpireDate, so FobExpireTime and FobExpires stay outside that view. Code written against
 * IFobMeta can treat this type and FobMeta alike.
 */
namespace QuadeVan.Models.API
{
    public class CustomerFobMeta : IFobMeta
    {
        public int FobID { get; set; }

        public bool HasOwner { get; set; }

        public string FobAdmin { get; set; }

        public int FobAdminID { get; set; }

        public string FobSerial { get; set; }

        public string FobOwner { get; set; }

        public string FobName { get; set; }

        public int FobOwnerID { get; set; }

        public bool FobNeedsUpdate { get; set; }

        public int FobExpires { get; set; }

        public string FobExpireDate { get; set; }

        public string FobExpireTime { get; set; }

        /// <summary>
        /// PendingDelete is an int rather than a bool, and GetPendingDelete passes it through
        /// unchanged.
        /// </summary>
        public int PendingDelete { get; set; }

        public int FobConfigID { get; set; }

        public int ServerConfigID { get; set; }

        public string GetFobName()
        {
            return FobName;
        }

        public int GetFobId()
        {
            return FobID;
        }

        public string GetFobExpires()
        {
            return FobExpireDate;
        }

        public int GetFobConfigId()
        {
            return FobConfigID;
        }

        /// <summary>
        /// A config change is pending while this differs from FobConfigID.
        /// </summary>
        public int GetServerConfigId()
        {
            return ServerConfigID;
        }

        public int GetPendingDelete()
        {
            return PendingDelete;
        }
    }
}
