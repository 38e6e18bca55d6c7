/*
 * Carries a free-text comment as a parameter that leaves no trace in rendered output:
 * RenderToString writes nothing and ToString returns an empty string. Serialize, by contrast,
 * returns the stored comment text.
 */
using QuadeRex;
using System.Text;
using System.Diagnostics;
using System;

namespace Ellevo.Data
{
	[Serializable]
	[DebuggerDisplay("Value")]
	public class UserComment : TypedParameter<string>, IEquatable<UserComment>, NonSignificantParameter
	{
		private readonly string _comment;

		public UserComment(string comment)
		{
			_comment = comment;
		}

		public string Value { get { return _comment; } }

		void Parameter.RenderToString(StringBuilder sb)
		{}

		public override string ToString()
		{
			return string.Empty;
		}

		public bool Equals(UserComment other)
		{
			if (other == null)
				return false;

			return string.Equals(_comment, other._comment);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as UserComment);
		}

		public override int GetHashCode()
		{
			return _comment.GetHashCode();
		}

		public static bool TryParse(string s, out UserComment userComment)
		{
			userComment = null;
			if (s != null)
			{
				// Any non-null string is accepted, with its leading whitespace removed; only null
				// fails.
				userComment = new UserComment(s.TrimStart());
				return true;
			}
			return false;
		}

		internal static UserComment Parse(string s, IFormatProvider formatProvider)
		{
			UserComment userComment;
			return TryParse(s, out userComment) ? userComment : null;
		}

		public string Serialize()
		{
			return _comment;	
		}
	}
}
