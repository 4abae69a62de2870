/*
 * Decodes a knob's configuration block: the 8-byte ID at offset 0, and the operation word at
 * offset 8, which is split by KnobOperationBits. getKnobID returns that same vid object.
 */
using QuadeVan.Models.Helpers;

namespace QuadeVan.Models.HW
{
    public class KnobConfigureType : IConfigure
    {
        public FenmenexLongId vid;
        public KnobOperationBits opMode;

        public KnobConfigureType(byte[] configureBytes)
        {
            vid = new FenmenexLongId(configureBytes, 0);
            opMode = new KnobOperationBits((int)Util.uint32_from_LE(configureBytes, 8));
        }

        public FenmenexLongId getKnobID()
        {
            return vid;
        }
    }
}
