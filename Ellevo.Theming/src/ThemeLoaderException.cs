using System;
using System.Xml;


namespace Ellevo.Theming
{
	/// <summary>
	/// Theme <see cref="Exception"/> that can contain parse information (line and position in Theme XML definition .XML file).
	/// </summary>
	public class ThemeLoaderException : ThemeException
	{
		///////////////////////////////////////////////////////////////////////
		// Property/Properties

		/// <summary>
		/// Report problem line number, or -1 if not applicable.
		/// </summary>
		public int LineNumber { get; }

		/// <summary>
		/// Report problem line position, or -1 if not applicable.
		/// </summary>
		public int LinePosition { get; }


		///////////////////////////////////////////////////////////////////////
		// Constructor(s)

		/// <summary>
		/// Creates instance of <see cref="ThemeException"/> with specified error message.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public ThemeLoaderException(string message) : this(message, -1, -1)
		{
		}

		/// <summary>
		/// Creates instance of <see cref="ThemeException"/> with specified error message and error line number.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="lineNumber">Optional line number where error takes place (-1 if not applicable).</param>
		public ThemeLoaderException(string message, int lineNumber) : this(message, lineNumber, -1)
		{
		}

		/// <summary>
		/// Creates instance of <see cref="ThemeException"/> with specified error message, error line number and error line position.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="lineNumber">Optional line number where error takes place (-1 if not applicable).</param>
		/// <param name="linePosition">Optional line position where error takes place (-1 if not applicable).</param>
		public ThemeLoaderException(string message, int lineNumber, int linePosition) : base(message)
		{
			// A value of -1 means the position is unknown; HasLineInfo checks only the line
			// number.
			LineNumber = lineNumber;
			LinePosition = linePosition;
		}

		/// <summary>
		/// Creates instance of <see cref="ThemeException"/> with specified error message and inner <see cref="Exception"/>.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">Exception that is being wrapped by this exception.</param>
		public ThemeLoaderException(string message, Exception innerException) : this(message, -1, -1, innerException)
		{
		}

		/// <summary>
		/// Creates instance of <see cref="ThemeException"/> with specified error message, inner <see cref="Exception"/> and error line number.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="lineNumber">Optional line number where error takes place (-1 if not applicable).</param>
		/// <param name="innerException">Exception that is being wrapped by this exception.</param>
		public ThemeLoaderException(string message, int lineNumber, Exception innerException) : this(message, lineNumber, -1, innerException)
		{
		}

		/// <summary>
		/// Creates instance of <see cref="ThemeLoaderException"/> with specified error message, inner <see cref="Exception"/>,
		/// error line number and error line position.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="lineNumber">Optional line number where error takes place (-1 if not applicable).</param>
		/// <param name="linePosition">Optional line position where error takes place (-1 if not applicable).</param>
		/// <param name="innerException">Exception that is being wrapped by this exception.</param>
		public ThemeLoaderException(string message, int lineNumber, int linePosition, Exception innerException) : base(message, innerException)
		{
			// Keep these assignments in step with the constructor above, which has no inner
			// exception.
			LineNumber = lineNumber;
			LinePosition = linePosition;
		}


		///////////////////////////////////////////////////////////////////////
		// Other Method(s)/Function(s)

		/// <summary>
		/// <c>True</c> if <see cref="LineNumber"/> is not -1.
		/// </summary>
		public bool HasLineInfo => LineNumber >= 0;
	}


	/// <summary>
	/// Utility methods for <see cref="ThemeLoaderException"/>.
	/// </summary>
	public static class ThemeLoaderExceptionHelper
	{
		/// <summary>
		/// Creates new <see cref="ThemeLoaderException"/> with line and position information specified in <paramref name="lineInfo"/>
		/// (<see cref="System.Xml.Linq.XElement"/> or <see cref="System.Xml.Linq.XAttribute"/>).
		/// </summary>
		/// <param name="message"><see cref="ThemeLoaderException"/> error message.</param>
		/// <param name="lineInfo"><see cref="IXmlLineInfo"/> that contains line and position information.</param>
		/// <returns></returns>
		public static ThemeLoaderException FromNode(string message, IXmlLineInfo lineInfo)
		{
			// The location is appended to the message text and also stored in the properties.
			// Without line info, only a period is added.
			return lineInfo != null && lineInfo.HasLineInfo()
				? new ThemeLoaderException($"{message} (at line: {lineInfo.LineNumber}; pos: {lineInfo.LinePosition}).", lineInfo.LineNumber, lineInfo.LinePosition)
				: new ThemeLoaderException($"{message}.");
		}
	}
}
