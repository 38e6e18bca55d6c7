using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
	/// <summary>
	/// The class enables more advance pulling interface over GV5/GV6 query then <see cref="Query.SendRequest"/>.
	/// Message#0 is always <see cref="UnstructuredQueryMessage.Connected"/>, unless login itself fails.
	/// Please note that login may fail - in this case server sends no message, only login_failed connection statistics.
	/// </summary>
	[SuppressMessage("Design", "CA1063:Implement IDisposable Correctly",
		Justification = "Please see comment in Dispose for details")]
	public class UnstructuredQuery: AsyncServerConnectionListener, IDisposable
	{
		private readonly AsyncServerConnection _connection;

		private TaskCompletionSource<UnstructuredQueryMessage> _taskCompletionSource = new TaskCompletionSource<UnstructuredQueryMessage>();

		public UnstructuredQuery(AsyncServerConnection connection)
		{
			_connection = connection;
			_connection.AddListener(this, SynchronizationContext.Current);
		}

		private void SendMessage(UnstructuredQueryMessage x)
		{
			//we are interested only in the latest message and discard previous one
			//in particular normally no one polls Disconnected message
			//posting ad infinitum will lead to unnessesary memory consumption
			if (!_taskCompletionSource.TrySetResult(x))
			{
				_taskCompletionSource = new TaskCompletionSource<UnstructuredQueryMessage>();
				_taskCompletionSource.SetResult(x);
			}
		}

		void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
		{
			SendMessage(new UnstructuredQueryMessage.Connected(connectionInstance));
		}

		void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
		{
			SendMessage(new UnstructuredQueryMessage.Disconnected());
		}

		void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
		{
			SendMessage(new UnstructuredQueryMessage.LoginFailed(errorCode, errorMessage, credentialsNeededBeforeContinuing));
		}

		/// <summary>
		/// Gets a task that can be awaited for the next message.
		/// </summary>
		/// <returns>task that can be awaited</returns>
		public Task<UnstructuredQueryMessage> GetNextMessageAsyn()
		{
			var task = _taskCompletionSource.Task;
			if (task.IsCompleted)
			{
				_taskCompletionSource = new TaskCompletionSource<UnstructuredQueryMessage>();
			}

			return task;
		}

		/// <summary>
		/// After the instance has been disposed, <see cref="GetNextMessageAsyn"/>
		/// task will never progress
		/// </summary>
		public void Dispose()
		{
			//it is not really general purpose disposable pattern.
			//It is inteded to be used with using statement.
			//We assume that GetNextMessageAsyn is called aftermaths
			//not in another thread
			_connection.RemoveListener(this);
		}
	}
}
