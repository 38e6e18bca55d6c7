/*
 * Runs an action now and then again after a fixed delay, until a repeat countdown runs out or the
 * object is disposed, and then raises EndOfExecutionReached. Execute invokes the action, lowers
 * the countdown and arms a one-shot timer. Each tick posts back to the synchronization context
 * that was captured when the timer was armed, and the posted call runs Execute again.
 */
using System;
using System.Threading;

namespace Ellevo.Windows.Controls.Data
{
    public class ActionRefreshTimer : IDisposable
    {
       
        int _interval = 0;
        int _executionStopCount = 0;

        private Timer _timer = null;
        
        private bool _disposed = false;

        public event EventHandler EndOfExecutionReached;

        public ActionRefreshTimer(int interval) => _interval = interval;

        public ActionRefreshTimer(int interval, int timesToRepeat) : this(interval)
            => _executionStopCount = timesToRepeat = timesToRepeat - 1;
   
        public void ExecuteLater(Action action)
        {
            var context = SynchronizationContext.Current;

            _timer = new Timer((state) => {
                // The action travels to OnTimerTick as the Post state.
                try { context.Post(OnTimerTick, action); } catch(Exception) { }
            }, null, _interval, Timeout.Infinite);
        }

        public void Execute(Action action)
        {
            if(_disposed) return;

            action.Invoke();

            // The count is clamped at -1 so the tick's end check keeps matching.
            _executionStopCount = Math.Max(-1, --_executionStopCount);

            ExecuteLater(action);
        }

        public void ExecuteFollowedBy(Action action, Action toContinueAfter)
        {
            if(_disposed) return;

            action.Invoke();

            _executionStopCount = Math.Max(-1, --_executionStopCount);

            ExecuteLater(toContinueAfter);
        }

        void OnTimerTick(object state)
        {
            // The one-shot timer is dropped before Execute creates the next one.
            _timer.Dispose(); _timer = null;

            if(_disposed || _executionStopCount == -1)
            {
                EndOfExecutionReached?.Invoke(this, EventArgs.Empty);
                return;
            }

            Action action = (Action)state;

            Execute(action);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    _timer?.Dispose();

                _executionStopCount = 0;
                _interval = 0;

                _disposed = true;
            }
        }

 
        public void Dispose() => Dispose(true);
    }
}
