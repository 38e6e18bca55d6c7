/*
 * Extends Popup so that opening moves keyboard focus into its content and closing returns focus to
 * the element that had it before. Each step can be switched off by a bool dependency property that
 * defaults to true. OnOpened records the focused element before the base opens the popup and
 * focuses the content afterwards, while OnClosed lets the base close first and then tries the
 * restore. The previous element is held only through a WeakReference that the restore clears on
 * every path, so a saved element is restored at most once and is not kept alive by the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ellevo.Presentation;
using PropertyHelper = Ellevo.Presentation.PropertyHelper<Ellevo.Windows.Controls.KeyboardAwarePopup>;

namespace Ellevo.Windows.Controls
{
    public class KeyboardAwarePopup : Popup
    {
        /// <summary>
        /// Null when nothing was saved or after a restore attempt; Target becomes null once the
        /// element has been collected, which skips the restore.
        /// </summary>
        private WeakReference _weakRefToPreviousFocus;

        public static readonly DependencyProperty FocusFirstChildOnOpenProperty;
        public static readonly DependencyProperty RestoreFocusWhenClosedProperty;
        
        static KeyboardAwarePopup()
        {
            default(PropertyHelper).Register<bool>(ref FocusFirstChildOnOpenProperty, nameof(FocusFirstChildOnOpen), true)
                          .Register<bool>(ref RestoreFocusWhenClosedProperty, nameof(RestoreFocusWhenClosed), true);
        }

        public bool FocusFirstChildOnOpen
        {
            get { return (bool)GetValue(FocusFirstChildOnOpenProperty); }
            set { SetValue(FocusFirstChildOnOpenProperty, value); }
        }

        public bool RestoreFocusWhenClosed
        {
            get { return (bool)GetValue(RestoreFocusWhenClosedProperty); }
            set { SetValue(RestoreFocusWhenClosedProperty, value); }
        }

        protected override void OnOpened(EventArgs e)
        {
            SaveFocusedElement();
            base.OnOpened(e);
            FocusFirstChild();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            TryRestoreFocusedElement();
        }

        protected virtual void SaveFocusedElement()
        {
            // Clearing first means a popup opened with RestoreFocusWhenClosed false, or with
            // nothing focused, has nothing left over from an earlier opening to restore.
            _weakRefToPreviousFocus = null;
            if (RestoreFocusWhenClosed && Keyboard.FocusedElement != null)
            {
                _weakRefToPreviousFocus = new WeakReference(Keyboard.FocusedElement);
            }
        }

        protected virtual void FocusFirstChild()
        {
            // Tries the Child itself first. If it is not an input element, is not focusable or
            // refuses focus, its visual subtree is searched via VisualTreeUtils.FindVisualChild
            // for an element whose Focusable is true.
            if (FocusFirstChildOnOpen)
            {
                var child = Child;
                if (child != null)
                {
                    var childElement = child as IInputElement;
                    if (childElement == null || !childElement.Focusable || !childElement.Focus())
                    {
                        var focusableElement = VisualTreeUtils.FindVisualChild<IInputElement>(child, iel => iel.Focusable);
                        // When that element also refuses focus right away, DoFocus retries it
                        // through the dispatcher at ApplicationIdle priority, a low priority below
                        // input and layout work.
                        if (focusableElement != null && !focusableElement.Focus())
                        {
                            Dispatcher.BeginInvoke(__doFocus, System.Windows.Threading.DispatcherPriority.ApplicationIdle, focusableElement);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a focus scope, reports whether keyboard focus is inside it; otherwise checks the
        /// element's enclosing focus scope. Returns false for elements that are not
        /// DependencyObjects and when the scope is missing or not an IInputElement.
        /// </summary>
        private static bool IsKeyboardFocusWithinScope(IInputElement element)
        {
            var depObject = element as DependencyObject;
            if (depObject != null)
            {
                if (FocusManager.GetIsFocusScope(depObject))
                    return element.IsKeyboardFocusWithin;
                var scope = FocusManager.GetFocusScope(depObject);
                var focusableScope = scope as IInputElement;
                return focusableScope?.IsKeyboardFocusWithin == true;
            }
            return false;
        }

        /// <summary>
        /// False when nothing has keyboard focus or the focused element is not a DependencyObject;
        /// otherwise returns VisualTreeUtils.IsParentOrChildOfParent for the target and the focused
        /// element.
        /// </summary>
        private static bool IsTargetChildOfFocusedElement(object target)
        {
            var focusedElement = Keyboard.FocusedElement as DependencyObject;
            return focusedElement != null && VisualTreeUtils.IsParentOrChildOfParent(target, focusedElement, null);
        }

        protected bool TryRestoreFocusedElement()
        {
            try
            {
                if (RestoreFocusWhenClosed && _weakRefToPreviousFocus != null)
                {
                    var focusableElement = _weakRefToPreviousFocus.Target as IInputElement;
                    // Restores only when the saved element is still alive and either keyboard
                    // focus is still inside this popup or IsTargetChildOfFocusedElement passes.
                    // Returns true only when a Focus call was made.
                    if (focusableElement != null && (IsKeyboardFocusWithin || IsTargetChildOfFocusedElement(focusableElement)))
                    {
                        var depObject = focusableElement as DependencyObject;
                        if (depObject != null)
                        {
                            var elementFocusScope = FocusManager.GetFocusScope(depObject);
                            var focusScope = FocusManager.GetFocusScope(this);
                            if (elementFocusScope != null)
                            {
                                // When the saved element lives in a different focus scope than the
                                // popup, the element that scope remembers as focused is restored,
                                // falling back to the saved element; a non-focusable result
                                // returns false.
                                if (elementFocusScope != focusScope)
                                {
                                    var focused = FocusManager.GetFocusedElement(elementFocusScope) ?? focusableElement;
                                    if (!focused.Focusable)
                                    {
                                        return false;
                                    }
                                    focused.Focus();
                                    Keyboard.Focus(focused);
                                    return true;
                                }
                                // In the popup's own focus scope the saved element is focused
                                // directly.
                                var iinputElement = depObject as IInputElement;
                                if (iinputElement != null && iinputElement.Focusable)
                                {
                                    iinputElement.Focus();
                                    Keyboard.Focus(iinputElement);
                                    return true;
                                }                                
                            }
                        }
                    }
                }
                return false;
            }
            finally
            {
                // Clearing in finally makes every call consume the saved reference, including
                // early returns and exceptions.
                _weakRefToPreviousFocus = null;
            }
        }

        /// <summary>
        /// Cached delegate reused by each BeginInvoke in FocusFirstChild.
        /// </summary>
        private static readonly Action<IInputElement> __doFocus = DoFocus;
        private static void DoFocus(IInputElement focusableElement)
        {
            // If Focus still fails, records the element as the logical focus of its focus scope
            // when it has one, then asks the keyboard to focus it directly.
            if (!focusableElement.Focus())
            {
                var depObject = focusableElement as DependencyObject;
                if (depObject != null)
                {
                    var focusScope = FocusManager.GetFocusScope(depObject);
                    if (focusScope != null)
                    {
                        FocusManager.SetFocusedElement(focusScope, focusableElement);
                    }
                    Keyboard.Focus(focusableElement);
                }
            }
        }
    }
}
