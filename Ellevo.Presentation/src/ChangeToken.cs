/*
 * Runs an action unless another Invoke on the same instance is still in progress; nested calls are
 * dropped, and the flag resets even if the action throws.
 */
using System;

namespace Ellevo.Presentation
{
    public class ChangeToken
    {
        private bool _changeInProgress = false;

        public void Invoke(Action action)
        {
            if (_changeInProgress)
            {
                return;
            }
            try
            {
                _changeInProgress = true;
                action();
            }
            finally
            {
                _changeInProgress = false;
            }
        }
    }
}
