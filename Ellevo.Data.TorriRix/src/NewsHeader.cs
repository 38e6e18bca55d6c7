/*
 * Turns raw news links into usable URLs and wraps each headline row in a header object.
 * NewsUrlFormatter swaps a server placeholder in a link for the configured content host and path.
 * When the result points at that content server, it can also append the stored credentials.
 * NewsHeaderImp keeps the raw link and derives the article type when the link is set. It computes
 * the formatted links and local time lazily and caches them.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
	class NewsUrlFormatter
	{
		private const string __contentPlaceholder = "%mtserver%";
		private const string __replaceScheme = "replace";

		private readonly string _username;
		private readonly string _password;

		private readonly Uri _contentAddressUri;

		/// <summary>
		/// If either URI parse fails, _contentAddressUri stays null, and every format method then
		/// returns its input unchanged.
		/// </summary>
		public NewsUrlFormatter(AuthData authdata, string contentAddress)
		{
			// If the contentAddress doesn't start with http or https,
			// you get a zero length schema, so we will say give it a scheme
			// we can remember what it came from, albeit not technically a valid scheme
			if (contentAddress.StartsWith(@"http://", StringComparison.InvariantCultureIgnoreCase)
				||
				contentAddress.StartsWith(@"https://", StringComparison.InvariantCultureIgnoreCase))
			{
				Uri.TryCreate(contentAddress, UriKind.Absolute, out _contentAddressUri);
			}
			else
			{
				Uri.TryCreate(__replaceScheme + "://" + contentAddress, UriKind.Absolute, out _contentAddressUri);
			}

			var creds = SecureCredentialsHelpers.TryObfuscateCredentials(authdata);
			_username = creds.Item1;
			_password = creds.Item2;
		}

		/// <summary>
		/// Links without the placeholder are returned as they are. Only the host replaces the
		/// placeholder, while the port and scheme come from the content address. A non-root content
		/// path is put in front of the link's path and query, and null is returned if the
		/// substituted link cannot be parsed.
		/// </summary>
		public string FormatUrl(string url)
		{
			if (string.IsNullOrEmpty(url) ||
				!url.Contains(__contentPlaceholder) ||
				_contentAddressUri == null)
			{
				return url;
			}

			string contentHost = url.Replace(__contentPlaceholder, _contentAddressUri.Host);
			Uri resultUrl;
			if (Uri.TryCreate(contentHost, UriKind.Absolute, out resultUrl))
			{
				string absPath = (_contentAddressUri.AbsolutePath.Length > 1)
					? (_contentAddressUri.AbsolutePath + resultUrl.PathAndQuery)
					: resultUrl.PathAndQuery;
				string fullPath = _contentAddressUri.GetLeftPart(UriPartial.Authority) + absPath;
				// When the content address had no scheme, the placeholder scheme is replaced with
				// the link's own scheme. Cutting off the 7 characters of "replace" keeps the
				// "://..." remainder.
				fullPath = fullPath.StartsWith(__replaceScheme + "://", StringComparison.OrdinalIgnoreCase)
					? resultUrl.Scheme + fullPath.Substring(__replaceScheme.Length)
					: fullPath;
				return fullPath;
			}

			return null;
		}

		/// <summary>
		/// Credentials are appended only for links on the content server and only when both
		/// username and password are non-empty.
		/// </summary>
		public string FormatUrlWithCredentials(string url)
		{
			string formatted = FormatUrl(url);

			if (string.IsNullOrEmpty(formatted) ||
				_contentAddressUri == null ||
				!IsContentServerUrl(formatted))
			{
				return formatted;
			}

			if (!string.IsNullOrEmpty(_username) &&
				!string.IsNullOrEmpty(_password))
			{
				return $"{formatted}?{_username}/{_password}";
			}
			return formatted;
		}

		/// <summary>
		/// Checks the authority (host and port) at a boundary: with authority "h:8080", "h:8080/x"
		/// matches but "h:80801" does not, since the next character must be end, '/', '?' or '#'.
		/// </summary>
		private bool IsContentServerUrl(string url)
		{
			int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
			if (schemeEnd <= 0 || !Uri.CheckSchemeName(url.Substring(0, schemeEnd)))
			{
				return false;
			}

			string rest = url.Substring(schemeEnd + 3);
			string authority = _contentAddressUri.Authority;
			if (!rest.StartsWith(authority, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			return rest.Length == authority.Length || "/?#".IndexOf(rest[authority.Length]) >= 0;
		}
	}

	class NewsHeaderImp : NewsHeader
	{
		string _headline;
		DateTime? _newsTime;

		NewsUrlFormatter _urlFormatter;

		string _href;
		string _hrefWithCredentials;
		string _rawHRef;

		ArticleTypeEnum _articleType;

		public DateTime? Date { get; set; }
		public string Source { get; set; }
		public string Page { get; set; }
		public string StoryNumber { get; set; }
		public string[] Categories { get; set; }
		public string DataSourceName { get; set; }

		/// <summary>
		/// Setting the raw link clears both cached URLs and recomputes the article type at once.
		/// </summary>
		public string RawHRef
		{
			get { return _rawHRef; }
			set
			{
				_rawHRef = value;
				_href = null;
				_hrefWithCredentials = null;
				_articleType = NewsHelper.GetNewsArticleType(_rawHRef);
			}
		}

		public string HRef
		{
			get
			{
				// A null or empty formatted result is not cached, so it is computed again on each
				// read.
				if (string.IsNullOrEmpty(_href))
				{
					_href = (_urlFormatter != null)
						? _urlFormatter.FormatUrl(_rawHRef)
						: _rawHRef;
				}

				return _href;
			}
		}

		public string HRefWithCredentials
		{
			get
			{
				if (string.IsNullOrEmpty(_hrefWithCredentials))
				{
					_hrefWithCredentials = (_urlFormatter != null)
						? _urlFormatter.FormatUrlWithCredentials(_rawHRef)
						: _rawHRef;
				}

				return _hrefWithCredentials;
			}
		}

		public ArticleTypeEnum ArticleType
		{
			get { return _articleType; }
		}

		public NewsHeaderImp(NewsUrlFormatter urlFormatter)
		{
			_urlFormatter = urlFormatter;
			_articleType = ArticleTypeEnum.Undefined;
		}

		public DateTime? NewsTime
		{
			get
			{
				// Conversion to local time happens once, on the first read after Date has a value;
				// a later change to Date does not refresh it.
				if (!_newsTime.HasValue)
				{
					if (Date.HasValue)
						_newsTime = Date.Value.ToLocalTime();
				}

				return _newsTime;
			}
		}

		public string Headline
		{
			get { return _headline; }
			// A null headline is stored as "-".
			set { _headline = value?.RemoveNewLineCharacters(' ') ?? "-"; }
		}

		public Date? ServerStoryDateInternal { get; set; }
		public TimeOfDay? ServerStoryTimeInternal { get; set; }

		public override string ToString()
		{
			return string.Format("{0}|{1}|{2}|{3}"
							, NewsTime.HasValue ? NewsTime.Value.ToString("yyyy/MM/dd HH:mm:ss") : "<no date>"
							, StoryNumber ?? "<no story num>"
							, string.IsNullOrEmpty(Source) ? "<no source>" : Source
							, Headline);
		}
	}
}
