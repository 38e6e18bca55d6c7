using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls {
	/// <summary>
	/// Layout that is very similar to ContentPresenter, except for it does not restrict the size of its child
	/// and if child becomes bigger, layout becomes bigger as well. Child cannot be collapsed.
	/// </summary>
	[ContentProperty("Child")]
	public class ElasticLayout: FrameworkElement {
		private FrameworkElement _child;
		private bool _childIsLogicalChild = true;
		private Size? _lastChildSize;
		private Size _lastMeasureAvailableSize;

		public bool ChildIsLogicalChild {
			get {
				return _childIsLogicalChild;
			}
			set {
				if(_childIsLogicalChild == value) {
					return;
				}
				_childIsLogicalChild = value;

				if(_child != null) {
					if(_childIsLogicalChild) {
						AddLogicalChild(_child);
					} else {
						RemoveLogicalChild(_child);
					}
				}
			}
		}

		public FrameworkElement Child {
			get {
				return _child;
			}
			set {
				// No changes
				if(value == _child) {
					return;
				}
				// Remove old
				if(_child != null) {
					RemoveVisualChild(_child);
					if(_childIsLogicalChild) {
						RemoveLogicalChild(_child);
					}
				}
				_child = value;
				// Add new
				if(_child != null) {
					AddVisualChild(_child);
					if(_childIsLogicalChild) {
						AddLogicalChild(_child);
					}
				}
				_lastChildSize = null;
			}
		}


		protected override Visual GetVisualChild(int index) {
			if(index != 0 || _child == null) {
				throw new System.ArgumentException("index");
			}
			return _child;
		}

		protected override int VisualChildrenCount {
			get {
				return _child != null ? 1 : 0;
			}
		}

		protected override Size MeasureOverride(Size availableSize) {
			if(_child != null) { // Should not have VirtualizingCollectionControl there.
				_child.Measure(availableSize);
				var size = _child.DesiredSize;
				// This is very important: mouse events will be triggered only when VirtualizingCollectionControl
				// (which is a parent of any ListView) changes it's size. But since this size also depends on 
				// ListView your own size - it cannot change. so when your size changes - you have to let listview
				// to measure itslef as well, but measure must happen in a different way: the size of VirtualizingCollectionControl
				// must not change. Returing the same (last) size helps here. I am not sure why similar thing does not happen
				// to plain ContentPresenter.
				if(_lastChildSize.HasValue && availableSize == _lastMeasureAvailableSize) {
					var lastSize = _lastChildSize.Value;
					double width = size.Width;
					if(width < lastSize.Width) {
						width = lastSize.Width;
					}
					double height = size.Height;
					if(height < lastSize.Height) {
						height = lastSize.Height;
					}
					Size newSize = new Size(width, height);
					_lastChildSize = newSize;
					return newSize;
				}
				_lastChildSize = size;
				_lastMeasureAvailableSize = availableSize;
				return size;
			}
			return default(Size);
		}

		protected override Size ArrangeOverride(Size finalSize) {
			if(_child != null) {
				_child.Arrange(new Rect(new Point(), finalSize));
			}
			return finalSize;
		}

		protected override IEnumerator LogicalChildren {
			get {
				if(_child != null && _childIsLogicalChild) {
					yield return _child;
				}
			}
		}
	}
}
