/*
 * Provides a templated alert bar with a header, body text, icon opacity, wrapping mode and
 * animation flag. It optionally lets the user dismiss it through a button in its template. The
 * visible state is driven from outside through IsShowing. Dismissal goes the other way: the
 * template's button sets IsDismissed, which a two-way binding can push back to its source.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Ellevo;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
	/// <summary>
	/// Tells template authors that a Button named PART_DismissButton is looked up; if the template
	/// lacks it, the strip simply cannot be dismissed by click.
	/// </summary>
	[TemplatePart(Name = DismissBtnPartName, Type = typeof(Button))]
	public class AlertStrip : Control
	{
		public static readonly DependencyProperty IsShowingProperty;
		public static readonly DependencyProperty IsDismissedProperty;
		public static readonly DependencyProperty HeaderProperty;
		public static readonly DependencyProperty TextProperty;
		public static readonly DependencyProperty IsDismissableProperty;
		public static readonly DependencyProperty TextWrappingProperty;
		public static readonly DependencyProperty IconOpacityProperty;
		public static readonly DependencyProperty IsAnimatedProperty;

		private const string DismissBtnPartName = "PART_DismissButton";
		/// <summary>
		/// Button currently found in the applied template; it is kept so its Click handler can be
		/// detached when the template changes.
		/// </summary>
		private Button _dismissButton;

		static AlertStrip()
		{
			var ph = new PropertyHelper<AlertStrip>();
			ph = ph.Register<bool>(ref IsShowingProperty, nameof(IsShowing), FrameworkPropertyMetadataOptions.None);
			// IsDismissed alone binds two-way by default, so a click that sets it to true reaches
			// a bound view-model without an explicit Mode.
			ph = ph.Register<bool>(ref IsDismissedProperty, nameof(IsDismissed), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault);
			ph = ph.Register<string>(ref HeaderProperty, nameof(Header), FrameworkPropertyMetadataOptions.None);
			ph = ph.Register<string>(ref TextProperty, nameof(Text), FrameworkPropertyMetadataOptions.None);
			ph = ph.Register<bool>(ref IsDismissableProperty, nameof(IsDismissable), FrameworkPropertyMetadataOptions.None);
			ph = ph.Register<TextWrapping>(ref TextWrappingProperty, nameof(TextWrapping), FrameworkPropertyMetadataOptions.None);
			ph = ph.Register<double>(ref IconOpacityProperty, nameof(IconOpacity), FrameworkPropertyMetadataOptions.None);
			ph.Register<bool>(ref IsAnimatedProperty, nameof(IsAnimated), FrameworkPropertyMetadataOptions.None);
			// Makes WPF look up the default style keyed by the AlertStrip type instead of
			// inheriting Control's.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(AlertStrip), new FrameworkPropertyMetadata(typeof(AlertStrip)));
		}

		public bool IsShowing
		{
			get { return (bool)GetValue(IsShowingProperty); }
			set { SetValue(IsShowingProperty, value); }
		}

		public bool IsDismissed
		{
			get { return (bool)GetValue(IsDismissedProperty); }
			set { SetValue(IsDismissedProperty, value); }
		}

		public string Header
		{
			get { return (string)GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public bool IsDismissable
		{
			get { return (bool)GetValue(IsDismissableProperty); }
			set { SetValue(IsDismissableProperty, value); }
		}

		public TextWrapping TextWrapping
		{
			get { return (TextWrapping)GetValue(TextWrappingProperty); }
			set { SetValue(TextWrappingProperty, value); }
		}

		public double IconOpacity
		{
			get { return (double)GetValue(IconOpacityProperty); }
			set { SetValue(IconOpacityProperty, value); }
		}

		public bool IsAnimated
		{
			get { return (bool)GetValue(IsAnimatedProperty); }
			set { SetValue(IsAnimatedProperty, value); }
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// The handler is removed from the previous template's button first; otherwise
			// re-templating would leave the old button still able to dismiss the strip.
			if (_dismissButton != null)
			{
				_dismissButton.Click -= OnDismissButtonClick;
			}

			// The "as" cast yields null when the part is missing or is not a Button, and both null
			// checks then leave no handler attached.
			_dismissButton = Template.FindName(DismissBtnPartName, this) as Button;

			if (_dismissButton != null)
			{
				_dismissButton.Click += OnDismissButtonClick;
			}
		}

		private void OnDismissButtonClick(object sender, RoutedEventArgs e)
		{
			// A click while IsDismissable is false does nothing, and nothing here ever resets
			// IsDismissed to false.
			if (IsDismissable)
			{
				IsDismissed = true;
			}
		}
	}
}
