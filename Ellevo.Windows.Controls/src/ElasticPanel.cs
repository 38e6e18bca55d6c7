using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls {
	/// <summary>
	/// Panel that distributes children vertically: all children are charged with a weight value, which
	/// is the weight of the current child relative to other children; each child is displayed so that
	/// the weights of all children average to 1.
	/// </summary>
	public class ElasticPanel: Panel {
		#region Constants
		/// <summary>
		/// Amount of virtual compound weight.
		/// </summary>
		private const int RecalcWeightSum = 1000000;
		/// <summary>
		/// Height of the gap between children.
		/// </summary>
		private const int ChildGap = 2;
		/// <summary>
		/// Minimum height of the child.
		/// </summary>
		private const int MinChildSize = 50;
		#endregion
		#region Drag handling
		/// <summary>
		/// Whether child is being resized with a mouse.
		/// </summary>
		private bool _isDragging;
		/// <summary>
		/// Whether next measure must recalculate weights.
		/// </summary>
		private bool _needWeightRecalc;
		/// <summary>
		/// Ratio between the mouse movemens and weight change. Is set during resize. Is an integer
		/// being stored in a double variable.
		/// </summary>
		private double _childWeightRatio;
		/// <summary>
		/// Mouse trap info for an element currently under the mouse.
		/// </summary>
		private MouseTrapInfo _currentMouseOver;
		#endregion
		#region Events
		public event RoutedEventHandler ChildrenResized {
			add {
				AddHandler(ChildrenResizedEvent, value);
			}
			remove {
				RemoveHandler(ChildrenResizedEvent, value);
			}
		}
		/// <summary>
		/// Routed event raised by children when they are resized.
		/// </summary>
		public static readonly RoutedEvent ChildrenResizedEvent =
			EventManager.RegisterRoutedEvent(nameof(ChildrenResized), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ElasticPanel));
		#endregion
		#region Dependency properties
		/// <summary>
		/// A dependency property that is attached in this panel to all children containing their virtual height.
		/// </summary>
		private static readonly DependencyProperty VirtualHeightProperty;
		/// <summary>
		/// Dependency property for child's height percentage, provided at the time of creation.
		/// </summary>
		public static readonly DependencyProperty DesiredHeightRatioProperty;
		/// <summary>
		/// Dependency property for the height percentage of a child item.
		/// </summary>
		public static readonly DependencyProperty UnitWeightProperty;
		/// <summary>
		/// Dependency property for the <see cref="Padding"/>.
		/// </summary>
		public static readonly DependencyProperty PaddingProperty;
		/// <summary>
		/// Dependency property for the <see cref="MinChildHeight"/>.
		/// </summary>
		public static readonly DependencyProperty MinChildHeightProperty;
		/// <summary>
		/// Dependency property for the <see cref="ResizeGripThickness"/>.
		/// </summary>
		public static readonly DependencyProperty ResizeGripThicknessProperty;
		/// <summary>
		/// Dependency property for the <see cref="ResizeGripBrush"/>.
		/// </summary>
		public static readonly DependencyProperty ResizeGripBrushProperty;
		/// <summary>
		/// Dependency property for the <see cref="ResizeGripHorizontalPadding"/>.
		/// </summary>
		public static readonly DependencyProperty ResizeGripHorizontalPaddingProperty;
		/// <summary>
		/// Dependency property for the <see cref="NotifyOnChildrenResize"/>.
		/// </summary>
		public static readonly DependencyProperty NotifyOnChildrenResizeProperty;
		/// <summary>
		/// Dependency property for the <see cref="SeparatorColor"/>.
		/// </summary>
		public static readonly DependencyProperty SeparatorColorProperty;
		#endregion
		#region Constructor
		/// <summary>
		/// Constructor.
		/// </summary>
		static ElasticPanel() {
			EventManager.RegisterClassHandler(typeof(ElasticPanel), Mouse.LostMouseCaptureEvent,
											  new MouseEventHandler(OnLostMouseCapture));
			new PropertyHelper<ElasticPanel>()
				.RegisterAttached(ref VirtualHeightProperty, "VirtualHeight", -1, FrameworkPropertyMetadataOptions.None)
				.RegisterAttached(ref DesiredHeightRatioProperty, "DesiredHeightRatio", 1.0, FrameworkPropertyMetadataOptions.None)
				.RegisterAttached(ref UnitWeightProperty, "UnitWeight", 1.0, FrameworkPropertyMetadataOptions.None)
				.AddOwner(ref PaddingProperty, Control.PaddingProperty, new Thickness(), FrameworkPropertyMetadataOptions.AffectsMeasure, OnPaddingPropertyChanged)
				.Register(ref MinChildHeightProperty, nameof(MinChildHeight), MinChildSize, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
				.Register(ref ResizeGripThicknessProperty, nameof(ResizeGripThickness), 2, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
				.Register<Brush>(ref ResizeGripBrushProperty, nameof(ResizeGripBrush), Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
				.Register(ref ResizeGripHorizontalPaddingProperty, nameof(ResizeGripHorizontalPadding), 5, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
				.Register(ref NotifyOnChildrenResizeProperty, nameof(NotifyOnChildrenResize), true, FrameworkPropertyMetadataOptions.None)
				.Register(ref SeparatorColorProperty, nameof(SeparatorColor), Colors.LightGray, FrameworkPropertyMetadataOptions.AffectsRender, OnSeparatorColorChanged);
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		public ElasticPanel() {
			SnapsToDevicePixels = true;
		}
		#endregion
		#region Child handling
		/// <summary>
		/// Whether children info is recalculated.
		/// </summary>
		private bool _recalcEnabled = true;
		/// <summary>
		/// List of children info. <see cref="ChildInfo"/> is calculated when is really nessesary.
		/// </summary>
		private readonly List<ChildInfo> _childrenInfo = new List<ChildInfo>();
		/// <summary>
		/// Gets or sets whether children recalculation is enabled.
		/// Enabling it invalidates the measure.
		/// </summary>
		public bool ChildrenRecalculationEnabled {
			get {
				return _recalcEnabled;
			}
			set {
				if(_recalcEnabled == value) {
					return;
				}
				_recalcEnabled = value;
				if(_recalcEnabled) {
					InvalidateMeasure();
				}
			}
		}
		/// <summary>
		/// Marks weights to be recalculated from virtual heights and invalidates the measure.
		/// </summary>
		private void RecalculateWeights() {
			_needWeightRecalc = true;
			InvalidateMeasure();
		}
		#endregion
		#region Padding
		/// <summary>
		/// Gets or sets the padding between the panel and children.
		/// </summary>
		public Thickness Padding {
			get {
				return (Thickness)GetValue(PaddingProperty);
			}
			set {
				SetValue(PaddingProperty, value);
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		private static void OnPaddingPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
			ElasticPanel panel = obj as ElasticPanel;
			if(panel != null) {
				panel.OnPaddingChanged((Thickness)args.OldValue, (Thickness)args.NewValue);
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		private void OnPaddingChanged(Thickness oldValue, Thickness newValue) {
			InvalidateMeasure();
		}
		#endregion
		#region Virtual height
		/// <summary>
		/// Sets an attached virtual height of the element.
		/// </summary>
		private static void SetVirtualHeight(DependencyObject obj, int ratio) {
			obj.SetValue(VirtualHeightProperty, ratio);
		}
		/// <summary>
		/// Gets an attached virtual height of the element.
		/// </summary>
		private static int GetVirtualHeight(DependencyObject obj) {
			return (int)obj.GetValue(VirtualHeightProperty);
		}
		#endregion
		#region Desired height ratio
		/// <summary>
		/// Sets attached value for child's height percentage.
		/// </summary>
		public static void SetDesiredHeightRatio(DependencyObject obj, double ratio) {
			obj.SetValue(DesiredHeightRatioProperty, ratio);
		}
		/// <summary>
		/// Gets attached value for child's height percentage.
		/// </summary>
		public static double GetDesiredHeightRatio(DependencyObject obj) {
			return (double)obj.GetValue(DesiredHeightRatioProperty);
		}
		#endregion
		#region Unit weight
		/// <summary>
		/// Sets attached value for child's height percentage.
		/// </summary>
		public static void SetUnitWeight(DependencyObject obj, double weight) {
			obj.SetValue(UnitWeightProperty, weight);
		}
		/// <summary>
		/// Gets attached value for child's height percentage.
		/// </summary>
		public static double GetUnitWeight(DependencyObject obj) {
			return (double)obj.GetValue(UnitWeightProperty);
		}
		#endregion
		#region Min child height
		/// <summary>
		/// Gets or sets the minimum child height.
		/// </summary>
		public int MinChildHeight {
			get {
				return (int)GetValue(MinChildHeightProperty);
			}
			set {
				SetValue(MinChildHeightProperty, value);
			}
		}
		#endregion Min child height
		#region Resize grip thickness
		/// <summary>
		/// Gets or sets the thickness of the resize grip, which is the gap between the children.
		/// </summary>
		public int ResizeGripThickness {
			get {
				return (int)GetValue(ResizeGripThicknessProperty);
			}
			set {
				SetValue(ResizeGripThicknessProperty, value);
			}
		}
		#endregion Resize grip thickness
		#region Resize grip brush
		/// <summary>
		/// Gets or sets the brush of the resize grip, which is the gap between the children.
		/// </summary>
		public Brush ResizeGripBrush {
			get {
				return (Brush)GetValue(ResizeGripBrushProperty);
			}
			set {
				SetValue(ResizeGripBrushProperty, value);
			}
		}
		#endregion Resize grip brush
		#region Resize grip horizontal padding
		/// <summary>
		/// Gets or sets horizontal padding for the resize grip.
		/// </summary>
		public int ResizeGripHorizontalPadding {
			get {
				return (int)GetValue(ResizeGripHorizontalPaddingProperty);
			}
			set {
				SetValue(ResizeGripHorizontalPaddingProperty, value);
			}
		}
		#endregion Resize grip horizontal padding
		#region Notify on children resize
		/// <summary>
		/// Gets or sets whether to notify about children resize or not.
		/// </summary>
		public bool NotifyOnChildrenResize {
			get {
				return (bool)GetValue(NotifyOnChildrenResizeProperty);
			}
			set {
				SetValue(NotifyOnChildrenResizeProperty, value);
			}
		}
		#endregion Notify on children resize
		#region Separator color
		/// <summary>
		/// Gets or sets the separator color.
		/// </summary>
		public Color SeparatorColor {
			get {
				return (Color)GetValue(SeparatorColorProperty);
			}
			set {
				SetValue(SeparatorColorProperty, value);
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		private static void OnSeparatorColorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
			((ElasticPanel)obj).OnSeparatorColorChanged((Color)args.NewValue);
		}
		/// <summary>
		/// Brush for <see cref="SeparatorColor"/> property.
		/// </summary>
		private Brush _separatorBrush = Brushes.LightGray;
		/// <summary>
		/// Caches brush for the <see cref="SeparatorColor"/> property.
		/// </summary>
		private void OnSeparatorColorChanged(Color color) {
			_separatorBrush = FreezeHelper.GetFrozen(new SolidColorBrush(Color.FromArgb(96, color.R, color.G, color.B)));
		}
		#endregion Separator color
		#region Public
		/// <summary>
		/// Adds child with the specified priority to children info in the Panel.
		/// </summary>
		public void AddChild(FrameworkElement child, double? heightIndex) {
			if(heightIndex.HasValue) {
				SetDesiredHeightRatio(child, heightIndex.Value);
			}
			Children.Add(child);
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		public IEnumerable<PanelChildInfo> GetChildrenWithHeightIndices() {
			return GetChildrenInfo().Select(child => new PanelChildInfo { Element = child.Element, HeightPercentage = child.UnitWeight });
		}
		#endregion Public
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		public class PanelChildInfo {
			/// <summary>
			/// The element that is displayed by the panel.
			/// </summary>
			public FrameworkElement Element;
			/// <summary>
			/// The percentage of the height that is occupied by each item, compared to all children heights.
			/// </summary>
			public double HeightPercentage;
		}
		#region Classes
		/// <summary>
		/// Represents a gap between two elements that can be dragged to change the weight of each of the elements.
		/// </summary>
		private class MouseTrapInfo {
			#region Private
			private double? _aboveElementHeight;
			private double? _belowElementHeight;
			#endregion
			#region Properties
			/// <summary>
			/// The element above the trap.
			/// </summary>
			public ChildInfo Above {
				get;
				private set;
			}
			/// <summary>
			/// The element under the trap.
			/// </summary>
			public ChildInfo Below {
				get;
				private set;
			}
			/// <summary>
			/// The Y-position of the top side of the trap.
			/// </summary>
			public int Y {
				get;
				private set;
			}
			/// <summary>
			/// Absolute position of the above element.
			/// </summary>
			public double AbovePosition {
				get;
				private set;
			}
			/// <summary>
			/// Height the element above the trap.
			/// </summary>
			public double AboveElementHeight {
				get {
					if(_aboveElementHeight == null) {
						_aboveElementHeight = Above.Element.RenderSize.Height;
					}
					return _aboveElementHeight.Value;
				}
			}
			/// <summary>
			/// Height the element below the trap.
			/// </summary>
			public double BelowElementHeight {
				get {
					if(_belowElementHeight == null) {
						_belowElementHeight = Below.Element.RenderSize.Height;
					}
					return _belowElementHeight.Value;
				}
			}
			/// <summary>
			/// Minimum child height configured on the owning panel.
			/// </summary>
			public double PanelMinChildHeight {
				get;
				set;
			}
			/// <summary>
			/// Minimum height of the element above the trap.
			/// </summary>
			public double AboveElementMinHeight {
				get {
					return System.Math.Max(Above.Element.MinHeight, PanelMinChildHeight);
				}
			}
			/// <summary>
			/// Minimum height of the element below the trap.
			/// </summary>
			public double BelowElementMinHeight {
				get {
					return System.Math.Max(Below.Element.MinHeight, PanelMinChildHeight);
				}
			}
			#endregion
			#region Constructor
			/// <summary>
			/// Constructor.
			/// </summary>
			public MouseTrapInfo(int y, ChildInfo above, double abovePosition, ChildInfo below) {
				Y = y;
				Above = above;
				Below = below;
				AbovePosition = abovePosition;
			}
			#endregion
		}
		/// <summary>
		/// Describes a child of <see cref="ElasticPanel"/> and performs layout calcualtion.
		/// </summary>
		private class ChildInfo: IDisposable {
			#region Properties
			/// <summary>
			/// System API. Do not use.
			/// </summary>
			public int VirtualHeight {
				get {
					return GetVirtualHeight(Element);
				}
				set {
					SetVirtualHeight(Element, value);
				}
			}
			/// <summary>
			/// Relative value for item height with minimum value of 1. Actual item height is usually calculated as Available/Size; size is
			/// calculated as an average of all children.
			/// </summary>
			public double UnitWeight {
				get {
					return GetUnitWeight(Element);
				}
				set {
					SetUnitWeight(Element, value);
				}
			}
			/// <summary>
			/// System API. Do not use.
			/// </summary>
			public FrameworkElement Element {
				get;
				private set;
			}
			/// <summary>
			/// System API. Do not use.
			/// </summary>
			public bool IsNew {
				get;
				private set;
			}
			#endregion
			#region Constructor
			/// <summary>
			/// Constructor.
			/// </summary>
			public ChildInfo(FrameworkElement child) {
				Element = child;
				IsNew = (VirtualHeight <= 0);
			}
			#endregion
			#region Dispose pattern
			/// <summary>
			/// System API. Do not use.
			/// </summary>
			public void Dispose() {
			}
			#endregion
		}
		#endregion
		#region Layout
		/// <summary>
		/// Gets the children collection of the panel.
		/// </summary>
		private UIElementCollectionWithEvents MyCollection {
			get {
				return (UIElementCollectionWithEvents)InternalChildren;
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent) {
			UIElementCollection result = new UIElementCollectionWithEvents(this, logicalParent);
			((UIElementCollectionWithEvents)result).CollectionChanged += ResetChildrenInfo;
			return result;
		}
		/// <summary>
		/// Disposes and clears the children info.
		/// </summary>
		private void ResetChildrenInfo() {
			foreach(ChildInfo childInfo in _childrenInfo) {
				childInfo.Dispose();
			}
			_childrenInfo.Clear();
		}
		/// <summary>
		/// Collection with events that correcly removes logical children.
		/// </summary>
		private class UIElementCollectionWithEvents: UIElementCollection {
			/// <summary>
			/// Event, fired when collection changes.
			/// </summary>
			public event Action CollectionChanged;
			/// <summary>
			/// System API. Do not use.
			/// </summary>
			public UIElementCollectionWithEvents(UIElement visualParent, FrameworkElement logicalParent):
				base(visualParent, logicalParent) {
			}
			/// <summary>
			/// Adds an element to the end of the collection.
			/// </summary>
			public override int Add(UIElement element) {
				int index = base.Add(element);
				OnCollectionChanged();
				return index;
			}
			/// <summary>
			/// Clears the collection.
			/// </summary>
			public override void Clear() {
				base.Clear();
				OnCollectionChanged();
			}
			/// <summary>
			/// Inserts an element at the specified index.
			/// </summary>
			public override void Insert(int index, UIElement element) {
				base.Insert(index, element);
				OnCollectionChanged();
			}
			/// <summary>
			/// Removes the element from the collection.
			/// </summary>
			public override void Remove(UIElement element) {
				base.Remove(element);
				OnCollectionChanged();
			}
			/// <summary>
			/// Removes an element at the specified index.
			/// </summary>
			public override void RemoveAt(int index) {
				base.RemoveAt(index);
				OnCollectionChanged();
			}
			/// <summary>
			/// Removes a range of elements from the collection.
			/// </summary>
			public override void RemoveRange(int index, int count) {
				base.RemoveRange(index, count);
				OnCollectionChanged();
			}
			/// <summary>
			/// Called when the collection has changed.
			/// </summary>
			private void OnCollectionChanged() {
				CollectionChanged?.Invoke();
			}
		}
		/// <summary>
		/// A list of the mouse traps between the children.
		/// </summary>
		private readonly List<MouseTrapInfo> _mouseTraps = new List<MouseTrapInfo>();
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize) {
			var childrenInfo = GetChildrenInfo();
			if(childrenInfo.Count == 0) {
				// No children, no needs to recalc.
				return base.MeasureOverride(availableSize);
			}
			// Pad the avialble size so that all assigned heights are subtracted.
			Size paddedAvailableSize = ThicknessHelpers.PadSize(Padding, availableSize, true);
			int gapsSize = (childrenInfo.Count - 1) * ChildGap;
			double desiredSize = MinChildHeight * childrenInfo.Count + gapsSize;
			double subsize = System.Math.Max(paddedAvailableSize.Height - gapsSize, desiredSize);
			double maxWidth = paddedAvailableSize.Width;
			// Measure the heights of the nodes based on what size they would prefer.
			double maxChildWidth = 0;
			double height = 0;
			double subsizeUnit = subsize / childrenInfo.Count;
			foreach(ChildInfo childInfo in childrenInfo) {
				double childHeight = System.Math.Max(subsizeUnit * childInfo.UnitWeight, MinChildHeight);
				Size childSize = new Size(maxWidth, childHeight);
				childInfo.Element.Measure(childSize);
				Size actual = childInfo.Element.DesiredSize;
				maxChildWidth = System.Math.Max(actual.Width, maxChildWidth);
				actual.Height = System.Math.Max(actual.Height, MinChildHeight);
				height += (actual.Height + ChildGap);
			}
			height += ThicknessHelpers.Vertical(Padding);
			return new Size(maxChildWidth, height);
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize) {
			_mouseTraps.Clear();
			if(finalSize.Height <= 0) {
				// Cannot arrange > 0 width and 0 height.
				return finalSize;
			}
			var childrenInfo = GetChildrenInfo();
			if(childrenInfo.Count == 0) {
				return base.ArrangeOverride(finalSize);
			}
			// Pad the finalsize so that all assigned heights are subtracted
			Size paddedFinalSize = ThicknessHelpers.PadSize(Padding, finalSize, true);
			// Deduct the size of the sizers from the available height
			paddedFinalSize.Height -= (childrenInfo.Count - 1) * ChildGap;
			// The final height and width all fixed on the heights we calculated during the measure phase
			double subsizeUnit = paddedFinalSize.Height / childrenInfo.Count;
			double finalWidth = paddedFinalSize.Width;
			double top = Padding.Top;
			// Arrange the nodes
			for(int i = 0; i < childrenInfo.Count; i++) {
				ChildInfo childInfo = childrenInfo[i];
				double childHeight = System.Math.Max(subsizeUnit * childInfo.UnitWeight, MinChildHeight);
				Rect rect = new Rect(Padding.Left, top, finalWidth, childHeight);
				childInfo.Element.Arrange(rect);
				top += childHeight;
				if(i < childrenInfo.Count - 1) {
					_mouseTraps.Add(new MouseTrapInfo((int)top, childInfo, rect.Top, childrenInfo[i + 1]) { PanelMinChildHeight = MinChildHeight });
				}
				top += ChildGap;
			}
			top += Padding.Bottom;
			return new Size(finalSize.Width, top);
		}
		#endregion Layout
		#region Event Processing
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e) {
			int pos = (int)e.GetPosition(this).Y;
			if(_isDragging) {
				e.Handled = true;
				ResizeElementsUnderCapture(pos);
			} else {
				MouseTrapInfo childToTheTop =
					_mouseTraps.FirstOrDefault(trap => pos >= trap.Y && pos <= trap.Y + ChildGap);
				if(childToTheTop != null) {
					if(_currentMouseOver == null) {
						_currentMouseOver = childToTheTop;
						e.MouseDevice.OverrideCursor = Cursors.SizeNS;
					}
					e.Handled = true;
				} else if(_currentMouseOver != null) {
					_currentMouseOver = null;
					e.MouseDevice.OverrideCursor = null;
				}
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e) {
			base.OnMouseLeave(e);
			if(!_isDragging && _currentMouseOver != null) {
				_currentMouseOver = null;
				e.MouseDevice.OverrideCursor = null;
			}
		}
		/// <summary>
		/// Resizes an element being resizer by the pointer.
		/// </summary>
		private void ResizeElementsUnderCapture(int y) {
			if(_currentMouseOver == null) {
				CancelCapture();
			} else {
				int yDelta = y - _currentMouseOver.Y;
				double newAboveHeight = _currentMouseOver.AboveElementHeight + yDelta;
				double newBelowHeight = _currentMouseOver.BelowElementHeight - yDelta;
				if(newAboveHeight < _currentMouseOver.AboveElementMinHeight) {
					newAboveHeight = _currentMouseOver.AboveElementMinHeight;
					newBelowHeight = _currentMouseOver.AboveElementHeight + _currentMouseOver.BelowElementHeight - newAboveHeight;
				}
				if(newBelowHeight < _currentMouseOver.BelowElementMinHeight) {
					newBelowHeight = _currentMouseOver.BelowElementMinHeight;
					newAboveHeight = _currentMouseOver.AboveElementHeight + _currentMouseOver.BelowElementHeight - newBelowHeight;
				}
				int aboveRatio = (int)(newAboveHeight * _childWeightRatio);
				int belowRatio = (int)(newBelowHeight * _childWeightRatio);
				SetVirtualHeight(_currentMouseOver.Above.Element, aboveRatio);
				SetVirtualHeight(_currentMouseOver.Below.Element, belowRatio);
				RecalculateWeights();
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
			if(_currentMouseOver == null) {
				base.OnMouseLeftButtonDown(e);
			} else {
				e.Handled = true;
				double totalChildrenHeight = GetChildrenInfo().Sum(c => c.Element.ActualHeight);
				_childWeightRatio = RecalcWeightSum / totalChildrenHeight;
				InvalidateMeasure();
				_isDragging = true;
				CaptureMouse();
			}
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override void OnRender(DrawingContext dc) {
			base.OnRender(dc);
			Rect rect = new Rect(new Point(), RenderSize);
			dc.DrawRectangle(_separatorBrush, null, rect);
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
			if(_isDragging && CancelCapture()) {
				e.Handled = true;
			}
		}
		/// <summary>
		/// Whether thw element should be anginged in respect to other elements.
		/// </summary>
		private static bool ShouldArrangeElement(UIElement element) {
			return element != null && element.Visibility != Visibility.Collapsed;
		}
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		private static void OnLostMouseCapture(object sender, MouseEventArgs e) {
			e.Handled = true;
			ElasticPanel panel = (ElasticPanel)sender;
			panel.CancelCapture();
		}
		/// <summary>
		/// Cancels capture of the mouse. Resends handler notification.
		/// </summary>
		public bool CancelCapture() {
			if(_isDragging) {
				_isDragging = false;
				ReleaseMouseCapture();
				RaiseEvent(new RoutedEventArgs(ChildrenResizedEvent, this));
				return true;
			}
			return false;
		}
		#endregion
		#region Calculations
		/// <summary>
		/// System API. Do not use.
		/// </summary>
		private List<ChildInfo> GetChildrenInfo() {
			var visibleElements = InternalChildren.OfType<FrameworkElement>().Where(ShouldArrangeElement).ToList();
			if(!_childrenInfo.Select(c => c.Element).SequenceEqual(visibleElements)) {
				_childrenInfo.Clear();
				if(_recalcEnabled) {
					_childrenInfo.AddRange(visibleElements.Select(el => new ChildInfo(el)));
					double unitedSumUnit = (double)RecalcWeightSum / _childrenInfo.Count;
					// If not all elements are new, math must be syncronized.
					int syncCount = 0;
					int syncSum = 0;
					foreach(ChildInfo elementInfo in _childrenInfo.Where(ch => !ch.IsNew)) {
						syncCount++;
						syncSum += elementInfo.VirtualHeight;
					}
					double syncUnit = syncCount > 0 ? ((double)syncSum / syncCount) : 0;
					// Try to auto-calc all weights.
					double weightSum = 0;
					foreach(ChildInfo info in _childrenInfo) {
						if(!info.IsNew) {
							info.UnitWeight = syncUnit > 0 ? info.VirtualHeight / syncUnit : 0;
						} else {
							info.UnitWeight = System.Math.Max(GetDesiredHeightRatio(info.Element), 0.1);
						}
						weightSum += info.UnitWeight;
					}
					if(System.Math.Abs(_childrenInfo.Count - weightSum) > 0.001) {
						double small2big = _childrenInfo.Count / weightSum;
						foreach(ChildInfo info in _childrenInfo) {
							info.UnitWeight = info.UnitWeight * small2big;
						}
					}
					int totalHeight = 0;
					foreach(ChildInfo info in _childrenInfo) {
						info.VirtualHeight = (int)(info.UnitWeight * unitedSumUnit);
						totalHeight += info.VirtualHeight;
					}
					if(System.Math.Abs(RecalcWeightSum - totalHeight) > 100) {
						// Must dump new recalcluated sizes, because total height exceeds limits.
						double unitedSmall2bigCalcRatio = ((double)RecalcWeightSum / totalHeight);
						foreach(ChildInfo info in _childrenInfo) {
							info.VirtualHeight = (int)(info.VirtualHeight * unitedSmall2bigCalcRatio);
							info.UnitWeight = info.VirtualHeight / unitedSumUnit;
						}
					}
					_needWeightRecalc = false;
				}
			}
			// Must use spare fields, because otherwise on next iteration one element's weight can exceed 1 and others - become 0.
			if(_needWeightRecalc) {
				foreach(ChildInfo childInfo in _childrenInfo) {
					double unitedSumUnit = (double)RecalcWeightSum / _childrenInfo.Count;
					childInfo.UnitWeight = childInfo.VirtualHeight / unitedSumUnit;
				}
			}
			return _childrenInfo;
		}
		#endregion
	}
}
