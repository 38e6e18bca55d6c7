/*
 * Fake fixed-page news article that starts in Loading status and switches to Success after a
 * two-second dispatcher tick. The tick raises change events for headline, story, story number,
 * page links and status. This delay lets bound views and an owning collection observe the
 * Loading-to-Success change the way they would for a slow load.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace Ellevo.Data.TorriRix.Tests
{
	public sealed class ArticleNewsMock : Data.FixedPageNewsArticle
	{
		public ArticleNewsMock(string source, string page, DateTime date, string headline, string story, string storyNumber, string prevPage, string nextPage)
		{
			Source = source;
			Page = page;
			Date = date;
			Status = SynchronizationStatus.Loading;

			// DispatcherTimer ticks on the dispatcher of the thread that created it, so the later
			// change events are raised on that thread.
			_dTimer = new DispatcherTimer();
			_dTimer.Tick += _T_Tick;
			_dTimer.Interval = TimeSpan.FromSeconds(2);
			_dTimer.Start();

			// Only the backing fields are set here, so the getters already return these values,
			// but no change event fires for them until the tick.
			_headline = headline;
			_story = story;
			_storyNumber = storyNumber;
			_prevPage = prevPage;
			_nextPage = nextPage;
		}

		/// <summary>
		/// The handler unsubscribes and stops the timer so the update runs once. Status needs the
		/// explicit event because its auto-property setter raises none.
		/// </summary>
		void _T_Tick(object sender, EventArgs e)
		{
			_dTimer.Tick -= _T_Tick;
			_dTimer.Stop();
			Headline = _headline;
			Story = _story;
			StoryNumber = _storyNumber;
			PrevPage = _prevPage;
			NextPage = _nextPage;
			Status = Data.SynchronizationStatus.Success;
			OnProperyChanged(nameof(Status));

		}

		private DispatcherTimer _dTimer;

		#region prop

		private string _source;
		public string Source
		{
			get => _source;
			set
			{
				_source = value;
				OnProperyChanged(nameof(Source));
			}
		}

		string _page;
		public string Page
		{
			get => _page; private set
			{
				_page = value;
				OnProperyChanged(nameof(Page));
			}
		}

		public DateTime? Date { get; }

		private string _headline;
		public string Headline
		{
			get => _headline;
			set
			{
				_headline = value;
				OnProperyChanged(nameof(Headline));
			}
		}


		string _story;
		public string Story
		{
			get => _story; private set
			{
				_story = value;
				OnProperyChanged(nameof(Story));
			}
		}
		string _storyNumber;
		public string StoryNumber
		{
			get => _storyNumber; private set
			{
				_storyNumber = value;
				OnProperyChanged(nameof(StoryNumber));
			}
		}
		string _prevPage;
		public string PrevPage
		{
			get => _prevPage; private set
			{
				_prevPage = value;
				OnProperyChanged(nameof(PrevPage));
			}
		}
		string _nextPage;
		public string NextPage
		{
			get => _nextPage; private set
			{
				_nextPage = value;
				OnProperyChanged(nameof(NextPage));
			}
		}

		public Data.SynchronizationStatus Status { get; set; }

		string _errorMessage;
		public string ErrorMessage
		{
			get => _errorMessage;
			set
			{
				_errorMessage = value;
				OnProperyChanged(nameof(ErrorMessage));
			}
		}
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnProperyChanged(string v)
		{
			if (this.PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(v));
		}

		public void Dispose()
		{
			
		}
	}
}
