using System.IO;
using System.Text;

namespace ImageDiags
{
    /// <summary>
    /// A StringWriter that reports the encoding it is given.
    /// </summary>
    public class CustomEncodedStringWriter : StringWriter
    {
        private readonly Encoding encoding;

        public CustomEncodedStringWriter(StringBuilder sb, Encoding encoding)
            : base(sb)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }
}
