using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using QuadeRex;
using Ellevo.Presentation;
using Ellevo.Presentation.Telemetry;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
/// <summary>
/// Provides a drag source implementation that encapsulates the boilerplate for dragging
/// as well as a formalized means of communicating between drag parties.
/// </summary>
/// <QualityBand>Experimental</QualityBand>
public sealed class DragSourceHelper : DependencyObject, IDisposable, INotifyPropertyChanged
{
	private class DragFeedbackWindow : WindowEx
	{
		static DragFeedbackWindow()
		{
			SuppressNCAreaProperty.OverrideMetadata(typeof(DragFeedbackWindow), new FrameworkPropertyMetadata(BooleanBoxes.TrueBox));
		}

		protected override void OnNCHitTest(HitTestEventArgs args)
		{
			args.Handled = true;
			args.HitTestResult = (HitTestValue)(-1);
		}
	}

	/// <summary>
	/// The event arg type for the DragInitiatedEvent event.
	/// </summary>
	public class DragInitiatedEventArgs : RoutedEventArgs
	{
		/// <summary>
		/// The mouse button in the MouseDown event that resulted
		/// in the drag getting initiated.
		/// </summary>
		public MouseButton MouseButton { get; private set; }

		/// <summary>
		/// Provides the location of the MouseDown event in 
		/// coordinates relative to the container element, if applicable.
		/// </summary>
		public Point MouseDownLocation { get; private set; }

		/// <summary>
		/// Provides the container element that helps provide context for 
		/// the MouseDownLocation property.  This is will be the same as 
		/// the object that raised the event when the Source was not a 
		/// ItemsControl.
		/// </summary>
		[Telemetric(false)]
		public FrameworkElement ContainerElement { get; private set; }

		/// <summary>
		/// Creates an instance of the type
		/// </summary>
		public DragInitiatedEventArgs(RoutedEvent routedEvent,
									  object source,
									  MouseButton mouseButton,
									  FrameworkElement containerElement,
									  Point mouseDownLocation)
			: base(routedEvent, source)
		{
			MouseButton = mouseButton;
			ContainerElement = containerElement;
			MouseDownLocation = mouseDownLocation;
		}

		internal DragInitiatedEventArgs(object source,
										MouseButton mouseButton,
										FrameworkElement containerElement,
										Point mouseDownLocation)
			: this(DragInitiatedEvent, source, mouseButton, containerElement, mouseDownLocation)
		{
		}

		/// <summary>
		/// Performs a standard drag drop operation.
		/// </summary>
		/// <param name="data">The data to be dragged.</param>
		/// <param name="allowedEffects">The allowed drag effects.</param>
		/// <param name="feedbackData">The optional drag feedback data.</param>
		/// <returns>The drag result.</returns>
		public DragSourceHelper.DragDropResult DoDragDrop(object data,
															DragDropEffects allowedEffects,
															DragFeedbackData feedbackData = null)
		{
			DragSourceHelper helper = TryGetDragSourceHelperInstance(OriginalSource) ?? TryGetDragSourceHelperInstance(Source);
			if (helper != null)
			{
				return helper.DoDragDrop(data,
										allowedEffects,
										feedbackData);
			}

			return DragDropResult.Empty;
		}
	}

	public class DragDropResult
	{
		public DragDropEffects Effect { get; private set; }

		public int? SelfDropIndex { get; private set; }

		public MouseButton MouseButton { get; private set; }

        public bool Canceled { get; private set; }

		internal DragDropResult(DragDropEffects effect, int? selfDropIndex, MouseButton mouseButton, bool canceled)
		{
			this.Effect = effect;
			this.MouseButton = mouseButton;
			this.SelfDropIndex = selfDropIndex;
			this.Canceled = canceled;
		}

		public static readonly DragSourceHelper.DragDropResult Empty = new DragDropResult(DragDropEffects.None, null/*selfDropIndex*/, MouseButton.Left/*mouseButton*/, false/*canceled*/); 
	}

	/// <summary>
	/// The event handler type for the DragInitiatedEvent.
	/// </summary>
	public delegate void DragInitiatedEventHandler(object sender, DragInitiatedEventArgs e);

	/// <summary>
	/// Provides the ability to enables a drag source to also monitor mouse movements
	/// to enable drag-drop operations natively.
	/// </summary>
	public static readonly DependencyProperty IsDragSourceProperty;

