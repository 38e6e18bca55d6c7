/*
 * An exception type for theme errors that carries a message and an optional inner exception.
 */
using System;

namespace Ellevo.Theming
{
	public class ThemeException : Exception
	{
		public ThemeException(string message)
			: base(message)
		{
		}

		public ThemeException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
