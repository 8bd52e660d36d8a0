/*
 * Fixes the wrapped code page to 28605 through the CodePageEncoding constructor.
 */
namespace Selrolia.WindowsPhone.Model.Encodings
{
    public class Iso885915Encoding : CodePageEncoding
    {
        public Iso885915Encoding()
            : base(28605)
        {
        }
    }
}
