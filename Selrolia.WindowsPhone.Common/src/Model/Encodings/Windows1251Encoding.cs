/*
 * Fixes the wrapped code page to 1251 through the CodePageEncoding constructor.
 */
namespace Selrolia.WindowsPhone.Model.Encodings
{
    public class Windows1251Encoding : CodePageEncoding
    {
        public Windows1251Encoding()
            : base(1251)
        {
        }
    }
}
