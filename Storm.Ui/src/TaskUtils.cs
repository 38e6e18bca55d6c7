using System.Windows.Controls;
using System.ComponentModel;
using System.Threading.Tasks;
using Ellevo;
using Ellevo.Data;

namespace Storm.Ui
{
    public static class TaskUtils
    {
        /// <summary>
        /// Converts a <see cref="WithSynchronizationStatus"/> object into a task which represents waiting for its synchronization to complete. 
        /// </summary>
        /// <returns>A task completed with <c>true</c> if the data is already synchronized, with <c>false</c> if it is in error, otherwise a task that completes on the next property change of the target</returns>
        /// <typeparam name="T">The data type whose synchronization status determines the result of the task</typeparam>
        public static Task ToTask<T>(this T target) where T : INotifyPropertyChanged, WithSynchronizationStatus
        {
            if (target.Status == SynchronizationStatus.Ok) {
                return TaskEx.FromResult(true);
            }
            if (target.Status == SynchronizationStatus.Error) {
                return TaskEx.FromResult(false);
            }
            var taskSource = new TaskCompletionSource<PropertyChangedEventArgs>();
			PropertyChangedEventHandler handler = null;
			handler = (o, e) => {
				target.PropertyChanged -= handler;
				taskSource.SetResult(e);
			};
            target.PropertyChanged += handler;
            return taskSource.Task;
        }
    }
}
