/*
 * Reads one CSV record at a time from a TextReader. It handles quoted fields, doubled quotes
 * inside quotes, and the line ends CR, LF, CRLF and LFCR. SplitCsvLine reads the first character,
 * then alternates two steps. ReadCsvField fills the caller's buffer and returns the character that
 * ended the field. ProgressToNextField consumes the separator or line end and decides whether
 * another field follows. The caller supplies the output list and StringBuilder, which are cleared
 * and reused on each call. With throwOnFormatErrors, stray characters raise CsvReaderException;
 * otherwise they are kept or skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Annotations;

namespace Ellevo.Connectivity.AvalancheClient
{
    public class CsvReaderException : ApplicationException
    {
        public CsvReaderException(string message)
            : base(message)
        {
        }
    }

    [PublicAPI]
    public static class CsvParser
    {
        public const char CommaSeparator = ',';
        public const char Quote = '"';

        private static bool IsNewLineChar(char ch)
        {
            return ch == '\n' || ch == '\r';
        }

        private static char? Read(TextReader reader)
        {
            int ret = reader.Read();

            // Reader's -1 end marker becomes null, which every caller tests for end of input.
            return ret >= 0 ? (char)ret : null;
        }

        private static char? Peek(TextReader reader)
        {
            int ret = reader.Peek();

            return ret >= 0 ? (char)ret : null;
        }

        private static char? TryReadFollowupNewLineChar(TextReader reader, char ch)
        {
            // && binds tighter than ||, so only the pairs CR+LF or LF+CR are read as one line end;
            // the second character is consumed.
            if (ch == '\r' && Peek(reader) == '\n' || ch == '\n' && Peek(reader) == '\r')
            {
                return Read(reader);
            }

            return null;
        }

        /// <summary>
        /// Returns true if another field follows on this line. It returns false if the line ended
        /// and more input remains, and null if input ended. For example, "a," at end of input gives
        /// null, so no trailing empty field is added.
        /// </summary>
        private static bool? ProgressToNextField(TextReader reader, char? ch, char separator, bool throwOnFormatErrors)
        {
            while (ch != null)
            {
                if (ch.Value == separator)
                {
                    if (Peek(reader) != null)
                    {
                        return true;
                    }

                    return null;
                }

                if (IsNewLineChar(ch.Value))
                {
                    _ = TryReadFollowupNewLineChar(reader, ch.Value);

                    if (Peek(reader) != null)
                    {
                        return false;
                    }

                    return null;
                }

                if (throwOnFormatErrors && !char.IsWhiteSpace(ch.Value))
                {
                    throw new CsvReaderException("Unexpected non-whitespace character in CSV line.");
                }

                ch = Read(reader);
            }

            return null;
        }

        private static char? ReadCsvField(TextReader reader, char firstChar, StringBuilder buffer, char separator, bool throwOnFormatErrors)
        {
            _ = buffer.Clear();

            bool inQuoted = false;
            // Stays true while every character read so far is whitespace, so a quote after leading
            // blanks still opens a quoted field.
            bool firstChars = char.IsWhiteSpace(firstChar);

            for (char? ch = firstChar; ch.HasValue; firstChars &= char.IsWhiteSpace(ch.Value), ch = Read(reader))
            {
                if (inQuoted)
                {
                    if (ch.Value == Quote)
                    {
                        // Inside quotes, "" yields one literal quote. Separators and line breaks
                        // inside quotes are kept as text.
                        if ((ch = Read(reader)) != null && ch.Value == Quote)
                        {
                            _ = buffer.Append(ch.Value);
                            continue;
                        }

                        // After the closing quote, characters up to the separator or line end are
                        // skipped. For example, "ab"cd gives ab when not strict.
                        while (ch != null && ch.Value != separator && !IsNewLineChar(ch.Value))
                        {
                            if (throwOnFormatErrors && !char.IsWhiteSpace(ch.Value))
                            {
                                throw new CsvReaderException("Unexpected non-whitespace character in CSV line.");
                            }

                            ch = Read(reader);
                        }

                        return ch;
                    }

                    _ = buffer.Append(ch);
                }
                else
                {
                    if (ch.Value == separator || IsNewLineChar(ch.Value))
                    {
                        return ch;
                    }

                    if (ch.Value == Quote)
                    {
                        // Leading whitespace before an opening quote is dropped by the Clear.
                        if (buffer.Length <= 0 | firstChars)
                        {
                            _ = buffer.Clear();
                            inQuoted = true;
                        }
                        else
                        {
                            if (throwOnFormatErrors)
                            {
                                throw new CsvReaderException("Invalid position for quote character in CSV line.");
                            }

                            // A quote in the middle of an unquoted field, as in ab"c, is kept
                            // literally when not strict.
                            _ = buffer.Append(ch.Value);
                        }
                    }
                    else
                    {
                        // Unquoted fields keep their whitespace: "a , b" yields "a " and " b".
                        _ = buffer.Append(ch.Value);
                    }
                }
            }

            // End of input ended the field. An unclosed quoted field keeps what was read so far.
            return null;
        }

        public static bool SplitCsvLine(TextReader reader, IList<string> fieldValues, StringBuilder stringBuffer,
            char separator = CommaSeparator, bool throwOnFormatErrors = false, bool skipEmpty = false)
        {
            fieldValues.Clear();

            char? ch = Read(reader);

            if (ch == null)
            {
                // Returns false only when the reader was already at end of input.
                return false;
            }

            if (IsNewLineChar(ch.Value))
            {
                _ = TryReadFollowupNewLineChar(reader, ch.Value);
                // A blank line returns true with an empty field list.
                return true;
            }

            while (ch != null)
            {
                ch = ReadCsvField(reader, ch.Value, stringBuffer, separator, throwOnFormatErrors);

                // With skipEmpty, empty fields are omitted, including a quoted "".
                if (!skipEmpty || stringBuffer.Length > 0)
                {
                    fieldValues.Add(stringBuffer.ToString());
                }

                if (ProgressToNextField(reader, ch, separator, throwOnFormatErrors) != true)
                {
                    break;
                }

                // The separator was consumed; this reads the first character of the next field.
                ch = Read(reader);
            }

            return true;
        }
    }
}
