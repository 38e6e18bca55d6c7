using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Xml;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// A custom text reader that removes invalid XML characters.
    /// </summary>
    public class XmlSafeTextReader : TextReader
    {
        /// <summary>
        /// The default replacement character.
        /// </summary>
        public const char DefaultReplacementChar = '\uFFFD';

        private readonly TextReader _reader;
        private readonly char _replacementChar;
        private bool _afterHighSurrogate;

        static XmlSafeTextReader()
        {
            // programmer's test to see if user's change is valid
            CheckReplacementCharValidity(DefaultReplacementChar);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlSafeTextReader" /> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="stream" /> is <c>null</c>.</exception>
        public XmlSafeTextReader(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            _reader = new StreamReader(stream, Encoding.UTF8);
            _replacementChar = DefaultReplacementChar;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlSafeTextReader" /> class
        /// with a custom replacement character.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="replacementChar">The replacement character.</param>
        /// <exception cref="ArgumentNullException"><paramref name="stream" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="replacementChar" /> is not accepted by
        /// <see cref="M:XmlConvert.IsXmlChar(System.Char)">XmlConvert.IsXmlChar(replacementChar)</see>.
        /// </exception>
        public XmlSafeTextReader(Stream stream, char replacementChar)
            : this(stream)
        {
            CheckReplacementCharValidity(replacementChar);
            _replacementChar = replacementChar;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlSafeTextReader" /> class.
        /// </summary>
        /// <param name="reader">The text reader.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader" /> is <c>null</c>.</exception>
        public XmlSafeTextReader(TextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            _reader = reader;
            _replacementChar = DefaultReplacementChar;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlSafeTextReader" /> class
        /// with a custom replacement character.
        /// </summary>
        /// <param name="reader">The text reader.</param>
        /// <param name="replacementChar">The replacement character.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="replacementChar" /> is not accepted by
        /// <see cref="M:XmlConvert.IsXmlChar(System.Char)">XmlConvert.IsXmlChar(replacementChar)</see>.
        /// </exception>
        public XmlSafeTextReader(TextReader reader, char replacementChar)
            : this(reader)
        {
            CheckReplacementCharValidity(replacementChar);
            _replacementChar = replacementChar;
        }

        /// <summary>
        /// Filters the XML safe character.
        /// </summary>
        /// <param name="ch">The character to filter.</param>
        /// <returns>-1 if <paramref name="ch"/> is -1, <paramref name="ch"/> if <paramref name="ch"/> is a valid XML character or the replacement character.</returns>
        private int FilterXmlSafeChar(int ch)
        {
            // not filtering EOF (-1)
            if (ch == -1)
                return -1;

            // is character valid XML? (see https://msdn.microsoft.com/en-us/library/system.xml.xmlconvert.isxmlchar)
            // if not: replace with the replacement character
            return XmlConvert.IsXmlChar((char) ch) ? ch : _replacementChar;
        }

        /// <summary>
        /// Reads the next character without changing the state of the reader or the character source.
        /// Returns the next available character without actually reading it from the input stream.
        /// </summary>
        /// <returns>An integer representing the next character to be read, or -1 if no more characters are available.</returns>
        public override int Peek()
        {
            int ch = _reader.Peek();
            if (ch != -1 && (char.IsHighSurrogate((char) ch) || (_afterHighSurrogate && char.IsLowSurrogate((char) ch))))
                return ch;
            return FilterXmlSafeChar(ch);
        }

        /// <summary>
        /// Reads the next character from the input string and advances the character position by one character.
        /// </summary>
        /// <returns>The next character from the input string, or -1 if no more characters are available.</returns>
        public override int Read()
        {
            int ch = _reader.Read();
            bool afterHigh = _afterHighSurrogate;
            _afterHighSurrogate = false;
            if (ch == -1)
                return -1;
            // a surrogate pair is kept whole when both halves are present
            if (afterHigh && char.IsLowSurrogate((char) ch))
                return ch;
            if (char.IsHighSurrogate((char) ch))
            {
                int next = _reader.Peek();
                if (next != -1 && char.IsLowSurrogate((char) next))
                {
                    _afterHighSurrogate = true;
                    return ch;
                }
            }
            return FilterXmlSafeChar(ch);
        }

        /// <summary>
        /// Unless <paramref name="disposing"/> is false, releases all resources used by the <see cref="T:System.IO.TextReader" /> object.
        /// </summary>
        /// <param name="disposing"><c>false</c> if this method is called by the public <see cref="M:System.IO.TextReader.Dispose" />
        /// method; otherwise, <c>true</c>.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _reader.Dispose();
            }
        }

        /// <summary>
        /// Tests the validity of <paramref name="replacementChar"/> by calling
        /// <see cref="M:XmlConvert.IsXmlChar(System.Char)">XmlConvert.IsXmlChar(replacementChar)</see>.
        /// </summary>
        /// <param name="replacementChar">The replacement character.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="replacementChar" /> is not accepted by
        /// <see cref="M:XmlConvert.IsXmlChar(System.Char)">XmlConvert.IsXmlChar(replacementChar).</see>
        /// </exception>
        [SuppressMessage("ReSharper", "RedundantNameQualifier")]
        private static void CheckReplacementCharValidity(char replacementChar)
        {
            if (!XmlConvert.IsXmlChar(replacementChar))
            {
                throw new ArgumentException("Replacement character for XmlSafeTextReader must be a valid XML character.", nameof(replacementChar));
            }
        }
    }
}