	/// <summary>
	/// Provides the ability to enables a drag source to ignore right clicks.
	/// </summary>
	public static readonly DependencyProperty AllowRightClickDragProperty;

	/// <summary>
	/// Provides the ability to enables a drag source to monitor mouse movements
	/// through the <see cref="PreviewMouseMove"/> event.
	/// </summary>
	public static readonly DependencyProperty UsePreviewMouseEventsProperty;

	/// <summary>
	/// Can be used to disable drag detection for specific drag sources in 
	/// a source element tree or for specific scenarios in a source element tree. 
	/// </summary>
	/// <remarks>In particular, this property can disable drag detection 
	/// for a selection band in a selectable ItemsControl and on element 
	/// in the drag source ItemsControl.</remarks>
	public static readonly DependencyProperty ExcludeFromDragDetectionProperty;

	/// <summary>
	/// Provides access to the minimum horizontal drag distance for the drag source.
	/// This provides the default value from the <see cref="SystemParameters.MinimumHorizontalDragDistance"/>.
	/// </summary>
	public static readonly DependencyProperty MinimumHorizontalDragDistanceProperty;

	/// <summary>
	/// Provides access to the minimum  vertical drag distance for the drag source.
	/// This provides the default value from the <see cref="SystemParameters.MinimumVerticalDragDistance"/>.
	/// </summary>
	public static readonly DependencyProperty MinimumVerticalDragDistanceProperty;

	private bool _monitoringDrag;
	private bool _usingPreviewMouseEvents;
	private readonly UIElement _source;
	private Point _mouseDownLocation;
	private MouseButton? _mouseDownButton;
	private FrameworkElement _mouseDownContainer;
	private bool _currentlyDragging;
	private DragFeedbackData _feedbackData;
	private Window _dragWindow;
	private bool _canceled;

	private static readonly DependencyPropertyKey DragSourceHelperInstancePropertyKey =
		DependencyProperty.RegisterAttachedReadOnly("DragSourceHelperInstance", typeof(DragSourceHelper), typeof(DragSourceHelper), new PropertyMetadata(null));

	public static readonly DependencyProperty DragSourceHelperInstanceProperty = DragSourceHelperInstancePropertyKey.DependencyProperty;

	/// <summary>
	/// The routed event that indicates that a drag 
	/// has been initiated on a drag source-enabled
	/// element.
	/// </summary>
	public static readonly RoutedEvent DragInitiatedEvent =
	   EventManager.RegisterRoutedEvent("DragInitiated",
										RoutingStrategy.Direct,
										typeof(DragInitiatedEventHandler),
										typeof(DragSourceHelper));

	private const string OnlyWorksWithUIElements = "DragSourceHelper can only operate with UIElement descendants.";

	public static readonly PropertyChangedEventArgs IsMonitoringDragProperty = new PropertyChangedEventArgs("IsMonitoringDrag");
	public static readonly PropertyChangedEventArgs UsingPreviewMouseEventsProperty = new PropertyChangedEventArgs("UsingPreviewMouseEvents");

