/*
 * Holds user profile fields as settable properties, with ProgramType defaulting to 0 and one
 * derived reseller flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadeVan.Models.API
{
    public class UserMeta
    {
        public string FirstName { get; set; }
        public int HasMasterFob { get; set; }
        public int Account { get; set; }
        public string Timezone { get; set; }
        public int ProgramType { get; set; } = 0;
        public string ModuleProgram { get; set; }
        public bool isReseller { get; set; }
        public bool isResellerAssistant { get; set; }
        /// <summary>
        /// True if either reseller flag is set, e.g. isReseller false and isResellerAssistant true
        /// gives true; recomputed on each read.
        /// </summary>
        public bool IsResellerType { get { return isReseller || isResellerAssistant; } }
        public bool MasterServiceAgreement { get; set; }
    }
}
