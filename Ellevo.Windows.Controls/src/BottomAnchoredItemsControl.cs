using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using QuadeRex;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_Panel", Type = typeof(Panel))]
    public class BottomAnchoredItemsControl : ItemsControl
    {
        private Panel _panel;
        private bool _scrollToBottomDispatched;
        private bool _scrollPositionInvalidated;

        static BottomAnchoredItemsControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BottomAnchoredItemsControl),
                new FrameworkPropertyMetadata(typeof(BottomAnchoredItemsControl)));
        }

        public BottomAnchoredItemsControl()
        {
            ItemContainerGenerator.StatusChanged += OnItemContainerGeneratorStatusChanged;
        }

        private Panel Panel
        {
            get => _panel;
            set
            {
                if (value != _panel)
                {
                    if (_panel != null)
                        _panel.SizeChanged -= OnPanelSizeChanged;

                    ValidateScrollPosition();

                    _panel = value;

                    if (_panel != null)
                    {
                        if (!(_panel is IScrollInfo))
                            throw new NotSupportedException("BottomAnchoredItemsControl supports only ItemsPanel that implements ISCrollInfo.");

                        _panel.SizeChanged += OnPanelSizeChanged;
                        ScrollToBottom();
                    }
                }
            }
        }

        private bool ValidateScrollPosition()
        {
            // prevents future ScrollToBottom call when scroll position changed by user scroll
            var previouslyInvalidated = _scrollPositionInvalidated;
            _scrollPositionInvalidated = false;
            return previouslyInvalidated;
        }

        private bool InvalidateScrollPosition()
        {
            var previouslyInvalidated = _scrollPositionInvalidated;
            _scrollPositionInvalidated = true;
            return previouslyInvalidated;
        }

        private bool ScrollToBottomOnce(IScrollInfo scrollPanel)
        {
            if (IsLoaded && _panel == scrollPanel)
            {
                ValidateScrollPosition();

                // put the last item at the bottom of the scroll viewers viewport
                // we use panels extent information so need to delay till it has been updated for the latest item changes
                var verticalOffset = scrollPanel.ExtentHeight - scrollPanel.ViewportHeight;

                if (!EpsilonCompare.Equals(verticalOffset, scrollPanel.VerticalOffset, 1e-09))
                {
                    scrollPanel.SetVerticalOffset(verticalOffset);
                    return true;
                }
            }

            return false;
        }

        protected void ScrollToBottomInternal(IScrollInfo scrollPanel)
        {
            if (ScrollToBottomOnce(scrollPanel))
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Func<IScrollInfo, bool>(ScrollToBottomOnce), scrollPanel);
        }

        private void ScrollToBottomDeferred()
        {
            if (_panel is IScrollInfo)
            {
                switch (ItemContainerGenerator.Status)
                {
                    case GeneratorStatus.NotStarted:
                        // getting here with an empty panel? (probably because of multi threading)
                        break;

                    case GeneratorStatus.GeneratingContainers:
                        InvalidateScrollPosition();
                        break;

                    case GeneratorStatus.ContainersGenerated:
                        ScrollToBottomInternal((IScrollInfo)_panel);
                        break;
                }
            }
        }

        public void ScrollToBottom()
        {
            if (_panel is IScrollInfo)
            {
                switch (ItemContainerGenerator.Status)
                {
                    case GeneratorStatus.NotStarted:
                        // getting here with an empty panel? (probably because of multi threading used in toolwindows)
                        // since the tab item is invisible either way and will update the first time it becomes visible, it
                        // can happen that the last item will not be scrolled in view
                        // this is one way to make it work. We can check again at a later time.
                        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)ScrollToBottomDeferred);
                        break;

                    case GeneratorStatus.GeneratingContainers:
                        InvalidateScrollPosition();
                        break;

                    case GeneratorStatus.ContainersGenerated:
                        ScrollToBottomInternal((IScrollInfo)_panel);
                        break;
                }
            }
        }

        public override void OnApplyTemplate()
        {
            Panel = (Panel)Template?.FindName("PART_Panel", this);
        }

        private void OnItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            // no panel (yet): drop any pending scroll request
            if (_panel == null)
            {
                ValidateScrollPosition();
                return;
            }

            if (_scrollPositionInvalidated)
            {
                switch (ItemContainerGenerator.Status)
                {
                    case GeneratorStatus.ContainersGenerated:
                        // last check OK, scroll
                        ScrollToBottomInternal((IScrollInfo)_panel);
                        break;

                    case GeneratorStatus.Error:
                        // last check failed, nothing to do
                        ValidateScrollPosition();
                        break;
                }
            }
        }

        private void DispatchScrollToBottom(bool atRender = false)
        {
            if (!_scrollToBottomDispatched)
            {
                _scrollToBottomDispatched = true;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _scrollToBottomDispatched = false;
                    ScrollToBottom();
                }), atRender ? DispatcherPriority.Render : DispatcherPriority.Loaded);
            }
        }

        private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_panel == sender)    // always the case? (Suppose yes due to SizeChanged watched only for _panel)
            {
                if (e.WidthChanged)
                    _panel.InvalidateMeasure();

                if (!EpsilonCompare.Equals(e.NewSize.Width, e.PreviousSize.Width, 1e-09) || !EpsilonCompare.Equals(e.NewSize.Height, e.PreviousSize.Height, 1e-09))
                    DispatchScrollToBottom();
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    DispatchScrollToBottom();
                    break;
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);

            if (newValue == null)
                ValidateScrollPosition();
            else
                DispatchScrollToBottom();
        }
    }
}
