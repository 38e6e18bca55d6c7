/*
 * Hosts tabs as a ListBox whose template supplies scroll buttons, a ScrollViewer and an items
 * host. It shares the four tab-size properties with TabsContainer by adding itself as an owner,
 * and routes each real change to an overridable hook. A selection change invalidates the items
 * host's measure, because the selected tab can need a different width. Arrange shows or collapses
 * the line-scroll buttons depending on whether the tabs fit at the minimum size. Mouse-wheel input
 * scrolls horizontally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using QuadeRex;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
	public class TabsControl : ListBox
	{
		public static readonly DependencyProperty MinTabSizeProperty;
		public static readonly DependencyProperty MaxTabSizeProperty;
		public static readonly DependencyProperty SharedTabSizeProperty;
		public static readonly DependencyProperty MinSelectedTabSizeProperty;
		private RepeatButton? _lineLeftButton;
		private RepeatButton? _lineRightButton;

		/// <summary>
		/// Floor used by SetSharedTabSize: smaller requested sizes are replaced by this value.
		/// </summary>
		private static readonly double DefaultTabSize;

		/// <summary>
		/// AddOwner keeps the same property identity as on TabsContainer, and attaches change
		/// callbacks that only TabsControl receives.
		/// </summary>
		static TabsControl()
		{
			MinTabSizeProperty =
				TabsContainer.MinTabSizeProperty.AddOwner(
					typeof(TabsControl),
					new PropertyMetadata(
						OnMinTabSizePropertyChanged
					));

			MaxTabSizeProperty =
				TabsContainer.MaxTabSizeProperty.AddOwner(
					typeof(TabsControl),
					new PropertyMetadata(
						OnMaxTabSizePropertyChanged
					));

			SharedTabSizeProperty =
				TabsContainer.SharedTabSizeProperty.AddOwner(
					typeof(TabsControl),
					new PropertyMetadata(
						OnSharedTabSizePropertyChanged
					));

			MinSelectedTabSizeProperty =
				TabsContainer.MinSelectedTabSizeProperty.AddOwner(
					typeof(TabsControl),
					new PropertyMetadata(
						OnMinSelectedTabSizePropertyChanged
					));

			DefaultTabSize = 106;

			DefaultStyleKeyProperty.OverrideMetadata(
				typeof(TabsControl),
				new FrameworkPropertyMetadata(typeof(TabsControl))
			);
		}

		public double MinTabSize
		{
			get => (double)GetValue(MinTabSizeProperty);
			set => SetValue(MinTabSizeProperty, value);
		}

		public double MaxTabSize
		{
			get => (double)GetValue(MaxTabSizeProperty);
			set => SetValue(MaxTabSizeProperty, value);
		}

		public double SharedTabSize
		{
			get => (double)GetValue(SharedTabSizeProperty);
			set => SetValue(SharedTabSizeProperty, value);
		}

		public double MinSelectedTabSize
		{
			get => (double)GetValue(MinSelectedTabSizeProperty);
			set => SetValue(MinSelectedTabSizeProperty, value);
		}


		protected UIElement? ItemsContainerElement { get; private set; }

		protected ScrollViewer? ScrollViewer { get; private set; }
		/// <summary>
		/// The scroll buttons are looked up by name and remain null if the template lacks them.
		/// Their visibility setters then do nothing.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_lineLeftButton = (RepeatButton?)GetTemplateChild("_lineLeftButton");
			_lineRightButton = (RepeatButton?)GetTemplateChild("_lineRightButton");
			// The ItemsPresenter or items-host panel found in the visual tree. It is the element
			// whose measure must be invalidated on selection changes.
			ItemsContainerElement =
				VisualTreeUtils.FindVisualChild<UIElement>(
					this,
					ui =>
						ui is ItemsPresenter ||
						(ui as Panel)?.IsItemsHost == true);

			ScrollViewer = VisualTreeUtils.FindVisualChild<ScrollViewer>(
			 this, Int32.MaxValue);
		}

		/// <summary>
		/// Falls back to invalidating the control itself when the template provides no items
		/// container.
		/// </summary>
		protected virtual void InvalidateOnSelectionChange()
		{
			(ItemsContainerElement ?? this).InvalidateMeasure();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			InvalidateOnSelectionChange();
			base.OnSelectionChanged(e);
		}

		/// <summary>
		/// With MinTabSize unset (NaN), the product is NaN and the comparison is false, so the
		/// buttons stay collapsed.
		/// </summary>
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			if (this.Items.Count > 0)
			{
				if (this.Items.Count * this.MinTabSize > arrangeBounds.Width)
				{
					LineLeftButtonVisibility = (Visibility.Visible);
					LineRightButtonVisibility = (Visibility.Visible);
				}
				else
				{
					LineLeftButtonVisibility = (Visibility.Collapsed);
					LineRightButtonVisibility = (Visibility.Collapsed);
				}
			}
			else
			{
				LineLeftButtonVisibility = (Visibility.Collapsed);
				LineRightButtonVisibility = (Visibility.Collapsed);
			}
			return base.ArrangeOverride(arrangeBounds);
		}

		/// <summary>
		/// Returns true when SharedTabSize was changed. Sizes above the default are applied as
		/// given. Anything else resets to the default, which reports false if the value is already
		/// the default.
		/// </summary>
		public bool SetSharedTabSize(double newSize)
		{
			if (newSize > DefaultTabSize)
			{
				SharedTabSize = (newSize);
				return true;
			}
			if (SharedTabSize != DefaultTabSize)
			{
				SharedTabSize = (DefaultTabSize);
				return true;
			}
			return false;
		}

		private Visibility LineLeftButtonVisibility
		{
			get => _lineLeftButton == null? Visibility.Collapsed : _lineLeftButton.Visibility;
			set
			{
				if (_lineLeftButton != null)
				{
					_lineLeftButton.Visibility = (value);
				}
			}
		}

		private Visibility LineRightButtonVisibility
		{
			get => _lineRightButton == null ? Visibility.Collapsed : _lineRightButton.Visibility;
			set
			{
				if (_lineRightButton != null)
				{
					_lineRightButton.Visibility = value;
				}
			}
		}

		protected virtual void OnMinTabSizeChanged(double oldValue, double newValue)
		{ }

		protected virtual void OnMaxTabSizeChanged(double oldValue, double newValue)
		{ }

		protected virtual void OnSharedTabSizeChanged(double oldValue, double newValue)
		{ }

		protected virtual void OnMinSelectedTabSizeChanged(double oldValue, double newValue)
		{ }

		/// <summary>
		/// Values within 1e-09 of each other count as unchanged, so the virtual hook is not called
		/// for them.
		/// </summary>
		private static void OnMinTabSizePropertyChanged(
			DependencyObject sender,
			DependencyPropertyChangedEventArgs e)
		{
			var oldValue = (double)e.OldValue;
			var newValue = (double)e.NewValue;

			if (!EpsilonCompare.Equals(oldValue, newValue, 1e-09))
			{
				((TabsControl)sender).OnMinTabSizeChanged(oldValue, newValue);
			}
		}

		private static void OnMaxTabSizePropertyChanged(
			DependencyObject sender,
			DependencyPropertyChangedEventArgs e)
		{
			var oldValue = (double)e.OldValue;
			var newValue = (double)e.NewValue;

			if (!EpsilonCompare.Equals(oldValue, newValue, 1e-09))
			{
				((TabsControl)sender).OnMaxTabSizeChanged(oldValue, newValue);
			}
		}

		private static void OnSharedTabSizePropertyChanged(
			DependencyObject sender,
			DependencyPropertyChangedEventArgs e)
		{
			var oldValue = (double)e.OldValue;
			var newValue = (double)e.NewValue;

			if (!EpsilonCompare.Equals(oldValue, newValue, 1e-09))
			{
				((TabsControl)sender).OnSharedTabSizeChanged(oldValue, newValue);
			}
		}

		private static void OnMinSelectedTabSizePropertyChanged(
			DependencyObject sender,
			DependencyPropertyChangedEventArgs e)
		{
			var oldValue = (double)e.OldValue;
			var newValue = (double)e.NewValue;

			if (!EpsilonCompare.Equals(oldValue, newValue, 1e-09))
			{
				((TabsControl)sender).OnMinSelectedTabSizeChanged(oldValue, newValue);
			}
		}

		/// <summary>
		/// Positive delta scrolls right and negative delta scrolls left, but only while the found
		/// ScrollViewer is visible. The event is not marked handled and base is not called.
		/// </summary>
		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			if (ScrollViewer != null && ScrollViewer.Visibility == Visibility.Visible)
			{
				if (e.Delta > 0)
				{
					ScrollViewer.LineRight();
				}
				else if (e.Delta < 0)
				{
					ScrollViewer.LineLeft();
				}
			}
		}
	}
}
