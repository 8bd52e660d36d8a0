/*
 * Fixes the wrapped code page to 1250 through the CodePageEncoding constructor.
 */
namespace Selrolia.WindowsPhone.Model.Encodings
{
    public class Windows1250Encoding : CodePageEncoding
    {
        public Windows1250Encoding()
            : base(1250)
        {
        }
    }
}
