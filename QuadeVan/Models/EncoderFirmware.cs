/*
 * Defines an empty model with only a parameterless constructor.
 */
namespace QuadeVan.Models
{
    public class EncoderFirmware
    {
    
        #region CONSTRUCTORS

        public EncoderFirmware()
        {

        }

        #endregion
    }
}
