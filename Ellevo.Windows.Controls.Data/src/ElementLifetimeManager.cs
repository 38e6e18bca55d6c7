/*
 * Watches a WPF element and calls a callback once, when the element unloads or its window closes,
 * whichever comes first. Until the element has loaded it waits on Loaded, because only then can
 * Window.GetWindow find its window. The first ending event removes both handlers before the
 * callback runs. Dispose removes every handler without calling back.
 */
using System;
using System.Windows;

namespace Ellevo.Windows.Controls.Data
{
    public class ElementLifetimeManager : IDisposable
    {
        public delegate void ControlDeadCallback(bool windowClosed);

        private readonly ControlDeadCallback _callback;
        private readonly FrameworkElement _element;
        private Window _window;
				
        /// <summary>
        /// This overload ignores which event ended the element.
        /// </summary>
        public ElementLifetimeManager(FrameworkElement element, Action callback)
            : this(element, (windowClosed) => callback()) { }

        public ElementLifetimeManager(FrameworkElement element, ControlDeadCallback callback)
        {
            _element = element;
            _callback = callback;
            // An element that is already loaded will not raise Loaded again, so it is wired up at
            // once.
            if (element.IsLoaded)
            {
                OnElementLoaded();
            }
            else
            {
                _element.Loaded += OnElementLoaded;
            }
        }

        private void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is detached so it runs only once; later reloads of the element are not
            // watched.
            _element.Loaded -= OnElementLoaded;
            OnElementLoaded();
        }

        private void OnElementLoaded()
        {
            // Both unload and window closing are treated in the same way
            _element.Unloaded += OnElementUnloaded;
            // GetWindow returns null when the element is not hosted in a Window, and then only
            // Unloaded ends the watch.
            _window = Window.GetWindow(_element);
            if (_window != null)
            {
                _window.Closed += OnWindowClosed;
            }
        }

        private void OnElementUnloaded(object sender, RoutedEventArgs e)
        {
            OnElementUnloadedOrWindowClosed(false);
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            OnElementUnloadedOrWindowClosed(true);
        }

        /// <summary>
        /// Handlers are removed before the callback runs, so a callback that closes the window or
        /// unloads the element does not trigger a second call.
        /// </summary>
        private void OnElementUnloadedOrWindowClosed(bool windowClosed)
        {
            Unsubscribe();
            _callback(windowClosed);
        }

        private void Unsubscribe()
        {
            _element.Unloaded -= OnElementUnloaded;
            if (_window != null)
            {
                _window.Closed -= OnWindowClosed;
                _window = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
		
		/// <summary>
		/// Also removes a pending Loaded handler, so disposing before the element loads stops the
		/// manager from ever subscribing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			_element.Loaded -= OnElementLoaded;
			Unsubscribe();
		}
    }
}
