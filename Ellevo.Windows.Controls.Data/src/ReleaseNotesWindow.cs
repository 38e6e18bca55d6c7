/*
 * Shows release notes in a window of slide groups. Tab buttons pick a group, marker buttons pick a
 * slide inside it, and Left/Right, PageUp/PageDown or the two routed commands step through the
 * slides across group boundaries. ReleaseNotes, SelectedGroup and SelectedSlide are dependency
 * properties chained by change and coerce callbacks: new ReleaseNotes re-coerce the group, a new
 * group re-coerces the slide, and each change recomputes the two read-only navigation flags. The
 * tab grid and marker panel are rebuilt in code when the template parts or the data change.
 * Interest-registration clicks start queries whose outcomes are tracked per id and pushed onto
 * slides during navigation, and closing with ShowReleaseNotesAgain off records the dismissal
 * through the service.
 */
namespace Ellevo.Windows.Controls.Data
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using QuadeRex;
	using QuadeRex.Collections;
	using QuadeRex.Diagnostics;
	using Ellevo.Connectivity.AvalancheClient;
	using Ellevo.Connectivity.IpcClient;
	using Ellevo.Data;
	using Ellevo.Presentation;
	using Ellevo.Windows.Controls;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Data;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Shapes;
	using Ellevo.Windows.Native;

		/// <summary>
		/// If a part is absent, its field stays null and its rebuild method returns early. A part
		/// of another type makes the cast in OnApplyTemplate throw.
		/// </summary>
		[TemplatePart(Name = TemplatePartName_TabsGrid, Type = typeof(Grid))]
	[TemplatePart(Name = TemplatePartName_SlideMarkerPanel, Type = typeof(Panel))]
	public class ReleaseNotesWindow : Window
	{
		public const string TemplatePartName_TabsGrid = "PART_TabsGrid";
		public const string TemplatePartName_SlideMarkerPanel = "PART_SlideMarkerPanel";

		public static readonly DependencyProperty HeaderProperty;
		public static readonly DependencyProperty HeaderIconProperty;
		public static readonly DependencyProperty ReleaseNotesProperty;
		public static readonly DependencyProperty ReleaseNotesUrlProperty;
		public static readonly DependencyProperty ShowReleaseNotesAgainProperty;
		public static readonly DependencyProperty SelectedGroupProperty;
		public static readonly DependencyProperty SelectedSlideProperty;
		public static readonly DependencyProperty IsNavigateNextEnabledProperty;
		public static readonly DependencyProperty IsNavigatePreviousEnabledProperty;
		/// <summary>
		/// Bubbles from the window after each SelectedSlide change, once the title has been
		/// updated.
		/// </summary>
		public static readonly RoutedEvent SelectedSlideChangedEvent;

		/// <summary>
		/// Keys for the read-only properties, so only this class can set them, while bindings read
		/// HeaderProperty and the two navigation properties.
		/// </summary>
		private static readonly DependencyPropertyKey __headerPropertyKey;
		private static readonly DependencyPropertyKey __isNavigateNextEnabledPropertyKey;
		private static readonly DependencyPropertyKey __isNavigatePreviousEnabledPropertyKey;

		private readonly IAvalancheConnection _avalancheConnection;
		private readonly ReleaseNotesService _releaseNotesService;
		/// <summary>
		/// Outcome of each interest-registration query, keyed by the notification id of the clicked
		/// button. Entries are never removed, so a later click on the same id reuses its entry.
		/// </summary>
		private readonly Dictionary<string, SlideStatus> _queriesStatus;
		private Grid _tabsGrid;
		private Panel _slideMarkerPanel;
		/// <summary>
		/// Styles cached by TabBarButtonStyle and SlideMarkerButtonStyle after their first
		/// successful lookup.
		/// </summary>
		private Style _tabBarButtonStyle;
		private Style _slideMarkerButtonStyle;
		/// <summary>
		/// Receives the service's result when the window closes with ShowReleaseNotesAgain off;
		/// otherwise it keeps its initial empty value.
		/// </summary>
		public string
			IdsToBeDismissed =
				string
				.Empty;
		/// <summary>
		/// Tracks one query and the state it ended in. Status stays at the enum's default until
		/// Resolve runs.
		/// </summary>
		private class SlideStatus
		{
			public SynchronizationStatus Status { get; private set; }
			public string ErrorMessage { get; private set; }

			public IAsyncQueryResult<bool> Query { get; set; }

			/// <summary>
			/// Called once the query has answered. It records the outcome, then disposes and clears
			/// the query, so the sender lookup in RegisterButtonBlick no longer matches this entry
			/// to that query.
			/// </summary>
			public void Resolve(SynchronizationStatus status, string errorMessage = null)
			{
				this.Status = status;
				this.ErrorMessage = errorMessage;
				this.Query.Dispose();
				this.Query = null;
			}
		}

		static ReleaseNotesWindow()
		{
			// Each read-only registration fills both the key and the public field through ref. The
			// navigation flags default to false and get their real value from coerce callbacks, so
			// they are recomputed by CoerceValue rather than set.
			_
				=
				new
				PropertyHelper<ReleaseNotesWindow>()
				.RegisterReadOnly<string>(
				ref __headerPropertyKey,
				ref HeaderProperty,
				nameof(Header)
			);
			_=new PropertyHelper<ReleaseNotesWindow>().RegisterReadOnly<bool>(ref __isNavigateNextEnabledPropertyKey, ref IsNavigateNextEnabledProperty, nameof(IsNavigateNextEnabled), new FrameworkPropertyMetadata(BooleanBoxes.FalseBox) { CoerceValueCallback = IsNavigateNextEnabledCoerceValueCallback });
			_=new PropertyHelper<ReleaseNotesWindow>().RegisterReadOnly<bool>(ref __isNavigatePreviousEnabledPropertyKey, ref IsNavigatePreviousEnabledProperty, nameof(IsNavigatePreviousEnabled), new FrameworkPropertyMetadata(BooleanBoxes.FalseBox) { CoerceValueCallback = IsNavigatePreviousEnabledCoerceValueCallback });
			_=new PropertyHelper<ReleaseNotesWindow>().Register<ReleaseNotesData>(ref ReleaseNotesProperty, nameof(ReleaseNotes), FrameworkPropertyMetadataOptions.None, OnReleaseNotesPropertyChanged);
			_=new PropertyHelper<ReleaseNotesWindow>().Register<string>(ref ReleaseNotesUrlProperty, nameof(ReleaseNotesUrl));
			// SelectedGroup and SelectedSlide coerce any value outside the current data back to
			// the first valid item, so assigning a foreign group or slide never sticks.
			_=new PropertyHelper<ReleaseNotesWindow>().Register<SlideGroup>(ref SelectedGroupProperty, nameof(SelectedGroup), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, SelectedGroupPropertyChangedCallback, SelectedGroupCoerceValueCallback));
			_=new PropertyHelper<ReleaseNotesWindow>().Register<Slide>(ref SelectedSlideProperty, nameof(SelectedSlide), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, SelectedSlidePropertyChangedCallback, SelectedSlideCoerceValueCallback));
			Ellevo.Presentation.PropertyHelper<Ellevo.Windows.Controls.Data.ReleaseNotesWindow> helper;
			helper = default(Ellevo.Presentation.PropertyHelper<Ellevo.Windows.Controls.Data.ReleaseNotesWindow>);
			// ShowReleaseNotesAgain defaults to true, so the dismissal in OnClosing runs only
			// after the user turns it off.
			helper = helper.Register<System.Boolean>(ref Ellevo.Windows.Controls.Data.ReleaseNotesWindow.ShowReleaseNotesAgainProperty, "ShowReleaseNotesAgain", true);
			helper.Register<System.Windows.Media.ImageSource>(ref Ellevo.Windows.Controls.Data.ReleaseNotesWindow.HeaderIconProperty, "HeaderIcon");
			// Class handlers receive every Hyperlink click and every interest registration raised
			// inside any instance, without subscribing on each element.
			EventManager.RegisterClassHandler(
				typeof(ReleaseNotesWindow),
				Hyperlink.ClickEvent,
				new RoutedEventHandler(OnHyperlinkClicked)
			);
			EventManager.RegisterClassHandler(typeof(ReleaseNotesWindow), RegisterInterestButton.InterestRegisteredEvent, new RoutedEventHandler(OnRegisteredButtonClicked));
			SlideNextCommand = new RoutedUICommand("Slide Next", "SlideNext", typeof(ReleaseNotesWindow));
			SlidePreviousCommand = new RoutedUICommand("Slide Previous", "SlidePrevious", typeof(ReleaseNotesWindow));
			SelectedSlideChangedEvent = EventManager.RegisterRoutedEvent("SelectedSlideChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ReleaseNotesWindow));

			// Makes the window use the theme style keyed by its own type, which is where the
			// template parts come from.
			DefaultStyleKeyProperty.OverrideMetadata(
				typeof(ReleaseNotesWindow),
				new FrameworkPropertyMetadata(typeof(ReleaseNotesWindow))
			);

			// Fresh object identities used only as resource keys. A style is found only if it is
			// registered under these exact instances.
			TabBarButtonStyleResourceKey = new object();
			SlideMarkerButtonStyleResourceKey = new object();
		}

		/// <summary>
		/// Both dependencies are required, and a null argument throws. The command bindings let
		/// template buttons invoke SlideNextCommand and SlidePreviousCommand. DataContext is the
		/// window itself, so template bindings resolve against these properties.
		/// </summary>
		public ReleaseNotesWindow(IAvalancheConnection avalancheConnection, ReleaseNotesService releaseNotesService)
		{
			ExceptionHelpers.ThrowIfNull(avalancheConnection, nameof(avalancheConnection));
			ExceptionHelpers.ThrowIfNull(releaseNotesService, nameof(releaseNotesService));
			_avalancheConnection = avalancheConnection;
			_releaseNotesService = releaseNotesService;
			_queriesStatus = new Dictionary<string, SlideStatus>();
			CommandBindings.Add(new CommandBinding(SlideNextCommand, OnExecuteSlideNext));
			CommandBindings.Add(new CommandBinding(SlidePreviousCommand, OnExecuteSlidePrevious));
			DataContext = this;
		}

		public event RoutedEventHandler SelectedSlideChanged
		{
			add { AddHandler(SelectedSlideChangedEvent, value); }
			remove { RemoveHandler(SelectedSlideChangedEvent, value); }
		}

		public static RoutedUICommand SlideNextCommand { get; }

		public static RoutedUICommand SlidePreviousCommand { get; }

		public static object TabBarButtonStyleResourceKey { get; }

		public static object SlideMarkerButtonStyleResourceKey { get; }

		public string Header
		{
			get { return (string)GetValue(HeaderProperty); }
			private set { SetValue(__headerPropertyKey, value); }
		}

		public SlideGroup SelectedGroup
		{
			get { return (SlideGroup)GetValue(SelectedGroupProperty); }
			set { SetValue(SelectedGroupProperty, value); }
		}

		public Slide SelectedSlide
		{
			get { return (Slide)GetValue(SelectedSlideProperty); }
			set { SetValue(SelectedSlideProperty, value); }
		}

		public ReleaseNotesData ReleaseNotes
		{
			get { return (ReleaseNotesData)GetValue(ReleaseNotesProperty); }
			set { SetValue(ReleaseNotesProperty, value); }
		}

		public string ReleaseNotesUrl
		{
			get { return (string)GetValue(ReleaseNotesUrlProperty); }
			set { SetValue(ReleaseNotesUrlProperty, value); }
		}

		public bool IsNavigateNextEnabled
		{
			get { return (bool)GetValue(IsNavigateNextEnabledProperty); }
		}

		public bool IsNavigatePreviousEnabled
		{
			get { return (bool)GetValue(IsNavigatePreviousEnabledProperty); }
		}

		public bool ShowReleaseNotesAgain
		{
			get { return (bool)GetValue(ShowReleaseNotesAgainProperty); }
			set { SetValue(ShowReleaseNotesAgainProperty, value); }
		}

		public ImageSource HeaderIcon
		{
			get { return (ImageSource)GetValue(HeaderIconProperty); }
			set { SetValue(HeaderIconProperty, value); }
		}

		/// <summary>
		/// Assigning a different grid rebuilds the tabs from the current ReleaseNotes, which covers
		/// data set before the template was applied. Reassigning the same grid does nothing.
		/// </summary>
		private Grid TabsGrid
		{
			set
			{
				if (_tabsGrid != value)
				{
					_tabsGrid = value;
					RedefineTabsGrid(ReleaseNotes);
				}
			}
		}

		private Panel SlideMarkersPanel
		{
			set
			{
				if (_slideMarkerPanel != value)
				{
					_slideMarkerPanel = value;
					RedefineSlideMarkerPanel(SelectedGroup);
				}
			}
		}

		/// <summary>
		/// The lookup result is cached only when it is non-null, so a missing style is searched
		/// again on the next access.
		/// </summary>
		private Style TabBarButtonStyle =>
			_tabBarButtonStyle ?? (_tabBarButtonStyle = ResourceHelpers.TryFindResource<Style>(this, TabBarButtonStyleResourceKey, true, null));

		private Style SlideMarkerButtonStyle =>
			_slideMarkerButtonStyle ?? (_slideMarkerButtonStyle = ResourceHelpers.TryFindResource<Style>(this, SlideMarkerButtonStyleResourceKey, true, null));

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			TabsGrid = (Grid)GetTemplateChild(TemplatePartName_TabsGrid);
			SlideMarkersPanel = (Panel)GetTemplateChild(TemplatePartName_SlideMarkerPanel);
		}

		/// <summary>
		/// Moves to the group after the selected one and stays put on the last group; with no group
		/// selected it picks the first. It returns the resulting selection, which is null when
		/// there are no release notes or groups.
		/// </summary>
		public SlideGroup NavigateNextGroup()
		{
			var releaseNotes = ReleaseNotes;
			if (releaseNotes != null)
			{
				var group = SelectedGroup;
				if (group != null)
				{
					var nextGroup = releaseNotes.Groups.NextOrDefault(group);
					if (nextGroup != null)
					{
						SelectedGroup = nextGroup;
					}
				}
				else
				{
					SelectedGroup = releaseNotes.Groups.FirstOrDefault();
				}
			}
			return SelectedGroup;
		}

		/// <summary>
		/// Steps forward one slide and crosses into the next group after a group's last slide.
		/// Example: with groups A(a1,a2) and B(b1) and a2 selected, there is no next slide, so
		/// NavigateNextGroup selects B. B's change callback then coerces a2, which is not in B, to
		/// b1. On the last slide of the last group nothing changes. The resulting slide then
		/// receives the recorded interest statuses.
		/// </summary>
		public Slide NavigateNextSlide()
		{
			var group = SelectedGroup;
			if (group != null)
			{
				var slide = SelectedSlide;
				if (slide != null)
				{
					var nextSlide = group.Slides.NextOrDefault(slide);
					if (nextSlide != null)
					{
						SelectedSlide = nextSlide;
					}
					else
					{
						NavigateNextGroup();
					}
				}
				else
				{
					SelectedSlide = group.Slides.FirstOrDefault();
				}
			}
			else
			{
				NavigateNextGroup();
			}
			UpdateSlideState(SelectedSlide);
			return SelectedSlide;
		}

		public SlideGroup NavigatePreviousGroup()
		{
			var releaseNotes = ReleaseNotes;
			if (releaseNotes != null)
			{
				var group = SelectedGroup;
				if (group != null)
				{
					var previousGroup = releaseNotes.Groups.PreviousOrDefault(group);
					if (previousGroup != null)
					{
						SelectedGroup = previousGroup;
						// The slide is set explicitly because coercion alone would move it to the
						// group's first slide, and stepping backward should land at the end of the
						// previous group.
						SelectedSlide = previousGroup.Slides.LastOrDefault();
					}
				}
				else
				{
					SelectedGroup = releaseNotes.Groups.LastOrDefault();
					if (SelectedGroup != null)
					{
						SelectedSlide = SelectedGroup.Slides.LastOrDefault();
					}
				}
			}
			return SelectedGroup;
		}

		/// <summary>
		/// Mirrors NavigateNextSlide. At a group's first slide it falls back to
		/// NavigatePreviousGroup, which lands on the previous group's last slide; at the first
		/// slide of the first group nothing moves.
		/// </summary>
		public Slide NavigatePreviousSlide()
		{
			var group = SelectedGroup;
			if (group != null)
			{
				var slide = SelectedSlide;
				if (slide != null)
				{
					var previousSlide = group.Slides.PreviousOrDefault(slide);
					if (previousSlide != null)
					{
						SelectedSlide = previousSlide;
					}
					else
					{
						NavigatePreviousGroup();
					}
				}
				else
				{
					SelectedSlide = group.Slides.LastOrDefault();
				}
			}
			else
			{
				NavigatePreviousGroup();
			}
			UpdateSlideState(SelectedSlide);
			return SelectedSlide;
		}

		/// <summary>
		/// Runs in the tunnelling preview phase, so these keys navigate even when a child control
		/// has focus. Marking them handled keeps the child from also acting on them, and events
		/// that are already handled are left alone.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}

			switch (e.Key)
			{
				case Key.PageUp:
				case Key.Left:
					e.Handled = true;
					NavigatePreviousSlide();
					break;
				case Key.PageDown:
				case Key.Right:
					e.Handled = true;
					NavigateNextSlide();
					break;
			}
		}

		/// <summary>
		/// Only when ShowReleaseNotesAgain is cleared does closing record this release's version as
		/// dismissed and keep the ids the service returns in IdsToBeDismissed.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!ShowReleaseNotesAgain)
			{
				_releaseNotesService.SetDismissedReleaseNotes(ReleaseNotes.Version);
				IdsToBeDismissed = _releaseNotesService.SetDismissedDataReleaseNotes();
			}
		}

		private static void OnRegisteredButtonClicked(object sender, RoutedEventArgs args) =>
			((ReleaseNotesWindow)sender).RegisterButtonBlick(args as RegisterInterestEventArgs);

		/// <summary>
		/// Opens the link's target through the shell so the system's default handler takes it. Any
		/// exception from reading the uri or starting the process is caught and ignored, and the
		/// window stays as it was.
		/// </summary>
		private static void OnHyperlinkClicked(object sender, RoutedEventArgs args)
		{
			if (args.OriginalSource is Hyperlink hyperlink)
			{
				args.Handled = true;
				try
				{
					var uri = hyperlink.NavigateUri;
					var info =
						new ProcessStartInfo(uri.ToString()) { UseShellExecute = true };
					Process.Start(info);
				}
				catch
				{
				}
			}
		}

		private static object SelectedGroupCoerceValueCallback(DependencyObject obj, object baseValue) =>
			((ReleaseNotesWindow)obj).SelectedGroupCoerceCallback(baseValue as SlideGroup);

		/// <summary>
		/// The flags are re-coerced before the window's own handler runs, so SelectedSlideChanged
		/// listeners see up-to-date IsNavigateNextEnabled and IsNavigatePreviousEnabled.
		/// </summary>
		private static void SelectedSlidePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			obj.CoerceValue(IsNavigateNextEnabledProperty);
			obj.CoerceValue(IsNavigatePreviousEnabledProperty);
			((ReleaseNotesWindow)obj).OnSelectedSlideChanged(args.NewValue as Slide);
		}

		/// <summary>
		/// SelectedSlide is re-coerced first so that it belongs to the new group before the
		/// navigation flags are computed from it.
		/// </summary>
		private static void SelectedGroupPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			obj.CoerceValue(SelectedSlideProperty);
			obj.CoerceValue(IsNavigateNextEnabledProperty);
			obj.CoerceValue(IsNavigatePreviousEnabledProperty);
			((ReleaseNotesWindow)obj).OnSelectedGroupChanged(args.NewValue as SlideGroup);
		}

		/// <summary>
		/// Next is disabled at the last slide of the last group. Previous, below, uses the first
		/// slide of the first group instead.
		/// </summary>
		private static object IsNavigateNextEnabledCoerceValueCallback(DependencyObject obj, object baseValue) =>
			((ReleaseNotesWindow)obj).IsNavigateEnabledGenericCoerceCallback(Enumerable.LastOrDefault<Slide>, Enumerable.LastOrDefault<SlideGroup>);

		private static object IsNavigatePreviousEnabledCoerceValueCallback(DependencyObject obj, object baseValue) =>
			((ReleaseNotesWindow)obj).IsNavigateEnabledGenericCoerceCallback(Enumerable.FirstOrDefault<Slide>, Enumerable.FirstOrDefault<SlideGroup>);

		private static object SelectedSlideCoerceValueCallback(DependencyObject obj, object baseValue) =>
			((ReleaseNotesWindow)obj).SelectedSlideCoerceCallback(baseValue as Slide);

		/// <summary>
		/// Re-coercing SelectedGroup cascades through its change callback to the slide, so new data
		/// starts on a valid group and slide before the tabs are rebuilt.
		/// </summary>
		private static void OnReleaseNotesPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			obj.CoerceValue(SelectedGroupProperty);
			obj.CoerceValue(IsNavigateNextEnabledProperty);
			obj.CoerceValue(IsNavigatePreviousEnabledProperty);
			((ReleaseNotesWindow)obj).OnReleaseNotesPropertyChanged(e.NewValue as ReleaseNotesData);
		}

		/// <summary>
		/// Yields one star-sized column per group with a 6-pixel column between neighbours, so n
		/// groups give 2n-1 columns. Three groups give star, 6, star, 6, star, the layout
		/// GetTabGridElements places items into.
		/// </summary>
		private static IEnumerable<ColumnDefinition> GetTabGridColumnDefinitions(SlideGroups groups)
		{
			var first = true;
			foreach (var group in groups)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					yield return new ColumnDefinition { Width = new GridLength(6d, GridUnitType.Pixel) };
				}
				yield return new ColumnDefinition();
			}
		}

		/// <summary>
		/// Returns null when there is no data and keeps a group that belongs to the current data.
		/// Otherwise it falls back to the first group, or to null when there are none.
		/// </summary>
		private SlideGroup SelectedGroupCoerceCallback(SlideGroup slideGroup)
		{
			var releaseNotes = ReleaseNotes;
			if (releaseNotes == null)
			{
				return null;
			}
			if (slideGroup != null && releaseNotes.Groups.Contains(slideGroup))
			{
				return slideGroup;
			}
			return releaseNotes.Groups.FirstOrDefault();
		}

		/// <summary>
		/// Applies the same rule to slides, judged against the selected group; with no group
		/// selected the slide is null.
		/// </summary>
		private Slide SelectedSlideCoerceCallback(Slide baseValue)
		{
			var group = SelectedGroup;
			if (group != null)
			{
				if (baseValue != null && group.Slides.Contains(baseValue))
				{
					return baseValue;
				}
				return group.Slides.FirstOrDefault();
			}
			return null;
		}

		private void OnExecuteSlideNext(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			NavigateNextSlide();
		}

		private void OnExecuteSlidePrevious(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
			NavigatePreviousSlide();
		}

		/// <summary>
		/// Pushes every recorded query status into the given slide, keyed by notification id, so a
		/// slide shown again reflects registrations made earlier.
		/// </summary>
		private void UpdateSlideState(Slide slide)
		{
			_queriesStatus.Iter(kvp => slide.SetInterest(kvp.Key, kvp.Value.Status));
		}

		/// <summary>
		/// Starts a query for the clicked button's notification id and tracks it in _queriesStatus;
		/// an empty id does nothing. The response handler finds its entry by comparing the stored
		/// query with the sender, so responses from a query replaced by a newer click are ignored.
		/// Completed marks the entry synchronized. Failed stores the error text and calls the
		/// button's FailSafe callback. Other download states leave the entry pending.
		/// </summary>
		private void RegisterButtonBlick(RegisterInterestEventArgs args)
		{
			var id = args.Id;
			if (string.IsNullOrEmpty(id))
			{
				return;
			}

			var query = AvalancheQueries.LogDataNotification(_avalancheConnection)
				.Where(row => row.NotificationKey == id)
				.Select(row => true);
			query.ResponseReceived += sender =>
			{
				var entry = _queriesStatus.FirstOrNull(kvp => kvp.Value.Query == sender);
				if (!entry.HasValue)
				{
					return;
				}

				switch (sender.DownloadStatus)
				{
					case DownloadStatus.Completed:
						entry.Value.Value.Resolve(SynchronizationStatus.Synchronized);
						break;
					case DownloadStatus.Failed:
						entry.Value.Value.Resolve(SynchronizationStatus.Failed, sender.ErrorDescription.ToString());
						args.FailSafe?.Invoke();
						break;
				}
			};

			// A repeat click on the same id disposes any pending query and swaps in the new one.
			// The previously recorded status is kept until the new query resolves.
			if (!_queriesStatus.ContainsKey(id))
			{
				_queriesStatus.Add(id, new SlideStatus { Query = query });
				return;
			}
			_queriesStatus[id].Query?.Dispose();
			_queriesStatus[id].Query = query;
		}

		private void OnSelectedGroupChanged(SlideGroup slideGroup)
		{
			RedefineSlideMarkerPanel(slideGroup);
		}

		private void RedefineSlideMarkerPanel(SlideGroup slideGroup)
		{
			var panel = _slideMarkerPanel;
			if (panel == null)
			{
				return;
			}

			// Old marker buttons are removed and their click handler detached before new ones are
			// created, one per slide of the group.
			VisualTreeUtils.ClearChildElements<ButtonBase>(panel, btn => btn.Click -= OnSlideMarkerButtonClick);
			if (slideGroup == null)
			{
				return;
			}

			foreach (var slide in slideGroup.Slides)
			{
				var button = CreateToggleRadioButton(slide, SelectedSlideProperty, SlideMarkerButtonStyle, OnSlideMarkerButtonClick);
				panel.Children.Add(button);
			}
		}

		/// <summary>
		/// The clicked button's DataContext is the slide it stands for. That slide is selected only
		/// if it still belongs to the selected group.
		/// </summary>
		private void OnSlideMarkerButtonClick(object sender, RoutedEventArgs e)
		{
			if (VisualTreeUtils.GetDataContext(sender) is Slide slide)
			{
				e.Handled = true;
				if (SelectedGroup?.Slides.Contains(slide) ?? false)
				{
					SelectedSlide = slide;
				}
			}
		}

		/// <summary>
		/// IsChecked follows the selection one way and is true when the selection property equals
		/// this button's item, so the checked state comes from the window's selection rather than
		/// from toggling. The item doubles as DataContext so click handlers can recover it.
		/// </summary>
		private ToggleButton CreateToggleRadioButton(object content, DependencyProperty selectionProperty, Style style, RoutedEventHandler clickHandler)
		{
			var button = new RadioToggleButton { DataContext = content, Content = content, Style = style };
			BindingHelpers.Bind(button, ToggleButton.IsCheckedProperty, this, selectionProperty, BindingMode.OneWay, BooleanConverters.IsEqual, content, null);
			button.Click += clickHandler;
			return button;
		}

		/// <summary>
		/// A split slide titles the window with its headline, or a fixed text if it has none.
		/// Otherwise the title names the last dismissed version when VersionDelta is above 1, and
		/// falls back to the plain title.
		/// </summary>
		private void OnSelectedSlideChanged(Slide newSlide)
		{
			if (newSlide is SplitSlide splitSlide)
			{
				Title = splitSlide.Headline ?? "- Product Updates";
			}
			else if (ReleaseNotes?.VersionDelta > 1)
			{
				Title = "- New Since " + ReleaseNotes?.LastDismissed?.ToString();
			}
			else
			{
				Title = "Release Notes";
			}
			RaiseEvent(new RoutedEventArgs(SelectedSlideChangedEvent, this));
		}

		private void OnReleaseNotesPropertyChanged(ReleaseNotesData releaseNotesData)
		{
			RedefineTabsGrid(releaseNotesData);
		}

		/// <summary>
		/// Removes the old tab buttons, with their handlers, and all columns, then lays out new
		/// columns and elements from the groups. With no data the grid stays empty.
		/// </summary>
		private void RedefineTabsGrid(ReleaseNotesData releaseNotesData)
		{
			var grid = _tabsGrid;
			if (grid == null)
			{
				return;
			}

			VisualTreeUtils.ClearChildElements<ButtonBase>(grid, btn => btn.Click -= OnGroupTabButtonClick);
			grid.ColumnDefinitions.Clear();
			if (releaseNotesData == null)
			{
				return;
			}

			foreach (var columnDefinition in GetTabGridColumnDefinitions(releaseNotesData.Groups))
			{
				grid.ColumnDefinitions.Add(columnDefinition);
			}
			foreach (var element in GetTabGridElements(releaseNotesData.Groups))
			{
				grid.Children.Add(element);
			}
		}

		/// <summary>
		/// Selects the group the tab stands for, but only if it belongs to the current
		/// ReleaseNotes.
		/// </summary>
		private void OnGroupTabButtonClick(object sender, RoutedEventArgs e)
		{
			if (VisualTreeUtils.GetDataContext(sender) is SlideGroup group)
			{
				e.Handled = true;
				var releaseNotes = ReleaseNotes;
				if (releaseNotes != null && releaseNotes.Groups.Contains(group))
				{
					SelectedGroup = group;
				}
			}
		}

		/// <summary>
		/// Follows the layout of GetTabGridColumnDefinitions: separators take the odd columns and
		/// tab buttons the even ones, so the second group's button lands in column 2. Separators
		/// are filled with the window Background and are not hit-testable.
		/// </summary>
		private IEnumerable<UIElement> GetTabGridElements(SlideGroups groups)
		{
			var columnIndex = 0;
			foreach (var group in groups)
			{
				if (columnIndex > 0)
				{
					var separator = new Rectangle { IsHitTestVisible = false, IsEnabled = false };
					BindingHelpers.Bind(separator, Shape.FillProperty, this, BackgroundProperty, BindingMode.OneWay, null, null, null);
					Grid.SetColumn(separator, columnIndex);
					yield return separator;
					columnIndex++;
				}

				var button = CreateToggleRadioButton(group, SelectedGroupProperty, TabBarButtonStyle, OnGroupTabButtonClick);
				Grid.SetColumn(button, columnIndex);
				yield return button;
				columnIndex++;
			}
		}

		/// <summary>
		/// Computes a navigation flag from state alone and ignores the requested value. With no
		/// group selected, it is enabled if any group exists; with no slide selected, it is enabled
		/// if the group has slides or any group exists. Otherwise it is disabled only on the
		/// terminal slide of the terminal group. For next with groups A(a1,a2) and B(b1), a2 gives
		/// true and b1 gives false.
		/// </summary>
		private object IsNavigateEnabledGenericCoerceCallback(Func<IEnumerable<Slide>, Slide> terminalSlideGetter, Func<IEnumerable<SlideGroup>, SlideGroup> terminalGroupGetter)
		{
			var releaseNotes = ReleaseNotes;
			if (releaseNotes == null)
			{
				return BooleanBoxes.FalseBox;
			}

			var group = SelectedGroup;
			if (group == null)
			{
				return BooleanBoxes.Box(releaseNotes.Groups.IsNonEmpty());
			}

			var slide = SelectedSlide;
			if (slide == null)
			{
				return BooleanBoxes.Box(group.Slides.IsNonEmpty() || releaseNotes.Groups.IsNonEmpty());
			}

			var isTerminal = slide == terminalSlideGetter(group.Slides) && group == terminalGroupGetter(releaseNotes.Groups);
			return BooleanBoxes.Box(!isTerminal);
		}
		}
}
