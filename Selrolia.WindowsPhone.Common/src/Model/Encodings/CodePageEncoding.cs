/*
 * Wraps a platform code-page encoding so that a fixed single-byte charset becomes its own Encoding
 * subclass. Subclasses pass only their code page to the constructor. Each override below forwards
 * to the wrapped instance, which is fetched once per object.
 */
using System.Text;

namespace Selrolia.WindowsPhone.Model.Encodings
{
    /// <summary>
    /// A single-byte encoding that feeds declare in their charset, taken from the
    /// code page encodings the platform provides.
    /// </summary>
    public abstract class CodePageEncoding : Encoding
    {
        private readonly Encoding encoding;

        protected CodePageEncoding(int codePage)
        {
            // The wrapped encoding comes from CodePagesEncodingProvider, and every forwarding
            // member below reads this one field.
            encoding = CodePagesEncodingProvider.Instance.GetEncoding(codePage);
        }

        /// <summary>
        /// WebName is the only naming member forwarded here; other Encoding properties keep the
        /// base class's values.
        /// </summary>
        public override string WebName
        {
            get { return encoding.WebName; }
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return encoding.GetByteCount(chars, index, count);
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return encoding.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
        }

        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return encoding.GetCharCount(bytes, index, count);
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            return encoding.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        }

        /// <summary>
        /// Maximum counts come from the wrapped encoding, so buffers sized with them fit its actual
        /// output.
        /// </summary>
        public override int GetMaxByteCount(int charCount)
        {
            return encoding.GetMaxByteCount(charCount);
        }

        public override int GetMaxCharCount(int byteCount)
        {
            return encoding.GetMaxCharCount(byteCount);
        }
    }
}
