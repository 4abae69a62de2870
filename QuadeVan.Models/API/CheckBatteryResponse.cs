/*
 * Carries event counts and the battery replacement date as both a timestamp and text.
 */
namespace QuadeVan.Models.API
{
    public class CheckBatteryResponse
    {
        public int NumOpenCloseEvents { get; set; }

        public int TotalEvents { get; set; }

        public long DateBatteryReplacedTs { get; set; }

        public string DateBatteryReplaced { get; set; }
    }
}
