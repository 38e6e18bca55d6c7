using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// The tree of fixed-page news read from the news directory: a folder for each source, holding a header for each of its pages.
	/// </summary>
	internal class FixedPageNewsTreeImp : LiveObjectBase, FixedPageNewsTree, IDisposable
	{
		#region	Nested Classes

		private sealed class DirectoryEntry
		{
			public string Source { get; set; }
			public string Page { get; set; }
			public string Description { get; set; }
		}

		private class Folder : FixedPageNewsFolder
		{
			public Folder(string description, FixedPageNewsFolder parent)
			{
				Description = description;
				Parent = parent;
			}

			public string Description { get; }
			public FixedPageNewsFolder Parent { get; }
			public IEnumerable<FixedPageNewsFolder> Path { get { return Parent == null ? new FixedPageNewsFolder[0] : Parent.Path.Concat(new[] { Parent }); } }
			public List<Header> Headers { get; } = new List<Header>();
			public IEnumerable<FixedPageNewsHeader> Items { get { return Headers; } }
			public IEnumerable<FixedPageNewsFolder> Folders { get { return new FixedPageNewsFolder[0]; } }
		}

		private sealed class Header : FixedPageNewsHeader
		{
			public Header(string source, string page, string description, Folder parent)
			{
				Source = source;
				Page = page;
				Description = description;
				Parent = parent;
			}

			public string Source { get; }
			public string Page { get; }
			public string Description { get; }
			public FixedPageNewsFolder Parent { get; }
			public IEnumerable<FixedPageNewsFolder> Path { get { return Parent.Path.Concat(new[] { Parent }); } }
		}

		private sealed class SourcePages : FixedPageNewsSource
		{
			public SourcePages(Folder folder)
			{
				Source = folder.Description;
				var pages = new Indexer<NewsSourcePage>((page, level) => Words(page.Page, page.Description), page => page.Page);
				pages.AddRange(folder.Headers);
				Pages = pages;
			}

			public string Source { get; }
			public IIndexedSet<NewsSourcePage> Pages { get; }
		}

		private sealed class TreeIndexer : FixedPageTreeIndexer
		{
			private readonly IEnumerable<Folder> _folders;

			public TreeIndexer(IEnumerable<Folder> folders)
			{
				_folders = folders;
			}

			public IEnumerable<FixedPageNewsHeader> GetFilteredView(IEnumerable<string> words, bool includingFolderNames)
			{
				var sought = words.ToArray();
				return _folders.SelectMany(folder => folder.Headers)
					.Where(header =>
					{
						var tokens = Words(header.Page, header.Description, includingFolderNames ? header.Parent.Description : null).ToArray();
						return sought.All(word => tokens.Any(token => token.StartsWith(word, StringComparison.OrdinalIgnoreCase)));
					})
					.ToArray();
			}
		}

		#endregion

		public FixedPageNewsTreeImp(GvIpcMarketConnection connection)
		{
			_status = SynchronizationStatus.Synchronizing;
			_query = QueryGenerators.GetNewsDirectory(connection.Connection).Async
				.Select(row => new DirectoryEntry { Source = row.Source, Page = row.NewsPage, Description = row.NewsDescription });
			_query.ResponseReceived += OnResponseReceived;
			_query.PropertyChanged += OnQueryPropertyChanged;
		}

		#region	FixedPageNewsTree

		public SynchronizationStatus Status { get { return _status; } }
		public string ErrorMessage { get { return _errorMessage; } }
		public string Description { get { return "Fixed Page News"; } }
		public FixedPageNewsFolder Parent { get { return null; } }
		public IEnumerable<FixedPageNewsFolder> Path { get { return new FixedPageNewsFolder[0]; } }
		public IEnumerable<FixedPageNewsHeader> Items { get { return new FixedPageNewsHeader[0]; } }
		public IEnumerable<FixedPageNewsFolder> Folders { get { return _folders; } }

		public FixedPageTreeIndexer GetTreeIndexer()
		{
			return new TreeIndexer(_folders);
		}

		public IIndexedSet<FixedPageNewsSource> GetSourcesIndexer()
		{
			var sources = new Indexer<FixedPageNewsSource>((source, level) => Words(source.Source), source => source.Source);
			sources.AddRange(_folders.Select(folder => new SourcePages(folder)));
			return sources;
		}

		public IEnumerable<NewsSourcePage> GetPagesForSource(string source)
		{
			return _folders.FirstOrDefault(folder => string.Equals(folder.Description, source, StringComparison.OrdinalIgnoreCase))?.Headers;
		}

		public void Dispose()
		{
			ReleaseQuery();
		}

		#endregion

		#region	Private Methods

		private static IEnumerable<string> Words(params string[] texts)
		{
			return texts.Where(text => text != null)
				.SelectMany(text => text.Split(new[] { ' ', '\t', '-', '_', '/', '.', ',', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries));
		}

		private void OnResponseReceived(IAsyncQueryResult<DirectoryEntry> sender)
		{
			var query = _query;
			if (query == null || query.DownloadStatus != DownloadStatus.OK)
				return;

			var folders = new List<Folder>();
			foreach (var group in query.Where(entry => !string.IsNullOrEmpty(entry.Source)).GroupBy(entry => entry.Source, StringComparer.OrdinalIgnoreCase))
			{
				var folder = new Folder(group.Key, this);
				folder.Headers.AddRange(group.Where(entry => !string.IsNullOrEmpty(entry.Page))
					.Select(entry => new Header(group.Key, entry.Page, entry.Description ?? entry.Page, folder)));
				folders.Add(folder);
			}

			ReleaseQuery();
			_folders = folders;
			_status = SynchronizationStatus.Stable;
			OnPropertyChanged((PropertyChangedEventArgs)null);
		}

		private void OnQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var query = _query;
			if (query != null && query.DownloadStatus == DownloadStatus.Error)
			{
				_errorMessage = query.ErrorDescription.ToString();
				_status = SynchronizationStatus.Error;
				ReleaseQuery();
				OnPropertyChanged((PropertyChangedEventArgs)null);
			}
		}

		private void ReleaseQuery()
		{
			var query = _query;
			_query = null;
			if (query != null)
			{
				query.ResponseReceived -= OnResponseReceived;
				query.PropertyChanged -= OnQueryPropertyChanged;
				query.Dispose();
			}
		}

		#endregion

		#region	Private Fields

		private AsyncQueryResult<DirectoryEntry> _query;
		private List<Folder> _folders = new List<Folder>();
		private SynchronizationStatus _status;
		private string _errorMessage;

		#endregion
	}
}
