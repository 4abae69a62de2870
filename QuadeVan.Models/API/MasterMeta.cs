/*
 * Carries a master fob serial, two byte arrays, a global-config flag and server time text.
 */
using Newtonsoft.Json;

namespace QuadeVan.Models.API
{
    public class MasterMeta
    {
        /// <summary>
        /// MasterFob serial
        /// </summary>
        public string MasterSerial { get; set; }
        public byte[] MasterPW { get; set; }
        public byte[] AccessIDBytes { get; set; }

        public bool IsGlobalConfig { get; set; }

        public string ServerTimeStr { get; set; }

        /// <summary>
        /// Only nulls fail the check: empty arrays pass, and MasterSerial is ignored.
        /// </summary>
        public bool HasData()
        {
            return MasterPW != null && AccessIDBytes != null;
        }
    }
}