	public DragSourceHelper(UIElement source)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source), OnlyWorksWithUIElements);

		_source = source;

		//Defaults...
		if (DependencyPropertyHelper.GetValueSource(_source, AllowRightClickDragProperty).BaseValueSource == BaseValueSource.Default)
			AllowRightClickDrag = false;

		_usingPreviewMouseEvents = GetUsePreviewMouseEvents(_source);
	}

	~DragSourceHelper()
	{
		Dispose(false);
	}

	public bool IsMonitoringDrag
	{
		get { return _monitoringDrag; }
		set
		{
			if (value != _monitoringDrag)
			{
				DettachMouseEvents(_usingPreviewMouseEvents);

				_monitoringDrag = value;

				if (_monitoringDrag)
				{
					AttachMouseEvents(_usingPreviewMouseEvents);
				}

				RaisePropertyChanged(IsMonitoringDragProperty);
			}
		}
	}

	public bool AllowRightClickDrag { get { return GetAllowRightClickDrag(_source); } set { SetAllowRightClickDrag(_source, value); } }

	public bool UsingPreviewMouseEvents
	{
		get { return _usingPreviewMouseEvents; }
		set
		{
			if (value != _usingPreviewMouseEvents)
			{
				DettachMouseEvents(_usingPreviewMouseEvents);

				_usingPreviewMouseEvents = value;

				if (_monitoringDrag)
				{
					AttachMouseEvents(_usingPreviewMouseEvents);
				}

				RaisePropertyChanged(UsingPreviewMouseEventsProperty);
			}
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Gets or sets the drag-drop feedback window.
	/// </summary>
	private Window DragWindow
	{
		get { return _dragWindow; }
		set
		{
			if (value != _dragWindow)
			{
				if (_dragWindow != null)
				{
					_dragWindow.Close();
				}

				_dragWindow = value;
			}
		}
	}

	private bool HasMouseDownInfo { get { return _mouseDownButton.HasValue; } }

	public bool CurrentlyDragging { get { return _currentlyDragging; } set { _currentlyDragging = value; } }

	private bool TrySetMouseDownInfo(MouseButtonEventArgs e)
	{
		// Return early if our mouse down info is not empty...
		if (HasMouseDownInfo)
		{
			return false;
		}

		// Only the left mouse button, or the right one when allowed, can start a drag.
		if (e.ChangedButton == MouseButton.Left ||
			(e.ChangedButton == MouseButton.Right && AllowRightClickDrag))
		{
			Visual originalSource = VisualTreeUtils.OriginalSourceOrVisualParent<Visual>(e);

			if (originalSource != null)
			{
				// Check if this element was excluded from participating in any drags...
				if (GetExcludeFromDragDetection(originalSource))
				{
					return false;
				}

				// Leave the mouse down to another drag source ...
				if (!IsChildOfSource(originalSource))
				{
					return false;
				}

				// Now rake in info depending on whether we allow multi items with mouse 
				// down over or single items on the container.
				ItemsControl itemsControl = _source as ItemsControl;
				if (itemsControl != null)
				{
					_mouseDownContainer = itemsControl.ContainerFromElement(originalSource) as FrameworkElement;

					if (_mouseDownContainer != null)
					{
						// Here the drag is to be initiated if there is a valid container hit from the mouse down...
						_mouseDownButton = e.ChangedButton;
						_mouseDownLocation = _mouseDownContainer.PointToScreen(e.GetPosition(_mouseDownContainer));

						return true;
					}
				}
				else
				{
					_mouseDownLocation = _source.PointToScreen(e.GetPosition(_source));
					_mouseDownButton = e.ChangedButton;

					return true;
				}
			}
		}

		return false;
	}

	private bool IsChildOfSource(Visual visual)
	{
		// Can just return true if we are not dealing with preview events...
		if (!GetUsePreviewMouseEvents(_source))
		{
			return true;
		}

		// Inspect the visual tree to see if another DragSourceHelper is being used...
		//    This check covers things like selection bands in a ListBox that may also want to
		//    participate 
		for (DependencyObject current = visual;
				current != null;
				current = VisualTreeHelper.GetParent(current))
		{
			if (current == _source)
			{
				// Reached our own source, indicate it is okay ...
				return true;
			}

			UIElement uiElement = current as UIElement;

			if (uiElement != null)
			{
				// Another element that is monitoring drags takes precedence
				DragSourceHelper dsh = GetHelperShim(uiElement, false);
				if (dsh != null && dsh.IsMonitoringDrag)
				{
					return false;
				}
			}
		}

		return false;
	}

	private bool TryClearMouseDownInfo(MouseButtonEventArgs upArgs)
	{
		// Clear the mouse down info when no args are given or the released button matches the one pressed.
		if (upArgs == null || (_mouseDownButton.HasValue && _mouseDownButton.Value == upArgs.ChangedButton))
		{
			_mouseDownContainer = null;
			_mouseDownButton = null;
			_mouseDownLocation = new Point();
			return true;
		}

		return false;
	}

	private bool MatchesMouseDownInfo(MouseEventArgs e)
	{
		if (_mouseDownButton.HasValue)
		{
			if (_mouseDownButton.Value == MouseButton.Left)
			{
				return e.LeftButton == MouseButtonState.Pressed;
			}
			else if (_mouseDownButton.Value == MouseButton.Right)
			{
				return e.RightButton == MouseButtonState.Pressed;
			}
		}

		return false;
	}

	public static bool IsMouseMovementOverDragThreshold(Point pos1,
														Point pos2)
	{
		return IsMouseMovementOverDragThreshold(pos1,
												pos2,
												SystemParameters.MinimumHorizontalDragDistance,
												SystemParameters.MinimumVerticalDragDistance);
	}

	public static bool IsMouseMovementOverDragThreshold(Point pos1,
														Point pos2,
														double horizontalThreshold,
														double verticalThreshold)
	{
		return !(EpsilonCompare.Compare(Math.Abs(pos1.X - pos2.X), horizontalThreshold) < 0 &&
				 EpsilonCompare.Compare(Math.Abs(pos1.Y - pos2.Y), verticalThreshold) < 0);
	}

	private bool InitiateDragMovementAchieved(MouseEventArgs e)
	{
		if (HasMouseDownInfo)
		{
			Point currentPos = _source.PointToScreen(e.GetPosition(_source));

			double hThreshold = GetMinimumHorizontalDragDistance(_source);
			double vThreshold = GetMinimumVerticalDragDistance(_source);

			return IsMouseMovementOverDragThreshold(currentPos,
													_mouseDownLocation,
													hThreshold,
													vThreshold);
		}

		return false;
	}

	private void CancelDragMonitoring()
	{
		_mouseDownContainer = null;
		_mouseDownButton = null;
		_mouseDownLocation = new Point();

		CleanDragState();
	}

	#region Source-supplied Mouse Event Attach Helpers

	private void AttachMouseEvents(bool usePreview)
	{
		if (usePreview)
		{
			_source.PreviewMouseDown += OnMouseDown;
			_source.PreviewMouseMove += OnMouseMove;
			_source.PreviewMouseUp += OnMouseUp;
		}
		else
		{
			_source.MouseDown += OnMouseDown;
			_source.MouseMove += OnMouseMove;
			_source.MouseUp += OnMouseUp;
		}

		_source.LostMouseCapture += OnLostMouseCapture;
	}

	private void DettachMouseEvents(bool usePreview)
	{
		_source.LostMouseCapture -= OnLostMouseCapture;

		if (usePreview)
		{

			_source.PreviewMouseUp -= OnMouseUp;
			_source.PreviewMouseMove -= OnMouseMove;
			_source.PreviewMouseDown -= OnMouseDown;
		}
		else
		{
			_source.MouseUp -= OnMouseUp;
			_source.MouseMove -= OnMouseMove;
			_source.MouseDown -= OnMouseDown;
		}
	}

	#endregion

	private void InitiateDrag(MouseEventArgs e)
	{
		try
		{
			_source.LostMouseCapture -= OnLostMouseCapture;
			e.Handled = OnDragInitiated(e);
		}
		finally
		{
			TryClearMouseDownInfo(null);

			if (IsMonitoringDrag)
			{
				_source.LostMouseCapture += OnLostMouseCapture;
			}
		}
	}

	#region Source-supplied Mouse Event Handlers

	private void OnMouseDown(object sender,
						MouseButtonEventArgs e)
	{
		if (!e.Handled)
		{
			TrySetMouseDownInfo(e);

			if (InitiateDragMovementAchieved(e))
			{
				InitiateDrag(e);
			}
		}
	}

	private void OnMouseUp(object sender,
							MouseButtonEventArgs e)
	{
		if (!e.Handled)
		{
			if (TryClearMouseDownInfo(e))
			{
				CleanDragState();
			}
		}
	}

	private void OnMouseMove(object sender,
							MouseEventArgs e)
	{
		if (e.Handled || _currentlyDragging)
		{
			return;
		}

		if (MatchesMouseDownInfo(e))
		{
			if (InitiateDragMovementAchieved(e))
			{
				InitiateDrag(e);
			}
		}
	}

	private void OnLostMouseCapture(object sender, MouseEventArgs e)
	{
		// Clears the mouse down info and any drag state.
		CancelDragMonitoring();
	}

	#endregion

	#region Drag-supplied Event Handlers

	private void OnGiveFeedback(object sender,
								GiveFeedbackEventArgs e)
	{
		if (_feedbackData != null)
		{
			e.Handled = true;

			e.UseDefaultCursors = _feedbackData.UseDefaultCursors;
			if (!_feedbackData.UseDefaultCursors)
			{
				Mouse.SetCursor(Cursors.Arrow);
			}

			Window window = TryGetDragFeedbackWindow();
			if (window != null)
			{
				Vector offset = _feedbackData.Offset ?? new Vector(16, 0);
				Point pt = PixelConverter.ToLogical(NativeHelpers.MousePosition) + offset;

				window.Top = pt.Y;
				window.Left = pt.X;

				if (!window.IsVisible)
				{
					window.Show();
				}
			}
		}
	}

	private void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
	{
		DragDropSupport.StandardQueryContinueInitiatedDrag(sender, e);
		_canceled = e.Action == DragAction.Cancel;
	}

	#endregion

	private bool OnDragInitiated(MouseEventArgs e)
	{
		if (_mouseDownButton.HasValue)
		{
			ItemsControl itemsControl = _source as ItemsControl;
			if (itemsControl != null)
			{
				// Should only get here if this is true..
				if (_mouseDownContainer != null &&
					PresentationSource.FromVisual(_mouseDownContainer) != null)
				{
					Point containerMouseDownPoint = _mouseDownContainer.PointFromScreen(_mouseDownLocation);

					return _source.RaiseRoutedEvent(new DragInitiatedEventArgs(_mouseDownContainer,
																				_mouseDownButton.Value,
																				_mouseDownContainer,
																				containerMouseDownPoint));
				}
			}
			else
			{
				if (PresentationSource.FromVisual(_source) != null)
				{
					Point mouseDownPoint = _source.PointFromScreen(_mouseDownLocation);

					return _source.RaiseRoutedEvent(new DragInitiatedEventArgs(e.OriginalSource,
																				_mouseDownButton.Value,
																				_source as FrameworkElement,
																				mouseDownPoint));
				}
			}
		}

		return false;
	}

	private DragDropResult DoDragDrop(object data,
									DragDropEffects allowedEffects,
									DragFeedbackData feedbackData)
	{
		if (allowedEffects == DragDropEffects.None)
		{
			return DragDropResult.Empty;
		}

		if (data == null)
		{
			return DragDropResult.Empty;
		}

		_feedbackData = feedbackData;

		DragDrop.AddQueryContinueDragHandler(_source, OnQueryContinueDrag);

		bool attachFeedback = _feedbackData != null;
		if (attachFeedback)
		{
			DragDrop.AddGiveFeedbackHandler(_source, OnGiveFeedback);
		}

		_currentlyDragging = true;

		try
		{
			DragDropEffects effect = DragDrop.DoDragDrop(_source, data, allowedEffects);
			int? selfDropIndex = GetSelfDropIndex(_source);

			return new DragDropResult(effect, selfDropIndex, _mouseDownButton.GetValueOrDefault(), _canceled);
		}
		finally
		{
			_currentlyDragging = false;

			DragDrop.RemoveQueryContinueDragHandler(_source, OnQueryContinueDrag);

			if (attachFeedback)
			{
				DragDrop.RemoveGiveFeedbackHandler(_source, OnGiveFeedback);
			}

			CleanDragState();
		}
	}

	private object GetFeedbackDataIfPossible(object data,
											object feedbackData,
											DataTemplate feedbackDataTemplate)
	{
		if (feedbackDataTemplate == null)
		{
			return null;
		}

		// try to apply the current data as the drag feedback if possible
		if (feedbackData == null)
		{
			Type dataType = feedbackDataTemplate.DataType as Type;

			// first see if the drag data is compatible with the typed drag feedback datatemplate
			if (dataType != null && dataType.IsAssignableFrom(data.GetType()))
			{
				return data;
			}
			else
			{
				// otherwise, see if any of the drag data formats are supported by the typed feedback datatemplate
				IDataObject dataObject = data as IDataObject;
				if (dataObject != null)
				{
					string[] formats = dataObject.GetFormats();
					for (int i = 0; i < formats.Length; i++)
					{
						object formattedData = dataObject.GetData(formats[i]);
						if (formattedData != null && dataType != null && dataType.IsAssignableFrom(formattedData.GetType()))
						{
							return formattedData;
						}
					}
				}
			}
		}

		// but don't default to the drag data
		return feedbackData;
	}

	private int? GetSelfDropIndex(UIElement element)
	{
		ItemsControlDragDropHelper helper = element.GetValue(ItemsControlDragDropHelper.DragDropHelperInstanceProperty) as ItemsControlDragDropHelper;

		if (helper == null)
		{
			return null;
		}

		return helper.SelfDropIndex;
	}

	private Window TryGetDragFeedbackWindow()
	{
		if (DragWindow == null)
		{
			if (_feedbackData == null)
			{
				return null;
			}

			var window = new DragFeedbackWindow
			{
				WindowStyle = WindowStyle.None,
				MaxWidth = 240,
				MaxHeight = 240,
				Opacity = .7,
				Padding = new Thickness(0),
				BorderThickness = new Thickness(0),
				AllowsTransparency = true,
				Background = Brushes.Transparent,
				ResizeMode = ResizeMode.NoResize,
				WindowState = WindowState.Normal,
				WindowStartupLocation = WindowStartupLocation.Manual,
				ShowActivated = false,
				SizeToContent = SizeToContent.WidthAndHeight,
				Content = _feedbackData.Data,
				ContentTemplate = _feedbackData.Template,
				ShowInTaskbar = false,
				Topmost = true,
			};

			window.InvalidateMeasure();
			window.UpdateLayout();

			DragWindow = window;
		}

		return DragWindow;
	}

	private void CleanDragState()
	{
		_feedbackData = null;
		_canceled = false;
		DragWindow = null;
	}

	public static bool GetInsertAfter(Point pos, Orientation orientation, FrameworkElement targetElement)
	{
		if (orientation == Orientation.Vertical)
		{
			return pos.Y >= (targetElement.ActualHeight / 2);
		}

		return pos.X >= (targetElement.ActualWidth / 2);
	}

	private void RaisePropertyChanged(PropertyChangedEventArgs args)
	{
		if (PropertyChanged != null)
		{
			PropertyChanged.Invoke(this, args);
		}
	}

	private void RaisePropertiesChanged(System.Collections.Generic.IEnumerable<PropertyChangedEventArgs> args)
	{
		if (args != null)
		{
			if (PropertyChanged != null)
			{
				foreach (PropertyChangedEventArgs arg in args)
				{
					PropertyChanged.Invoke(this, arg);
				}
			}
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		if (disposing)
		{
			IsMonitoringDrag = false;
			CleanDragState();
		}
	}

	static DragSourceHelper()
	{
		var propertyHelper = default(Ellevo.Presentation.PropertyHelper<DragSourceHelper>);
		propertyHelper = propertyHelper.RegisterAttached<bool>(ref IsDragSourceProperty, "IsDragSource", false, FrameworkPropertyMetadataOptions.None, OnIsDragSourcePropertyChanged);
		propertyHelper = propertyHelper.RegisterAttached<bool>(ref AllowRightClickDragProperty, "AllowRightClickDrag", false, FrameworkPropertyMetadataOptions.None);
		propertyHelper = propertyHelper.RegisterAttached<bool>(ref UsePreviewMouseEventsProperty, "UsePreviewMouseEvents", false, FrameworkPropertyMetadataOptions.None, OnUsePreviewMouseEventsPropertyChanged);
		propertyHelper = propertyHelper.RegisterAttached<bool>(ref ExcludeFromDragDetectionProperty, "ExcludeFromDragDetection", false, FrameworkPropertyMetadataOptions.Inherits);
		propertyHelper = propertyHelper.RegisterAttached<double>(ref MinimumHorizontalDragDistanceProperty, "MinimumHorizontalDragDistance", SystemParameters.MinimumHorizontalDragDistance, FrameworkPropertyMetadataOptions.None);
		propertyHelper.RegisterAttached<double>(ref MinimumVerticalDragDistanceProperty, "MinimumVerticalDragDistance", SystemParameters.MinimumVerticalDragDistance, FrameworkPropertyMetadataOptions.None);
	}

	public static DragSourceHelper GetDragSourceHelperInstance(UIElement element)
	{
		return element.GetValue(DragSourceHelperInstanceProperty) as DragSourceHelper;
	}

	private static DragSourceHelper TryGetDragSourceHelperInstance(object element)
	{
		DependencyObject dependencyObject = element as DependencyObject;
		return dependencyObject?.GetValue(DragSourceHelperInstanceProperty) as DragSourceHelper;
	}

	public static void SetIsDragSource(UIElement element, bool value)
	{
		element.SetValue(IsDragSourceProperty, BooleanBoxes.Box(value));
	}

	public static bool GetIsDragSource(UIElement element)
	{
		return (bool)element.GetValue(IsDragSourceProperty);
	}

	public static void SetUsePreviewMouseEvents(UIElement itemsControl, bool value)
	{
		itemsControl.SetValue(UsePreviewMouseEventsProperty, BooleanBoxes.Box(value));
	}

	public static bool GetUsePreviewMouseEvents(UIElement source)
	{
		return (bool)source.GetValue(UsePreviewMouseEventsProperty);
	}

	public static void SetAllowRightClickDrag(UIElement source, bool value)
	{
		source.SetValue(AllowRightClickDragProperty, BooleanBoxes.Box(value));
	}

	public static bool GetAllowRightClickDrag(UIElement source)
	{
		return (bool)source.GetValue(AllowRightClickDragProperty);
	}

	public static bool GetExcludeFromDragDetection(DependencyObject obj)
	{
		return (bool)obj.GetValue(ExcludeFromDragDetectionProperty);
	}

	public static void SetExcludeFromDragDetection(DependencyObject obj, bool value)
	{
		obj.SetValue(ExcludeFromDragDetectionProperty, BooleanBoxes.Box(value));
	}

	public static void SetMinimumHorizontalDragDistance(UIElement element, double value)
	{
		element.SetValue(MinimumHorizontalDragDistanceProperty, value);
	}

	public static double GetMinimumHorizontalDragDistance(UIElement element)
	{
		return (double)element.GetValue(MinimumHorizontalDragDistanceProperty);
	}

	public static void SetMinimumVerticalDragDistance(UIElement element, double value)
	{
		element.SetValue(MinimumVerticalDragDistanceProperty, value);
	}

	public static double GetMinimumVerticalDragDistance(UIElement element)
	{
		return (double)element.GetValue(MinimumVerticalDragDistanceProperty);
	}

	// Kept for compatibility purposes.
	public static void AddDragInitiatedHandler(DependencyObject obj,
											   DragInitiatedEventHandler handler)
	{
		UIElement uiElement = obj as UIElement;

		if (uiElement != null)
		{
			uiElement.AddHandler(DragInitiatedEvent, handler);
		}
	}

	public static void RemoveDragInitiatedHandler(DependencyObject obj,
												  DragInitiatedEventHandler handler)
	{
		UIElement uiElement = obj as UIElement;

		if (uiElement != null)
		{
			uiElement.RemoveHandler(DragInitiatedEvent, handler);
		}
	}

	private static DragSourceHelper GetHelperShim(UIElement element, bool createNewIfNone)
	{
		DragSourceHelper helper = GetDragSourceHelperInstance(element);

		if (helper == null && createNewIfNone)
		{
			helper = new DragSourceHelper(element);
			element.SetValue(DragSourceHelperInstancePropertyKey, helper);
		}

		return helper;
	}

	private static void RemoveHelperShim(UIElement element)
	{
		DragSourceHelper dragSourceHelper = GetDragSourceHelperInstance(element);

		if (dragSourceHelper != null)
		{
			element.ClearValue(DragSourceHelperInstancePropertyKey);
			dragSourceHelper.Dispose();
		}
	}

	private static void OnIsDragSourcePropertyChanged(DependencyObject obj,
														DependencyPropertyChangedEventArgs e)
	{
		UIElement uiElement = VerifyIsUIElement(obj);

		bool newValue = (bool)e.NewValue;
		DragSourceHelper helper = GetHelperShim(uiElement, newValue);

		if (newValue)
		{
			helper.IsMonitoringDrag = true;
		}
		else
		{
			// keep it simple -- don't track for disconnect
			if (helper != null)
			{
				helper.IsMonitoringDrag = false;
			}
		}
	}

	private static void OnUsePreviewMouseEventsPropertyChanged(DependencyObject obj,
																DependencyPropertyChangedEventArgs e)
	{
		UIElement uiElement = VerifyIsUIElement(obj);

		bool newValue = (bool)e.NewValue;
		DragSourceHelper helper = GetHelperShim(uiElement, false);

		if (helper != null)
		{
			helper.UsingPreviewMouseEvents = newValue;
		}
	}

	private static UIElement VerifyIsUIElement(DependencyObject obj)
	{
		UIElement uiElement = obj as UIElement;

		if (uiElement == null)
		{
			throw new InvalidOperationException(OnlyWorksWithUIElements);
		}

		return uiElement;
	}
}
}
