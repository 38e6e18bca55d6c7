/*
 * Closed set of messages: Connected, Disconnected and LoginFailed. Connected sends requests on a
 * connection instance and hands the responses to a polling caller. It does this through a task
 * completion source that is replaced after each consumed or overwritten result.
 */
using System.Threading.Tasks;

namespace Ellevo.Connectivity.IpcClient
{
	public abstract class UnstructuredQueryMessage
	{
		/// <summary>
		/// Private, so only the nested classes can derive.
		/// </summary>
		private UnstructuredQueryMessage() { }

		public sealed class Connected: UnstructuredQueryMessage
		{
			private readonly AsyncServerConnectionInstance _instance;

			private TaskCompletionSource<ResponseMessage> _taskCompletionSource = new TaskCompletionSource<ResponseMessage>();

			internal Connected(AsyncServerConnectionInstance instance)
			{
				_instance = instance;
			}

			public int Send(string serviceName, string requestName, string fields, string conditions)
			{
				// Each request gets a fresh stream id, returned so the caller can later pass it to
				// the three-argument Send.
				int streamId = IdGenerator.Generate();
				_instance.Send(streamId, serviceName, requestName, fields,
					conditions, OnResponseReceived);

				return streamId;
			}

			public void Send(int streamId, string serviceName, string requestName)
			{
				// Sends an unadvise for the stream with empty fields and conditions.
				_instance.SendUnadvise(streamId, serviceName, requestName, "", "");
			}

			private void OnResponseReceived(in ResponseMessage msg)
			{
				// Error responses fault the task with an exception built from the message instead
				// of completing it.
				if (msg.ResponseCode.IsError)
				{
					var ex = QueryExceptionHelper.FromResponse(msg);
					// If an earlier outcome was never taken, it is discarded and a new source
					// holds only this latest one.
					if (!_taskCompletionSource.TrySetException(ex))
					{
						_taskCompletionSource = new TaskCompletionSource<ResponseMessage>();
						_taskCompletionSource.SetException(ex);
					}

					return;
				}

				if (!_taskCompletionSource.TrySetResult(msg))
				{
					_taskCompletionSource = new TaskCompletionSource<ResponseMessage>();
					_taskCompletionSource.SetResult(msg);
				}
			}

			public Task<ResponseMessage> GetNextMessageAsync()
			{
				var task = _taskCompletionSource.Task;
				// A finished task is returned once and its source is replaced, so the next call
				// waits for the next response. A pending task is returned again to every caller
				// until it completes.
				switch (_taskCompletionSource.Task.Status)
				{
					case TaskStatus.RanToCompletion:
					case TaskStatus.Faulted:
					case TaskStatus.Canceled:
						_taskCompletionSource = new TaskCompletionSource<ResponseMessage>();
						break;
				}

				return task;
			}
		}

		public sealed class Disconnected : UnstructuredQueryMessage
		{
			internal Disconnected() { }
		}

		public sealed class LoginFailed : UnstructuredQueryMessage
		{
			public readonly int ErrorCode;

			public readonly string ErrorMessage;

			public readonly bool CredentialsNeededBeforeContinuing;

			internal LoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
			{
				ErrorCode = errorCode;
				ErrorMessage = errorMessage;
				CredentialsNeededBeforeContinuing = credentialsNeededBeforeContinuing;
			}
		}
	}
}
