/*
 * Animates one or two runners across the control's width on a 10 ms DispatcherTimer, moving them
 * by Velocity each tick in a linear, revolving or bouncing pattern. Fractional positions live in
 * private fields. They reach the RunnerPosition and Runner2Position dependency properties only as
 * whole pixels that have moved at least one unit, which limits arrange passes. Visibility,
 * velocity and style changes re-evaluate whether the timer should run, and unloading destroys it.
 * Size changes recompute EffectiveRunnerSize, because a RunnerSize of 1 or less is a fraction of
 * ActualWidth.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Ellevo;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
	public class AnimatedProgress : Control
	{
		public static readonly DependencyProperty VelocityProperty;
		public static readonly DependencyProperty RunnerSizeProperty;
		public static readonly DependencyProperty AnimationStyleProperty;
		public static readonly DependencyProperty RunnerPositionProperty;
		public static readonly DependencyProperty Runner2PositionProperty;
		public static readonly DependencyProperty EffectiveRunnerSizeProperty;
		private static readonly DependencyPropertyKey EffectiveRunnerSizePropertyKey;
		/// <summary>
		/// In revolving mode this swaps which backing field counts as primary; in bouncing mode it
		/// means the runner is moving left.
		/// </summary>
		private bool _flipState;
		/// <summary>
		/// Unrounded positions, so sub-pixel velocities still accumulate between ticks.
		/// </summary>
		private double _primaryPos;
		private double _secondaryPos;

		private DispatcherTimer _timer;

		static AnimatedProgress()
		{
			var doubleType = typeof(double);
			var ownerType = typeof(AnimatedProgress);

			// Velocity is the distance added per tick; the default 10 moves 10 units every 10 ms
			// timer tick.
			VelocityProperty = DependencyProperty.Register("Velocity", doubleType, ownerType, new FrameworkPropertyMetadata(10.0, OnVelocityPropertyChanged));
			RunnerSizeProperty = DependencyProperty.Register("RunnerSize", doubleType, ownerType, new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender, OnRunnerWidthPropertyChanged));
			AnimationStyleProperty = DependencyProperty.Register("AnimationStyle", typeof(ProgressAnimationStyle), ownerType, new FrameworkPropertyMetadata(ProgressAnimationStyle.Disabled, OnAnimationStylePropertyChanged));
			RunnerPositionProperty = DependencyProperty.Register("RunnerPosition", doubleType, ownerType, new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));
			Runner2PositionProperty = DependencyProperty.Register("Runner2Position", doubleType, ownerType, new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));
			// Read-only to outside code; it is written only through the key, with 4 as its value
			// until the first computation.
			EffectiveRunnerSizePropertyKey = DependencyProperty.RegisterReadOnly("EffectiveRunnerSize", doubleType, ownerType, new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
			EffectiveRunnerSizeProperty = EffectiveRunnerSizePropertyKey.DependencyProperty;

			DefaultStyleKeyProperty.OverrideMetadata(ownerType, new FrameworkPropertyMetadata(ownerType));
		}

		public AnimatedProgress()
		{
			Unloaded += OnUnloaded;
			IsVisibleChanged += OnIsVisibleChanged;
			SizeChanged += OnSizeChanged;
			// Parks both runners off the left edge; before any size computation that is -4.
			SetRunnerPositions(-EffectiveRunnerSize);
		}

		public double Velocity
		{
			get { return (double)GetValue(VelocityProperty); }
			set 
			{
				// Negative values throw here; zero is allowed and stops the animation.
				if (value < 0.0)
					throw new ArgumentOutOfRangeException(nameof(Velocity) + ":value", @"Velocity must be a non-negative value.");

				SetValue(VelocityProperty, value); 
			}
		}

		public double RunnerSize
		{
			get { return (double)GetValue(RunnerSizeProperty); }
			set 
			{
				if (value < 0.0)
					throw new ArgumentOutOfRangeException(nameof(RunnerSize) + ":value", @"Runner size must be a non-negative value.");

				SetValue(RunnerSizeProperty, value); 
			}
		}

		public double RunnerPosition 
		{
			get { return (double)GetValue(RunnerPositionProperty); }
			set { SetValue(RunnerPositionProperty, value); }
		}

		public double Runner2Position
		{
			get { return (double)GetValue(Runner2PositionProperty); }
			set { SetValue(Runner2PositionProperty, value); }
		}

		public ProgressAnimationStyle AnimationStyle
		{
			get { return (ProgressAnimationStyle)GetValue(AnimationStyleProperty); }
			set { SetValue(AnimationStyleProperty, value); }
		}

		public double EffectiveRunnerSize
		{
			get { return (double)GetValue(EffectiveRunnerSizeProperty); }
			set { SetValue(EffectiveRunnerSizePropertyKey, value); }
		}

		/// <summary>
		/// Animation runs only when the control is visible, a style other than Disabled is chosen
		/// and the velocity is positive.
		/// </summary>
		private bool AnimationEnabled => IsVisible && AnimationStyle != ProgressAnimationStyle.Disabled && Velocity > 0.0;

		private double PrimaryPosition 
		{ 
			get 
			{
				if (AnimationStyle == ProgressAnimationStyle.Revolving)
				{
					return _flipState ? _secondaryPos : _primaryPos;
				}

				return _primaryPos;
			}
			set 
			{
				var prevPosition = PrimaryPosition;
				// Truncates toward zero: -3.7 becomes -3 and 5.9 becomes 5.
				var newPosition = ((value < 0.0) ? Math.Ceiling(value) : Math.Floor(value));

				if (AnimationStyle == ProgressAnimationStyle.Revolving)
				{
					if (_flipState)
					{
						_secondaryPos = value;
					}
					else
					{
						_primaryPos = value;
					}

					// The truncated value is compared with the previous unrounded position, so
					// moving from 5.2 to 6.1 gives |6 - 5.2| = 0.8 and pushes nothing yet.
					if (Math.Abs(newPosition - prevPosition) >= 1.0)
					{
						if (_flipState)
						{
							// After a flip the primary runner is drawn through Runner2Position, so
							// the two properties trade roles instead of jumping.
							Runner2Position = newPosition;
						}
						else
						{
							RunnerPosition = newPosition;
						}
					}
				}
				else
				{
					_primaryPos = value;
					if (Math.Abs(newPosition - prevPosition) >= 1.0)
					{
						RunnerPosition = newPosition;
					}
				}
			}
		}

		/// <summary>
		/// Mirror of PrimaryPosition: it reads and writes whichever field and property the primary
		/// is not using.
		/// </summary>
		private double SecondaryPosition 
		{ 
			get 
			{
				if (AnimationStyle == ProgressAnimationStyle.Revolving)
				{
					return _flipState ? _primaryPos : _secondaryPos;
				}
				return _secondaryPos;
			}
			set 
			{
				var prevPosition = SecondaryPosition;
				var newPosition = ((value < 0.0) ? Math.Ceiling(value) : Math.Floor(value));

				if (AnimationStyle == ProgressAnimationStyle.Revolving)
				{
					if (_flipState)
					{
						_primaryPos = value;
					}
					else
					{
						_secondaryPos = value;
					}

					if (Math.Abs(newPosition - prevPosition) >= 1.0)
					{
						if (_flipState)
						{
							RunnerPosition = newPosition;
						}
						else
						{
							Runner2Position = newPosition;
						}
					}
				}
				else
				{
					_secondaryPos = value;
					if (Math.Abs(newPosition - prevPosition) >= 1.0)
					{
						Runner2Position = newPosition;
					}
				}
			}
		}

		/// <summary>
		/// Creates the timer lazily on this control's dispatcher and returns true only when it is
		/// not yet running, so the caller starts it just once.
		/// </summary>
		private bool EnsureTimer()
		{
			if (_timer == null)
			{
				_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10.0), DispatcherPriority.Normal, OnTimerTick, Dispatcher);
			}
			return !_timer.IsEnabled;
		}

		/// <summary>
		/// Detaches and drops the timer, so the next enable builds a fresh one.
		/// </summary>
		private void KillTimer()
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer.Tick -= OnTimerTick;
				_timer = null;
			}
		}

		private bool UpdateTimerState()
		{
			var enabled = AnimationEnabled;

			if (enabled)
			{
				if (EnsureTimer())
				{
					_timer.Start();
				}
			}
			else
			{
				KillTimer();
			}
			return enabled;
		}

		private void SetRunnerPositions(double position)
		{
			RunnerPosition = position;
			Runner2Position = position;
		}

		/// <summary>
		/// A RunnerSize of 1 or less is a fraction of the width: 0.25 at 200 wide gives 50, while
		/// 20 gives 20. The result then goes through PixelConverter.SnapWidthToPixels.
		/// </summary>
		private double GetEffectiveRunnerSize()
		{
			var checkSize = RunnerSize;
			return PixelConverter.SnapWidthToPixels((checkSize <= 1.0) ? (ActualWidth * checkSize) : checkSize);
		}

		/// <summary>
		/// The direction flips before the clamped edge position is written; in bouncing mode the
		/// flip only changes the sign of the next tick's step.
		/// </summary>
		private bool Bounce(double newPosition)
		{
			_flipState = !_flipState;

			PrimaryPosition = newPosition;

			return _flipState;
		}

		/// <summary>
		/// Parks the current primary one unit left of parkPosition. The flip then makes the other
		/// runner primary, and its position is returned.
		/// </summary>
		private double FlipPositions(double parkPosition)
		{
			PrimaryPosition = parkPosition - 1.0;
			_flipState = !_flipState;

			return PrimaryPosition;
		}

		private void UpdateLinearAnimationPositions(double adjustment)
		{
			var actualWidth = ActualWidth;
			var runnerSize = EffectiveRunnerSize;

			var newPosition = PrimaryPosition + adjustment;
			// When the left edge passes the width, the runner wraps to just off the left side:
			// width 200, size 20, 195 + 10 = 205 wraps to -20.
			if (newPosition >= actualWidth)
			{
				PrimaryPosition = -Math.Ceiling(runnerSize);
			}
			else
			{
				PrimaryPosition = newPosition;
			}
		}

		private void UpdateRevolvingAnimationPositions(double adjustment)
		{
			var actualWidth = ActualWidth;
			var runnerSize = EffectiveRunnerSize;

			var newPosition = PrimaryPosition + adjustment;
			// Width 200, size 20, velocity 10: once the primary's right edge passes 200, the
			// secondary steps from -21 through -11 to -1. When the primary reaches 205,
			// FlipPositions parks it at -21 and the former secondary becomes primary at -1 + 10 =
			// 9.
			if (newPosition >= actualWidth)
			{
				PrimaryPosition = FlipPositions(-runnerSize) + adjustment;
			}
			else
			{
				PrimaryPosition = newPosition;
				if ((newPosition + runnerSize) > actualWidth)
				{
					SecondaryPosition = (SecondaryPosition + adjustment);
				}
				else
				{
					// While the primary is fully inside, the secondary waits at -(size + 1), ready
					// to enter as the primary leaves.
					SecondaryPosition = ((-(runnerSize + 1.0)));
				}
			}
		}

		private void UpdateBouncingAnimationPositions(double adjustment)
		{
			var actualWidth = ActualWidth;
			var runnerSize = EffectiveRunnerSize;

			if (_flipState)
			{
				adjustment = -adjustment;
			}

			var newPosition = PrimaryPosition + adjustment;
			// Width 200, size 20: 175 + 10 = 185 hits the right edge (185 + 20 >= 200), so the
			// runner stops at 180 and reverses.
			if (newPosition < 0.0)
			{
				Bounce(0.0);
			}
			else if ((newPosition + runnerSize) >= actualWidth)
			{
				Bounce(actualWidth - runnerSize);
			}
			else
			{
				PrimaryPosition = newPosition;
			}

			// Bouncing uses one runner, so the secondary is kept off-screen at -size.
			SecondaryPosition = ((-runnerSize));
		}

		private void UpdateRunnerPositions(double adjustment)
		{
			var animStyle = AnimationStyle;

			if (animStyle == ProgressAnimationStyle.Linear)
			{
				UpdateLinearAnimationPositions(adjustment);
			}
			else if (animStyle == ProgressAnimationStyle.Revolving)
			{
				UpdateRevolvingAnimationPositions(adjustment);
			}
			else if (animStyle == ProgressAnimationStyle.Bouncing)
			{
				UpdateBouncingAnimationPositions(adjustment);
			}
			else
			{
				// Disabled or unknown styles fall through to UpdateTimerState, which stops the
				// timer because AnimationEnabled is false.
				UpdateTimerState();
			}
		}

		protected virtual void UpdateRunnerPosition()
		{
			var adjustment = Velocity;
			// A zero velocity stops the timer instead of moving the runners.
			if (adjustment <= 0.0)
			{
				UpdateTimerState();
				return;
			}

			UpdateRunnerPositions(adjustment);
		}

		protected virtual void OnTimerTick(object sender, EventArgs e)
		{
			// Ignores ticks that arrive after the timer has been stopped or dropped.
			if (_timer != null && _timer.IsEnabled)
			{
				UpdateRunnerPosition();
			}
		}

		protected virtual void OnUnloaded(object sender, RoutedEventArgs e)
		{
			KillTimer();
		}

		protected virtual void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Fractional runner sizes depend on ActualWidth, so every resize recomputes the
			// effective size.
			OnEffectiveRunnerSizeChanged();
		}

		protected virtual void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			UpdateTimerState();
			// Becoming visible or hidden restarts the runners from their initial positions.
			ResetRunnerPositions();
		}

		protected virtual void OnVelocityChanged(double oldValue, double newValue)
		{
			UpdateTimerState();
		}

		protected virtual void OnRunnerSizeChanged(double oldValue, double newValue)
		{
			OnEffectiveRunnerSizeChanged();

			var animationEnabled = AnimationEnabled;
			// A zero-distance step re-applies the current style's wrap and clamp rules with the
			// new size; when not animating, the runners are parked at -ceil(size).
			if (animationEnabled)
			{
				UpdateRunnerPositions(0.0);
				return;
			}

			SetRunnerPositions(-Math.Ceiling(EffectiveRunnerSize));
		}

		protected virtual void OnAnimationStyleChanged(ProgressAnimationStyle oldValue, ProgressAnimationStyle newValue)
		{
			UpdateTimerState();
			ResetRunnerPositions();
		}

		protected virtual void OnEffectiveRunnerSizeChanged()
		{
			EffectiveRunnerSize = GetEffectiveRunnerSize();
		}

		protected void ResetRunnerPositions()
		{
			if (AnimationStyle == ProgressAnimationStyle.Disabled)
			{
				// Disabled parks both runners one runner width off the left edge.
				PrimaryPosition = SecondaryPosition = -Math.Ceiling(EffectiveRunnerSize);
			}
			else
			{
				PrimaryPosition = SecondaryPosition = 0.0;
				// Other styles start at 0 and take a zero step, so each style's own rule places
				// the secondary runner.
				UpdateRunnerPositions(0.0);
			}
		}

		/// <summary>
		/// These static callbacks forward to the virtual instance methods, so subclasses can react
		/// by overriding them.
		/// </summary>
		private static void OnVelocityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((AnimatedProgress)d).OnVelocityChanged((double)e.OldValue, (double)e.NewValue);
		}

		private static void OnRunnerWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((AnimatedProgress)d).OnRunnerSizeChanged((double)e.OldValue, (double)e.NewValue);
		}

		private static void OnAnimationStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((AnimatedProgress)d).OnAnimationStyleChanged((ProgressAnimationStyle)e.OldValue, (ProgressAnimationStyle)e.NewValue);
		}
	}
}
