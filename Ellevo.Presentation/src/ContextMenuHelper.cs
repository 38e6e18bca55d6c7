/*
 * Attached properties that let a WPF element or content element report whether its context menu is
 * open, plus helpers to fetch and show context menus. Setting MonitorContextMenu to true first
 * syncs IsContextMenuOpen with the menu's current state and then subscribes shared static opening
 * and closing handlers; setting it to false unsubscribes them. The opening handler writes the
 * read-only IsContextMenuOpen through its private key, and the closing handler clears it back to
 * its default of false. ShowDropDownContextMenu positions a menu under a target and opens it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuadeRex;

namespace Ellevo.Presentation
{
    public static class ContextMenuHelper
    {
        #region Attached Properties

        /// <summary>
        /// Attached bool, default false; every change runs
        /// OnMonitorContextMenuPropertyValueChanged, which attaches or detaches the menu event
        /// handlers.
        /// </summary>
        public static readonly DependencyProperty MonitorContextMenuProperty;

        public static readonly DependencyProperty IsContextMenuOpenProperty;

        /// <summary>
        /// Kept private so only this class can write IsContextMenuOpen; outside code can only read
        /// it through IsContextMenuOpenProperty.
        /// </summary>
        private static readonly DependencyPropertyKey IsContextMenuOpenPropertyKey;

        #endregion

        /// <summary>
        /// Created once and reused, so the delegate removed in RemoveEventHandlers is the same one
        /// added in AddEventHandlers.
        /// </summary>
        private static readonly ContextMenuEventHandler _openingHandler;
        private static readonly ContextMenuEventHandler _closingHandler;

        #region Control Constructor

        /// <summary>
        /// The read-only key must be registered before IsContextMenuOpenProperty can be taken from
        /// it, so the order of these assignments matters.
        /// </summary>
        static ContextMenuHelper()
        {
            MonitorContextMenuProperty = DependencyProperty.RegisterAttached(
                "MonitorContextMenu",
                typeof(bool),
                typeof(ContextMenuHelper),
                new PropertyMetadata(false, OnMonitorContextMenuPropertyValueChanged));

            IsContextMenuOpenPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
                "IsContextMenuOpen",
                typeof(bool),
                typeof(ContextMenuHelper),
                new PropertyMetadata(false));

            IsContextMenuOpenProperty = IsContextMenuOpenPropertyKey.DependencyProperty;

            _openingHandler = OnContextMenuOpening;
            _closingHandler = OnContextMenuClosing;
        }

        #endregion

        public static bool GetMonitorContextMenu(DependencyObject obj) =>
            FrameworkOrContentElement.Match(
                obj: obj,
                onFrameworkElement: fe => (bool)fe.GetValue(MonitorContextMenuProperty),
                onFrameworkContentElement: fce => (bool)fce.GetValue(MonitorContextMenuProperty));

        /// <summary>
        /// The value is boxed through BooleanBoxes.Box before SetValue; Match receives one callback
        /// for FrameworkElement and one for FrameworkContentElement.
        /// </summary>
        public static void SetMonitorContextMenu(DependencyObject obj, bool value) =>
            FrameworkOrContentElement.Match(
                obj: obj,
                onFrameworkElement: fe => fe.SetValue(MonitorContextMenuProperty, BooleanBoxes.Box(value)),
                onFrameworkContentElement: fce => fce.SetValue(MonitorContextMenuProperty, BooleanBoxes.Box(value)));

        public static bool GetIsContextMenuOpen(DependencyObject obj) =>
            FrameworkOrContentElement.Match(
                    obj: obj,
                    onFrameworkElement: fe => (bool)fe.GetValue(IsContextMenuOpenProperty),
                    onFrameworkContentElement: fce => (bool)fce.GetValue(IsContextMenuOpenProperty));

        /// <summary>
        /// Writes must go through the key, because SetValue with the public read-only
        /// DependencyProperty throws InvalidOperationException.
        /// </summary>
        private static void SetIsContextMenuOpen(DependencyObject obj, bool value) =>
            FrameworkOrContentElement.Match(obj: obj,
                onFrameworkElement: fe => fe.SetValue(IsContextMenuOpenPropertyKey, BooleanBoxes.Box(value)),
                onFrameworkContentElement: fce => fce.SetValue(IsContextMenuOpenPropertyKey, BooleanBoxes.Box(value)));

        private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Translate the event source back to the property that was set on it
            if (sender is DependencyObject dO)
            {
                SetIsContextMenuOpen(dO, true);
            }
        }

        /// <summary>
        /// ClearValue removes the local value instead of storing false, so the property falls back
        /// to its metadata default of false.
        /// </summary>
        private static void OnContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            // Translate the event source back to the property that was set on it
            if (sender is DependencyObject dO)
            {
                dO.ClearValue(IsContextMenuOpenPropertyKey);
            }
        }

        private static void AddEventHandlers(DependencyObject obj)
        {
            FrameworkOrContentElement.Match(
            obj: obj,
            onFrameworkElement: fe =>
            {
                fe.AddHandler(ContextMenuService.ContextMenuOpeningEvent, _openingHandler);
                fe.AddHandler(ContextMenuService.ContextMenuClosingEvent, _closingHandler);
            },
            onFrameworkContentElement: fce =>
            {
                fce.AddHandler(ContextMenuService.ContextMenuOpeningEvent, _openingHandler);
                fce.AddHandler(ContextMenuService.ContextMenuClosingEvent, _closingHandler);
            });
        }

        private static void RemoveEventHandlers(DependencyObject obj)
        {
            FrameworkOrContentElement.Match(
                obj: obj,
                onFrameworkElement: fe =>
                {
                    fe.RemoveHandler(ContextMenuService.ContextMenuOpeningEvent, _openingHandler);
                    fe.RemoveHandler(ContextMenuService.ContextMenuClosingEvent, _closingHandler);
                },
                onFrameworkContentElement: fce =>
                {
                    fce.RemoveHandler(ContextMenuService.ContextMenuOpeningEvent, _openingHandler);
                    fce.RemoveHandler(ContextMenuService.ContextMenuClosingEvent, _closingHandler);
                });
        }

        /// <summary>
        /// Reports open only when the menu is open and placed on this very element; a menu shared
        /// by several elements and open for another one leaves this element cleared.
        /// </summary>
        private static void UpdateState(DependencyObject obj)
        {
            // Update the IsContextMenuOpen property in case the ContextMenu has already
            // been opened prior to enabling the MonitorContextMenu property
            var contextMenu = ContextMenuService.GetContextMenu(obj);

            if (contextMenu?.IsOpen == true && obj == contextMenu.PlacementTarget)
            {
                SetIsContextMenuOpen(obj, true);
                return;
            }

            obj.ClearValue(IsContextMenuOpenPropertyKey);
        }

        #region Property Changed Event Handler

        /// <summary>
        /// UpdateState runs before the handlers are added, so a menu that was already open when
        /// monitoring started is still reported. Turning monitoring off only removes the handlers
        /// and leaves IsContextMenuOpen at its last value.
        /// </summary>
        private static void OnMonitorContextMenuPropertyValueChanged(
            DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            bool value = (bool)e.NewValue;

            if (value)
            {
                UpdateState(obj);
                AddEventHandlers(obj);
            }
            else
            {
                RemoveEventHandlers(obj);
            }
        }

        #endregion

        #region Helper functions 

        /// <summary>
        /// Returns null for anything that is not a DependencyObject, including null.
        /// </summary>
        public static ContextMenu TryGetContextMenu(object obj)
        {
            return obj is DependencyObject dO
            ? ContextMenuService.GetContextMenu(dO)
            : (ContextMenu)null;
        }

        /// <summary>
        /// Placement defaults to Bottom; a null target keeps whatever PlacementTarget the menu
        /// already had. With Bottom and a FrameworkElement target, MinWidth becomes the target's
        /// ActualWidth, so a 120-wide button gets a menu at least 120 wide; any other case clears
        /// MinWidth so a width from an earlier call does not linger.
        /// </summary>
        public static void ShowDropDownContextMenu(ContextMenu contextMenu, UIElement placementTarget, PlacementMode? placement = null)
        {
            contextMenu.Placement = placement ?? PlacementMode.Bottom;

            if (placementTarget != null)
                contextMenu.PlacementTarget = placementTarget;


            var fe_placementTarget = placementTarget as FrameworkElement;
            if (contextMenu.Placement == PlacementMode.Bottom
                && fe_placementTarget != null)
            {
                contextMenu.MinWidth = fe_placementTarget.ActualWidth;
            }
            else
            {
                contextMenu.ClearValue(FrameworkElement.MinWidthProperty);
            }

            // Opened last, after placement, target and width are set.
            contextMenu.IsOpen = true;
        }

        #endregion
    }
}
